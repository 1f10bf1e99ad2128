/*
 * Updates players' hands, stores exception logs, and finds or creates the player for a Telegram
 * identity. The hand and log methods each open their own context and save at once.
 * GetCreateUserAsync instead works in the caller's context: it loads the player with hands, chat
 * links and images, reconciles duplicates, refreshes identity fields and chat activity, then saves
 * once.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using System.Collections.Frozen;
using System.Data.Common;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Pagination;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.DataProviders;

public partial class DbService : SqlServicesBase, IDbService
{
    /// <summary>
    /// Loads the hand by primary key and overwrites its points in a short-lived context.
    /// </summary>
    public async Task UpdateQualificationPointsAsync(int handId, int qualificationPoints)
    {
        using var context = GetContext();
        var hand = await context.Hands.FindAsync(handId);
        hand.QualificationPoints = qualificationPoints;
        await context.SaveChangesAsync();
    }

    public async Task SetInactiveNotification(int handId)
    {
        using var context = GetContext();
        var hand = await context.Hands.FindAsync(handId);
        hand.IsInactiveNotificationSent = true;
        await context.SaveChangesAsync();
    }

    public async Task SaveExceptionLogAsync(ExceptionLogModel log, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        await context.ExceptionLogs.AddAsync(log, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task<PlayerModel> GetCreateUserAsync(
        long telegramId,
        string telegramUsername,
        string? name,
        string? languageCode,
        long? telegramChatId,
        TTRatingDB context,
        CancellationToken cancellationToken = default)
    {
        // A player matches by Telegram id, or by username only when no id is stored yet, so a row
        // created earlier from just a username is claimed by this id; external players are never
        // matched.
        var user = await context.Players
            .Include(p => p.Hands)
            .Include(p => p.PlayersChats).ThenInclude(pc => pc.Chat)
            .Include(p => p.Images)
            .Where(p => !p.IsExternal)
            .FirstOrDefaultAsync(p => p.TelegramUserId == telegramId
                                      || (p.TelegramUserId == null && p.TelegramUsername == telegramUsername),
                cancellationToken);

        if (user == null)
        {
            // A new player is added to the context before the duplicate cleanup below runs, so
            // those calls see it.
            user = new PlayerModel
            {
                TelegramUserId = telegramId,
            };
            await context.Players.AddAsync(user, cancellationToken);
        }

        await RemoveDuplicatedPlayersAsync(context, telegramUsername, user, cancellationToken);
        await EmptyDuplicatedUsernamesAsync(telegramUsername, context, telegramId);

        user.TelegramUsername = telegramUsername;
        user.TelegramUserId = telegramId;
        user.Name = name;
        // A non-negative chat id marks private messages as allowed. A negative id refreshes or
        // creates the player's link to that chat. A null id fails the lifted comparison and the
        // not-null check, so it skips both branches.
        if (telegramChatId >= 0)
        {
            user.IsPMAllowed = true;
        }
        else if (telegramChatId is not null)
        {
            // Each loaded PlayersChats entry comes with its Chat (ThenInclude above).
            var playerChat = user.PlayersChats.FirstOrDefault(ch => ch.Chat.TelegramChatId == telegramChatId);
            if (playerChat is not null)
            {
                playerChat.LastActivity = DateTime.UtcNow;
            }
            else
            {
                var chat = await context.Chats.FirstOrDefaultAsync(ch => ch.TelegramChatId == telegramChatId, cancellationToken);

                if (chat is not null)
                {
                    user.PlayersChats.Add(new PlayersChatsModel
                    {
                        Player = user,
                        Chat = chat,
                        LastActivity = DateTime.UtcNow
                    });
                }
                else
                {
                    // A chat not already stored gets no link; only a warning is logged.
                    _logger.LogWarning("Unknown chat detected for user {player}: {chatId}", user, telegramChatId);
                }
            }
        }

        if (languageCode != null) // do not override with null
        {
            user.LanguageCode = languageCode;
        }

        // One save commits the refreshed fields together with any new player or chat link.
        await context.SaveChangesAsync(cancellationToken);

        return user;
    }
}
