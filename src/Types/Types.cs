/*
 * Declares small data records plus a comparer that matches player hands via SimilarTo and hashes
 * them by TelegramUserId.
 */
using System.Diagnostics.CodeAnalysis;
using ALDENO.DataProviders.Models;

namespace ALDENO.Types;

public record ConversationInfo(PlayerModel Sender, PrivateMessagesModel LatestMessage);

public record GameBatchEntity(Guid TempGameId, GameModel Game, GameRegistrationStatus Status = GameRegistrationStatus.Success);

public record LoadDialogData(string? CommandObject, string? CommandType, int? MessageId);

public class PlayerHandComparer : IEqualityComparer<PlayerHand>
{
    public bool Equals(PlayerHand? x, PlayerHand? y)
    {
        // A null x is never equal, even to a null y; otherwise SimilarTo decides.
        return x != null && x.SimilarTo(y);
    }

    public int GetHashCode([DisallowNull] PlayerHand obj)
    {
        // Only TelegramUserId feeds the hash, so hashed collections test Equals only between hands
        // whose ids hash alike.
        return obj.TelegramUserId.GetHashCode();
    }
}

public record SearchPlayerResults(PlayerModel Player, int? Distance);
