/*
 * Handles the database side of player merging, Telegram profile flags, bot dialog state,
 * tournament registration and inactive-player lookups. Each public method opens its own context
 * through GetContext and disposes it on return, so returned entities are detached from any
 * context. The dialog methods share one filter, QueryAvailableDialogs, which sets the timeout
 * window, and the two inactive-player methods share GetInactivePlayersQuery. Merging runs in a
 * serializable transaction: both players are loaded, ReplacePlayersAsync runs, fields are
 * optionally copied, then one save and one commit close it.
 */
using System.Data;
using System.Text.Json;


using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

using MimeKit.Tnef;

using NetTopologySuite.Geometries;


using Telegram.Bot;
using Telegram.Bot.Types;

using ALDENO.Configuration;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.Pagination;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.DataProviders;

public partial class DbService : SqlServicesBase, IDbService
{
    public async Task MergePlayersAsync(int sourcePlayerId, int destinationPlayerId, bool mergeFields = false, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        // If any step below throws before CommitAsync, disposing the uncommitted transaction rolls
        // it back, so a partial merge is never kept.
        using var transaction = await context.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);

        // Both players are loaded tracked and with their Hands. A missing id throws
        // PlayerNotFoundException before anything changes.
        var sourcePlayer = await context.Players.Include(p => p.Hands).FirstOrDefaultAsync(p => p.Id == sourcePlayerId, cancellationToken)
                           ?? throw new PlayerNotFoundException(sourcePlayerId);

        var destinationPlayer = await context.Players.Include(p => p.Hands).FirstOrDefaultAsync(p => p.Id == destinationPlayerId, cancellationToken)
                                ?? throw new PlayerNotFoundException(destinationPlayerId);

        // Shares this context and transaction, so its changes commit or roll back together with
        // the field merge below.
        await ReplacePlayersAsync(context, [sourcePlayer], destinationPlayer, cancellationToken);

        // With ??=, the destination keeps every non-null value, and the source only fills gaps.
        // The boolean flags are combined with OR, except IsExternal.
        if (mergeFields)
        {
            destinationPlayer.TelegramUserId ??= sourcePlayer.TelegramUserId;
            destinationPlayer.TelegramUsername ??= sourcePlayer.TelegramUsername;
            destinationPlayer.Name ??= sourcePlayer.Name;
            destinationPlayer.CustomName ??= sourcePlayer.CustomName;
            destinationPlayer.LanguageCode ??= sourcePlayer.LanguageCode;
            destinationPlayer.IsPMAllowed = sourcePlayer.IsPMAllowed || destinationPlayer.IsPMAllowed;
            destinationPlayer.RttfUserId ??= sourcePlayer.RttfUserId;
            destinationPlayer.RttfUsername ??= sourcePlayer.RttfUsername;
            destinationPlayer.UseRttfName = sourcePlayer.UseRttfName || destinationPlayer.UseRttfName;
            // A confirmation counts only on a side that has an RttfUserId. A source that is
            // confirmed but has a null RttfUserId, merged into an unconfirmed destination, gives
            // false.
            destinationPlayer.IsRttfProfileConfirmed = sourcePlayer.RttfUserId is not null && sourcePlayer.IsRttfProfileConfirmed ||
                                                       destinationPlayer.RttfUserId is not null && destinationPlayer.IsRttfProfileConfirmed;
            // AND: the merged player stays external only if both were external.
            destinationPlayer.IsExternal = sourcePlayer.IsExternal && destinationPlayer.IsExternal;
            destinationPlayer.Location ??= sourcePlayer.Location;
            destinationPlayer.LastGameLocation ??= sourcePlayer.LastGameLocation;
            destinationPlayer.LastTokenDate ??= sourcePlayer.LastTokenDate;

            // A verified source email replaces the destination's email and password outright. If
            // only the destination is verified, neither branch runs and its credentials stay.
            if (sourcePlayer.IsEmailVerified)
            {
                destinationPlayer.Email = sourcePlayer.Email;
                destinationPlayer.Password = sourcePlayer.Password;
                destinationPlayer.IsEmailVerified = true;
            }
            else if (!destinationPlayer.IsEmailVerified)
            {
                // Neither side is verified, so the source's non-null email and password are
                // preferred.
                destinationPlayer.Email = sourcePlayer.Email ?? destinationPlayer.Email;
                destinationPlayer.Password = sourcePlayer.Password ?? destinationPlayer.Password;
                destinationPlayer.IsEmailVerified = false;
            }
        }

        // Save comes before commit; skipping CommitAsync would discard everything when the
        // transaction is disposed.
        await context.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Matches by username, then overwrites the Telegram id, name and language. Returns null
    /// without inserting when no player has that username.
    /// </summary>
    public async Task<PlayerModel?> UpdateTelegramUserIdAsync(string telegramUsername, long? telegramUserId, string name, string languageCode)
    {
        using var context = GetContext();
        var player = await context.Players.FirstOrDefaultAsync(p => p.TelegramUsername == telegramUsername);
        if (player != null)
        {
            player.TelegramUserId = telegramUserId;
            player.Name = name;
            player.LanguageCode = languageCode;
            await context.SaveChangesAsync();
        }

        return player;
    }

