/*
 * Holds one player's data together with one hand's rating state, and converts between it and the
 * HandModel and PlayerModel persistence types. Instances come from a HandModel whose Player is
 * loaded, from a PlayerModel's first hand, or from a name with default values. ToHandModel
 * rebuilds a HandModel with a nested PlayerModel. SimilarTo decides whether two instances match as
 * the same player in the same hand type, preferring Telegram ids over usernames.
 */
using ALDENO.Configuration;
using ALDENO.DataProviders.Models;

namespace ALDENO.Types;

/// <summary>
///Represents a player and a hand they are currently playing with
///
///Player is a real person that plays games and has a rating
///Hand represents a certain faction a player uses in certain games
/// </summary>
public class PlayerHand
{
    /// <summary>
    /// Id of the player record; the name-based constructors leave it at 0, and ToHandModel copies
    /// it into both the PlayerModel Id and the HandModel PlayerId.
    /// </summary>
    public int PlayerId;

    public int HandId;

    /// <summary>
    ///Player name
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    ///Player's telegram id (may not be available)
    /// </summary>
    public long? TelegramUserId { get; set; }

    /// <summary>
    ///Player's telegram username (if public)
    /// </summary>
    public string TelegramUsername { get; set; }

    /// <summary>
    ///Hand type filter
    /// </summary>
    public HandType HandType { get; set; }

    /// <summary>
    ///Hand rating points
    /// </summary>
    public int Rating { get; set; } = 1000;

    /// <summary>
    ///Number of games played with this hand
    /// </summary>
    public int Games { get; set; }

    /// <summary>
    ///How many games hand has since last inactive
    ///</summary>
    public int QualificationPoints { get; set; }

    /// <summary>
    ///Player's chosen by default language
    /// </summary>
    public string LanguageCode { get; set; }

    public bool IsPMAllowed { get; set; }

    public DateTime? LastTokenDate { get; set; }

    /// <summary>
    /// Hand types must match first. Equal non-null Telegram ids then mean a match. When both ids
    /// are null, usernames are compared ignoring case, and a null username on this instance gives
    /// false. If only one side has an id, or the ids differ, the result is false, so ids 5 and null
    /// never match even with equal usernames.
    /// </summary>
    public bool SimilarTo(PlayerHand player)
    {
        if (player == null) return false;

        if (HandType == player.HandType)
        {
            if (TelegramUserId != null && player.TelegramUserId != null && TelegramUserId == player.TelegramUserId)
            {
                return true;
            }

            if (TelegramUserId == null && player.TelegramUserId == null && TelegramUsername != null)
            {
                return TelegramUsername.Equals(player.TelegramUsername, StringComparison.InvariantCultureIgnoreCase);
            }
        }

        return false;
    }

    public PlayerHand()
    {
    }

    /// <summary>
    /// The shorter internal constructors chain into this one; PlayerId, HandId and HandType stay at
    /// their defaults.
    /// </summary>
    internal PlayerHand(string name, long? telegramUserId, string telegramUsername, int rating, int games, byte qualifyingGames, string languageCode)
    {
        Name = name;
        TelegramUserId = telegramUserId;
        TelegramUsername = telegramUsername;
        Rating = rating;
        QualificationPoints = qualifyingGames;
        Games = games;
        LanguageCode = languageCode;
    }

    /// <summary>
    /// Reads hand data only from the first entry of player.Hands, so the list must hold at least
    /// one hand; any later hands are ignored.
    /// </summary>
    internal PlayerHand(PlayerModel player)
    {
        PlayerId = player.Id;
        Name = player.Name;
        TelegramUserId = player.TelegramUserId;
        TelegramUsername = player.TelegramUsername;
        HandId = player.Hands[0].Id;
        HandType = player.Hands[0].HandType;
        Rating = player.Hands[0].Rating;
        Games = player.Hands[0].Games;
        QualificationPoints = player.Hands[0].QualificationPoints;
        LanguageCode = player.LanguageCode;
        IsPMAllowed = player.IsPMAllowed;
        LastTokenDate = player.LastTokenDate;
    }

    internal PlayerHand(string name, long? telegramUserId) : this(name, telegramUserId, null, 1000, 0, 10, Configuration.AldenoConfiguration.LanguageCode) { }

    /// <summary>
    /// With no real Telegram id, the name's hash code fills TelegramUserId, so two such hands with
    /// the same name and hand type count as similar in SimilarTo.
    /// </summary>
    internal PlayerHand(string name, int rating, int games) : this(name, name.GetHashCode(), null, rating, games, 10, Configuration.AldenoConfiguration.LanguageCode) { }

    internal PlayerHand(string name) : this(name, name.GetHashCode(), null, 1000, 0, 10, Configuration.AldenoConfiguration.LanguageCode) { }

    /// <summary>
    /// Throws when either the hand or its Player is null; the token date comes from the Player, and
    /// the other player fields come from the hand model itself.
    /// </summary>
    public PlayerHand(HandModel playerHand)
    {
        if (playerHand?.Player == null)
        {
            throw new ArgumentNullException(nameof(playerHand), @"Unable to initialize without player data.");
        }

        PlayerId = playerHand.PlayerId;
        HandId = playerHand.Id;
        HandType = playerHand.HandType;
        Rating = playerHand.Rating;
        Games = playerHand.Games;
        QualificationPoints = playerHand.QualificationPoints;
        Name = playerHand.Name;
        TelegramUserId = playerHand.TelegramUserId;
        TelegramUsername = playerHand.TelegramUsername;
        LanguageCode = playerHand.LanguageCode;
        IsPMAllowed = playerHand.IsPMAllowed;
        LastTokenDate = playerHand.Player.LastTokenDate;
    }

    public string GetDisplayName()
    {
        // With no Name, the username is shown with an @ prefix, giving just "@" when both are
        // null.
        return Name ?? $"@{TelegramUsername}";
    }

    public override string ToString()
    {
        // For example, "Alice* (12345)" for a Weak hand; a null id leaves empty parentheses.
        return $"{GetDisplayName()}{(HandType == HandType.Weak ? "*" : "")} ({TelegramUserId})";
    }

    /// <summary>
    /// Creates fresh models; the PlayerModel gets only the fields this class holds, with no Hands
    /// list set.
    /// </summary>
    public HandModel ToHandModel()
    {
        var player = new PlayerModel
        {
            Id = PlayerId,
            Name = Name,
            TelegramUserId = TelegramUserId,
            TelegramUsername = TelegramUsername,
            IsPMAllowed = IsPMAllowed,
            LanguageCode = LanguageCode,
            LastTokenDate = LastTokenDate
        };

        return new HandModel
        {
            Id = HandId,
            HandType = HandType,
            Rating = Rating,
            Games = Games,
            QualificationPoints = QualificationPoints,
            PlayerId = PlayerId,
            Player = player,
        };
    }
}
