/*
 * Helpers on PlayerModel for checking Telegram identity, finding a hand by type, matching two
 * records of one person and parsing the stored version string.
 */
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Extensions;

public static class PlayerModelExtensions
{
    public static bool IsTelegramUser(this PlayerModel player) =>
        player.TelegramUserId.HasValue || player.TelegramUsername is not null;

    
    /// <summary>
    /// Returns the player's hand of that type, or a fresh unsaved hand of that type with Id 0 when
    /// none exists.
    /// </summary>
    public static HandModel Hand(this PlayerModel player,  HandType handType)
    {
        // When several hands share the type, the first in Hands order is returned; a new hand is
        // not added to player.Hands.
        var existingHand = player.Hands.FirstOrDefault(h => h.HandType == handType);
        return existingHand ?? new HandModel { Player = player, PlayerId = player.Id, HandType = handType, Id = 0 };
    }

    public static bool SimilarTo(this PlayerModel player, PlayerModel? comparingPlayer)
    {
        if (comparingPlayer == null)
            return false;

        // A match needs equal IsExternal and either the same non-null TelegramUserId, or no user
        // id on both and usernames equal ignoring case; for example, (null, "Bob") matches (null,
        // "bob"), but (5, "bob") does not match (null, "bob").
        return player.IsExternal == comparingPlayer.IsExternal &&
               ((player.TelegramUserId != null && player.TelegramUserId == comparingPlayer.TelegramUserId) ||
                (player.TelegramUserId == null
                && comparingPlayer.TelegramUserId == null
                && player.TelegramUsername != null
                && player.TelegramUsername.Equals(comparingPlayer.TelegramUsername, StringComparison.InvariantCultureIgnoreCase)));
    }

    public static Version? GetVersion(this PlayerModel player)
    {
        // Null or unparsable text gives null; "1" also gives null, because Version needs at least
        // major and minor parts, as in "1.2".
        return Version.TryParse(player.Version, out var result) 
            ? result 
            : null;
    }
}