    /// <summary>
    /// Does nothing silently when no player has this Telegram id.
    /// </summary>
    public async Task UpdatePMAllowedStatusAsync(long telegramUserId, bool isPMAllowed)
    {
        using var context = GetContext();
        var player = await context.Players.FirstOrDefaultAsync(p => p.TelegramUserId == telegramUserId);
        if (player != null)
        {
            player.IsPMAllowed = isPMAllowed;
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Upsert keyed by confirmationIds. PlayerId is set only when the dialog is created; an
    /// existing dialog keeps its owner.
    /// </summary>
    public async Task UpdateDialogAsync(TelegramIds confirmationIds, int newMessageId, string? commandType, string? commandObject, int playerId, bool completeDialog = false)
    {
        using var context = GetContext();
        var dialog = await context.Dialogs.FirstOrDefaultAsync(confirmationIds);

        if (dialog == null)
        {
            dialog = new DialogModel
            {
                TelegramChatId = confirmationIds.ChatId,
                TelegramTopicId = confirmationIds.TopicId,
                PlayerId = playerId,
            };
            await context.Dialogs.AddAsync(dialog);
        }

        // Overwritten on every call. Refreshing UpdateDate restarts the timeout window, and the
        // default completeDialog=false reopens a dialog that was completed.
        dialog.TelegramMessageId = newMessageId;
        dialog.ICommandClass = commandObject;
        dialog.IsCompleted = completeDialog;
        dialog.CommandType = commandType;
        dialog.UpdateDate = _now();

        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Marks the dialog complete and overwrites PlayerId, even with null. Does nothing when no
    /// dialog matches.
    /// </summary>
    public async Task CompleteDialogAsync(TelegramIds confirmationIds, int? playerId)
    {
        using var context = GetContext();
        var dialog = await context.Dialogs.FirstOrDefaultAsync(confirmationIds);

        if (dialog != null)
        {
            dialog.IsCompleted = true;
            dialog.PlayerId = playerId;
            dialog.UpdateDate = _now();

            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Returns the stored command data of the newest dialog passing QueryAvailableDialogs, or null
    /// when none does.
    /// </summary>
    public async Task<LoadDialogData?> LoadDialogAsync(TelegramIds confirmationIds, int playerId)
    {
        using var context = GetContext();
        var dialog = await QueryAvailableDialogs(context, confirmationIds, playerId).AsNoTracking().FirstOrDefaultAsync();

        if (dialog != null)
        {
            return new LoadDialogData(dialog.ICommandClass, dialog.CommandType, dialog.TelegramMessageId);
        }

        return null;
    }

    /// <summary>
    /// A dialog qualifies when chat, topic and player match, it began at or before the given
    /// message, it is not completed, and it was updated within DialogTimeout minutes. With a
    /// timeout of 10 and now at 12:00, UpdateDate must be after 11:50. Highest message id comes
    /// first.
    /// </summary>
    private IOrderedQueryable<DialogModel> QueryAvailableDialogs(TTRatingDB context, TelegramIds confirmationIds, int playerId)
    {
        var fromDate = _now() - TimeSpan.FromMinutes(_aldenoConfiguration.DialogTimeout);

        return context.Dialogs
                      .Where(d => d.TelegramChatId == confirmationIds.ChatId &&
                                  d.TelegramTopicId == confirmationIds.TopicId &&
                                  d.PlayerId == playerId &&
                                  d.TelegramMessageId <= confirmationIds.MessageId &&
                                  d.UpdateDate > fromDate &&
                                  d.IsCompleted == false)
                      .OrderByDescending(d => d.TelegramMessageId);
    }

    /// <summary>
    /// True if any dialog passes the same filter LoadDialogAsync uses.
    /// </summary>
    public async Task<bool> IsAnotherDialogDiscoveredAsync(TelegramIds confirmationIds, int playerId)
    {
        using var context = GetContext();
        return await QueryAvailableDialogs(context, confirmationIds, playerId).AsNoTracking().AnyAsync();
    }

    /// <summary>
    /// Spans all chats and players. The strict &lt; means a dialog updated exactly at the cutoff is
    /// neither available (which needs &gt;) nor expired.
    /// </summary>
    public async Task<List<DialogModel>> GetExpiredDialogsAsync()
    {
        using var context = GetContext();
        var fromDate = _now() - TimeSpan.FromMinutes(_aldenoConfiguration.DialogTimeout);

        return await context.Dialogs
                            .AsNoTracking()
                            .Where(d => d.UpdateDate < fromDate && !d.IsCompleted)
                            .ToListAsync();
    }

    /// <summary>
    /// Rejects a link already registered, passing the existing tournament with its Chat to the
    /// exception. Then rejects dates older than the import timeout, then inserts.
    /// </summary>
    public async Task<TournamentModel> RegisterNewTournamentAsync(string normalizedUrl, string name, DateTime tournamentDate, PlayerModel importedBy, bool isFinished, TelegramIds ids)
    {
        using var context = GetContext();
        var tournament = await context.Tournaments.Include(t => t.Chat).AsNoTracking().FirstOrDefaultAsync(t => t.Link == normalizedUrl);

        if (tournament != null)
        {
            throw new TournamentAllreadyRegisteredException(tournament);
        }

        // TournamentImportTimeout is compared as a TimeSpan. With 3 days, a tournament dated 4
        // days ago throws; a future date gives a negative difference and passes.
        if (_now() - tournamentDate > _aldenoConfiguration.TournamentImportTimeout)
        {
            throw new TournamentExpiredException(tournamentDate);
        }

        // The chat is resolved in the same context, so the new tournament references a tracked
        // entity instead of inserting a duplicate chat.
        var chat = await GetChatByTelegramChatIdAsync(context, ids.ChatId);

        tournament = new TournamentModel
        {
            Link = normalizedUrl,
            Name = name,
            OriginalDate = tournamentDate,
            ImportDate = _now(),
            ImportedById = importedBy.Id,
            IsFinished = isFinished,
            Chat = chat,
            TelegramTopicId = ids.TopicId,
            TelegramMessageId = ids.MessageId
        };
        await context.Tournaments.AddAsync(tournament);
        await context.SaveChangesAsync();

        // After SaveChangesAsync the returned tournament carries its database-generated Id.
        return tournament;
    }

    /// <summary>
    /// Null arguments leave the matching fields untouched. ids replaces chat, topic and message
    /// together. An unknown id throws TournamentNotFoundException.
    /// </summary>
    public async Task<TournamentModel> UpdateTournamentDataAsync(int tournamentId, TelegramIds? ids = null, bool? isFinished = null, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        var tournament = await context.Tournaments.Include(t => t.Chat).FirstOrDefaultAsync(t => t.Id == tournamentId, cancellationToken)
                         ?? throw new TournamentNotFoundException(tournamentId);

        if (ids != null)
        {
            tournament.Chat = await GetChatByTelegramChatIdAsync(context, ids.Value.ChatId, cancellationToken);
            tournament.TelegramTopicId = ids.Value.TopicId;
            tournament.TelegramMessageId = ids.Value.MessageId;
        }

        if (isFinished != null)
        {
            tournament.IsFinished = isFinished.Value;
        }

        await context.SaveChangesAsync(cancellationToken);
        return tournament;
    }

    /// <summary>
    /// Only reorders the arguments for SearchPlayersAsync.
    /// </summary>
    public async Task<(List<SearchPlayerResults>, PageInfo)> SearchByName(string pattern,
                                                                          PageInfo pageInfo,
                                                                          bool includeChats = false,
                                                                          bool includeImages = false,
                                                                          bool includeEmptyPlayers = false,
                                                                          Point? searchFrom = null,
                                                                          IEnumerable<int>? excludedPlayerIds = null,
                                                                          CancellationToken cancellationToken = default)
        => await SearchPlayersAsync(excludedPlayerIds, pattern, searchFrom, includeChats, includeImages, includeEmptyPlayers, pageInfo, cancellationToken);

    /// <summary>
    /// Returns hands, not players, so one player can appear once per qualifying hand type.
    /// </summary>
    public async Task<List<HandModel>> GetInactivePlayersAsync(int inactiveDays, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();

        return await GetInactivePlayersQuery(context, inactiveDays).ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Same inactivity rule, narrowed to hands not yet flagged as notified, so repeated runs do not
    /// pick a hand again once its flag is set.
    /// </summary>
    public async Task<List<HandModel>> GetInactivePlayersWithoutNotificationsAsync(int inactiveNotificationsDays, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();

        return await GetInactivePlayersQuery(context, inactiveNotificationsDays)
            .Where(h => !h.IsInactiveNotificationSent)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// A hand is inactive when its qualification points exceed the configured threshold, it is a
    /// Main or Weak hand of a non-external player, and it had no valuable game as either side after
    /// the cutoff. Its import must be absent or older than the cutoff. With inactiveDays 30, the
    /// cutoff is 30 days before now.
    /// </summary>
    private IQueryable<HandModel> GetInactivePlayersQuery(TTRatingDB context, int inactiveDays)
    {
        var fromDate = _now() - TimeSpan.FromDays(inactiveDays);

        return context.Hands
                      .Where(h => h.QualificationPoints > _aldenoConfiguration.InactiveQualificationPoints)
                      .Where(h => !h.Player.IsExternal) // храним последний рейтинг даже для ушедших, но поиск не показываем
                      .Where(h => h.HandType == HandType.Main || h.HandType == HandType.Weak)
                      .Where(h => !context.Games.Any(g => g.IsValuable && g.SubmitDate > fromDate && (g.PlayerHand1Id == h.Id || g.PlayerHand2Id == h.Id)))
                      .Where(h => h.Import == null || h.Import.Date < fromDate);
    }
}
