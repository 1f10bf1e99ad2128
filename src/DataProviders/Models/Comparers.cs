namespace ALDENO.DataProviders.Models.Comparers;

/// <summary>Hands are the same when their ids are.</summary>
public class HandModelIdComparer : IEqualityComparer<HandModel>
{
    public bool Equals(HandModel? x, HandModel? y) => x?.Id == y?.Id;

    public int GetHashCode(HandModel obj) => obj.Id.GetHashCode();
}

/// <summary>Players are the same when their ids are.</summary>
public class PlayerModelComparer : IEqualityComparer<PlayerModel>
{
    public bool Equals(PlayerModel? x, PlayerModel? y) => x?.Id == y?.Id;

    public int GetHashCode(PlayerModel obj) => obj.Id.GetHashCode();
}
