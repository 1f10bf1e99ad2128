/*
 * Handles a mixed set of bot commands and events: super-admin maintenance (rating import, a full
 * rating replay, refreshing command menus and bot profile text), a diagnostic admin listing,
 * system status, keyboard removal, dialog cancellation, join-message cleanup and avatar syncing.
 * Each method takes the incoming Telegram message or player and checks permissions where it needs
 * to. It reaches Telegram through the shared bot client and storage through the injected
 * repositories and services. Many Telegram sends go to the inherited AddDeferred instead of being
 * awaited in place, so a method can return before those calls finish. Avatar updates are gated by
 * a configured interval and a per-player lock.
 */
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;
using ALDENO.Configuration;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Dialogs;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.RatingSystems;
using ALDENO.Services;
using ALDENO.Services.Abstractions;
using ALDENO.Translations;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.Actions;

public class UnclassifiedAction : ActionsBase, IUnclassifiedAction, IAldenoAction
{
    private ILogger<UnclassifiedAction> _logger;

    private ITelegramBotClient _botClient;

    private AldenoConfiguration _configuration;

    private IGameRepository _gameRepository;

    private IChatService _chatService;

    private Dialog _dialog;

    /// <summary>
    /// Renders the confirmation text that RecalculateRatingAsync writes back into already posted
    /// game messages.
    /// </summary>
    private GameMessageGenerator _messageGenerator;

    /// <summary>
    /// Replays one confirmed game's rating effect at a time during a full recalculation.
    /// </summary>
    private IRatingCalculator _ratingCalculator;

    /// <summary>
    /// Reused after an RTTF link dialog is cancelled, so the player is taken back to personal
    /// settings.
    /// </summary>
    private ProfileSettingsAction _profileSettingsAction;

    private ISystemService _systemService;

    private IImageStore _imageStore;

    /// <summary>
    /// Supplies the per-player lock for UpdateAvatarImageAsync; a null lock means the update is
    /// skipped.
    /// </summary>
    private AvatarUpdateCoordinator _avatarUpdateCoordinator;

    private IPlayerService _playerService;

    /// <summary>
    /// The logger, database and settings are also passed to ActionsBase. The inherited members used
    /// below (_database, _botSettings, BotName, RatingName, Translation, IsSuperAdmin, AddDeferred)
    /// are not declared in this class.
    /// </summary>
    public UnclassifiedAction(ILogger<UnclassifiedAction> logger, IDbService database, BotSettings botSettings, ITelegramBotClient botClient,
        AldenoConfiguration configuration, IGameRepository gameRepository, IChatService chatService, Dialog dialog,
        GameMessageGenerator messageGenerator, IRatingCalculator ratingCalculator, ProfileSettingsAction profileSettingsAction,
        ISystemService systemService, IImageStore imageStore, AvatarUpdateCoordinator avatarUpdateCoordinator, IPlayerService playerService)
        : base(logger, database, botSettings)
    {
        _logger = logger;
        _botClient = botClient;
        _configuration = configuration;
        _gameRepository = gameRepository;
        _chatService = chatService;
        _dialog = dialog;
        _messageGenerator = messageGenerator;
        _ratingCalculator = ratingCalculator;
        _profileSettingsAction = profileSettingsAction;
        _systemService = systemService;
        _imageStore = imageStore;
        _avatarUpdateCoordinator = avatarUpdateCoordinator;
        _playerService = playerService;
    }

    /// <summary>
    /// Only a super admin may run this; other senders get a not-allowed reply in the chat.
    /// </summary>
    [Obsolete("All users have possibility to link their profiles with RTTF")]
    public async Task ImportRatingAsync(Message message, RatingImportCommandData command, CancellationToken cancellationToken)
    {
        if (!IsSuperAdmin(message.From))
        {
            await _botClient.RespondInChat(message, Translation().Not_allowed_user, (string)null, cancellationToken);
            return;
        }

        // An incomplete command gets its format hint in a private message to the sender, not in
        // the group chat.
        if (!command.IsFull())
        {
            AddDeferred(SafeRespondPersonalMessage(_botClient, message.From, Translation().Rating_Import_wrong_command_format, cancellationToken));
            return;
        }

        // The old rating and game count are captured before the import so that the history comment
        // and the reply can show both the old and the new values.
        int oldRating = command.Player.Rating;
        int oldGames = command.Player.Games;
        // A false result from the import is answered with the not-allowed-multiple message, and no
        // rating comment is written.
        if (await _database.ImportRatingAsync(command.Player.HandId, command.RatingNew.Value, command.GamesNew.Value, "N/A", -1, command.Comment, command.Owner))
        {
            // Example: new rating 1500 over old 1400 and new games 20 over old 12 give "<local
            // short date>: by <owner>, rating: 1500 (1400), games: 20 (12). <comment>".
            await _database.UpdateRatingCommentAsync(command.Player.HandId, $"{DateTime.Now.ToShortDateString()}: by {command.Owner}, rating: {command.RatingNew} ({oldRating}), games: {command.GamesNew} ({oldGames}). {command.Comment}");
            await _botClient.RespondInChat(message, string.Format(Translation().Rating_Import_successfull, command.Player.ToHistoryLink(BotName), command.RatingNew, oldRating, RatingName), (string)null, cancellationToken);
        }
        else
        {
            await _botClient.RespondInChat(message, string.Format(Translation().Rating_Import_not_allowed_multiple, command.Player.ToHistoryLink(BotName)), (string)null, cancellationToken);
        }
    }

    /// <summary>
    /// Restricted to the super admin in a private chat. The end of the message text picks the mode:
    /// "chatonly" skips the replay and only rewrites chat messages, "silent" replays but leaves
    /// chat messages untouched, and any other ending does both. Matching ignores case.
    /// </summary>
    public async Task RecalculateRatingAsync(Message message, CancellationToken cancellationToken)
    {
        if (!IsSuperAdmin(message.From) || message.Chat.Type != ChatType.Private)
        {
            await _botClient.RespondInChat(message, Translation().Not_allowed_user, (string)null, cancellationToken);
            return;
        }

        AddDeferred(_botClient.SendChatAction(message.Chat.Id, ChatAction.Typing, message.GetTopicId(), null, cancellationToken));
        // The confirmed-game list is loaded once and used for the replay, the final count and the
        // last 15 edits.
        List<GameModel> games = await _gameRepository.GetAllConfirmedGamesAsync();
        _logger.LogInformation($"{games.Count} games to process.");
        if (!message.Text.EndsWith("chatonly", StringComparison.InvariantCultureIgnoreCase))
        {
            // The hands are put back before the replay; games are then recalculated one at a time in
            // the order the repository returns them.
            await _gameRepository.ResetConfirmedGamesRatingAsync();
            foreach (GameModel item in games)
            {
                // Each game is fetched again by id, so the calculator receives a fresh copy
                // instead of the snapshot loaded before the reset.
                GameModel game = await _gameRepository.GetGameAsync(item.Id);
                await _ratingCalculator.RecalculateGameRatingAsync(game);
                _logger.LogInformation($"Recalculated rating for {game.Id} GameId.");
            }

            AddDeferred(_botClient.SendChatAction(message.Chat.Id, ChatAction.Typing, message.GetTopicId(), null, cancellationToken));
        }

        if (!message.Text.EndsWith("silent", StringComparison.InvariantCultureIgnoreCase))
        {
            // Only the last 15 games in the list get their posted message rewritten. With 40
            // games, entries 26 to 40 are edited. With fewer than 15, all of them are.
            foreach (GameModel game in games.TakeLast(15))
            {
                GameModel gameModel = await _gameRepository.GetGameAsync(new TelegramIds(game));
                // The text is rendered with the culture chosen from the game, with the English
                // language code passed alongside it.
                string convertedText = _messageGenerator.NewConfirmedGame(gameModel, CultureInfoHelper.GetCultureInfo(gameModel, LanguageCode.en.ToString()));
                long? telegramChatId = game.Chat?.TelegramChatId;
                // A game with no chat passes a null ChatId to the edit helper, which also receives
                // the logger.
                AddDeferred(_botClient.SafeEditMessageText(_logger, telegramChatId.HasValue ? (ChatId)telegramChatId.Value : null, game.TelegramMessageId.Value, convertedText, ParseMode.Html, null, true, null, cancellationToken: cancellationToken));
            }
        }

        // The summary counts every confirmed game, even in chatonly mode where no replay ran.
        AddDeferred(SafeRespondPersonalMessage(_botClient, message.From, $"Rating for {games.Count} games has been recalculated.", cancellationToken));
    }

    /// <summary>
    /// Restricted to the super admin in a private chat. For each language, it registers four
    /// command menus, each bigger one built by extending the one before. Group chats get 5
    /// commands, chat administrators those 5 plus revert and settings (7), private chats a separate
    /// set of 7, and the super admin's own chat those 7 plus 7 admin commands (14).
    /// </summary>
    public async Task RefreshCommandsAsync(Message message, CancellationToken cancellationToken)
    {
        if (!IsSuperAdmin(message.From) || message.Chat.Type != ChatType.Private)
        {
            await _botClient.RespondInChat(message, Translation().Not_allowed_user, (string)null, cancellationToken);
            return;
        }

        // The leading null entry sends lists with no language code, which Telegram uses as the
        // default for users whose language has no dedicated list. Each LanguageCode name follows
        // it.
        List<string> cultures = new List<string> { null };
        cultures.AddRange(Enum.GetNames<LanguageCode>());
        foreach (string lng in cultures)
        {
            // CommandDescription.Culture is static, so every description lookup in this pass
            // returns text in the language being registered.
            CommandDescription.Culture = ((lng == null) ? System.Globalization.CultureInfo.InvariantCulture : new System.Globalization.CultureInfo(lng));
            List<BotCommand> commands = new List<BotCommand>
            {
                new BotCommand
                {
                    Command = "new",
                    Description = CommandDescription.new_description
                },
                new BotCommand
                {
                    Command = "top",
                    Description = CommandDescription.top_description
                },
                new BotCommand
                {
                    Command = "whois",
                    Description = CommandDescription.whois_description
                },
                new BotCommand
                {
                    Command = "help",
                    Description = CommandDescription.help_description
                },
                new BotCommand
                {
                    Command = "import",
                    Description = CommandDescription.import_description
                }
            };
            // The group menu is sent and awaited before the same list object is extended for the
            // administrator scope, so groups keep only the first five entries.
            await _botClient.SetMyCommands(commands, BotCommandScope.AllGroupChats(), lng, cancellationToken);
            commands.Add(new BotCommand
            {
                Command = "revert",
                Description = CommandDescription.revert_description
            });
            commands.Add(new BotCommand
            {
                Command = "settings",
                Description = CommandDescription.settings_description
            });
            await _botClient.SetMyCommands(commands, BotCommandScope.AllChatAdministrators(), lng, cancellationToken);
            // A new list starts the private-chat menu, so group commands such as whois and import
            // are not carried over.
            commands = new List<BotCommand>
            {
                new BotCommand
                {
                    Command = "myinfo",
                    Description = CommandDescription.myinfo_description
                },
                new BotCommand
                {
                    Command = "top",
                    Description = CommandDescription.top_description_private
                },
                new BotCommand
                {
                    Command = "settings",
                    Description = CommandDescription.settings_description
                },
                new BotCommand
                {
                    Command = "location",
                    Description = CommandDescription.location_description
                },
                new BotCommand
                {
                    Command = "faq",
                    Description = CommandDescription.faq_description
                },
                new BotCommand
                {
                    Command = "help",
                    Description = CommandDescription.help_description
                },
                new BotCommand
                {
                    Command = "commands",
                    Description = CommandDescription.commands_description
                }
            };
            await _botClient.SetMyCommands(commands, BotCommandScope.AllPrivateChats(), lng, cancellationToken);
            commands.Add(new BotCommand
            {
                Command = "revert",
                Description = CommandDescription.revert_description
            });
            commands.Add(new BotCommand
            {
                Command = "status",
                Description = CommandDescription.Status_description
            });
            commands.Add(new BotCommand
            {
                Command = "forceconfirm",
                Description = CommandDescription.ForceConfirm_description
            });
            commands.Add(new BotCommand
            {
                Command = "addchat",
                Description = CommandDescription.AddChat_description
            });
            commands.Add(new BotCommand
            {
                Command = "refreshcommands",
                Description = CommandDescription.RefreshCommands_description
            });
            commands.Add(new BotCommand
            {
                Command = "broadcast",
                Description = CommandDescription.broadcast_description
            });
            commands.Add(new BotCommand
            {
                Command = "removekeyboard",
                Description = CommandDescription.RemoveKeyboard_description
            });
            // The super admin's personal chat gets the private menu plus the admin-only commands,
            // scoped by that user's id from the settings.
            await _botClient.SetMyCommands(commands, BotCommandScope.Chat(_botSettings.Configuration.SuperAdmin), lng, cancellationToken);
            // Name, short description and description are written only when Telegram's current
            // value differs from the resource text. This saves a set call per language when they
            // already match.
            if ((string)await _botClient.GetMyName(lng, cancellationToken) != CommandDescription.Bot_Name)
            {
                await _botClient.SetMyName(CommandDescription.Bot_Name, lng, cancellationToken);
            }

            if ((string)await _botClient.GetMyShortDescription(lng, cancellationToken) != CommandDescription.Bot_Short_description)
            {
                await _botClient.SetMyShortDescription(CommandDescription.Bot_Short_description, lng, cancellationToken);
            }

            if ((string)await _botClient.GetMyDescription(lng, cancellationToken) != CommandDescription.Bot_Description)
            {
                await _botClient.SetMyDescription(CommandDescription.Bot_Description, lng, cancellationToken);
            }
        }

        // This confirmation goes out before the rights update, so a failure setting rights still
        // leaves it sent.
        await _botClient.RespondInChat(message, Translation().Refresh_command_confirm, (string)null, cancellationToken);
        _logger.LogInformation("Commands list has been successfully refreshed.");
        // Bots added to groups will request permission to delete messages, promote members and
        // restrict members; every other right is requested as false.
        ChatAdministratorRights rights = new ChatAdministratorRights
        {
            CanDeleteMessages = true,
            CanPromoteMembers = true,
            CanRestrictMembers = true,
            CanChangeInfo = false,
            CanManageChat = false,
            CanManageTopics = false,
            CanInviteUsers = false,
            CanEditMessages = false,
            CanManageVideoChats = false,
            CanPinMessages = false,
            CanPostMessages = false
        };
        // Passing false for the channels flag applies these defaults to groups rather than
        // channels.
        await _botClient.SetMyDefaultAdministratorRights(rights, false, cancellationToken);
        await _botClient.RespondInChat(message, Translation().Refresh_rights_confirm, (string)null, cancellationToken);
        _logger.LogInformation("Default administrator rights have been successfully refreshed.");
    }

    /// <summary>
    /// Reads the administrators of a fixed chat, keeps those whose first name is null or empty, and
    /// sends their user links as an HTML list to the sender's private chat. No permission check is
    /// made.
    /// </summary>
    public async Task TestAsync(Message message, CancellationToken cancellationToken)
    {
        long chatId = -1001551936872L;
        ChatMember[] admins = await _botClient.GetChatAdministrators(chatId, cancellationToken: cancellationToken);
        // The chat's permissions are fetched, but the result is discarded.
        _ = (await _botClient.GetChat(chatId, cancellationToken)).Permissions;
        string textToSend = "Список пользователей на удаление:\n";
        foreach (ChatMember item in from m in admins
                                    where string.IsNullOrEmpty(m.User.FirstName)
                                    select m)
        {
            textToSend = textToSend + "\n" + item.User.ToUserLink();
        }

        await _botClient.SendMessage(message.From.Id, textToSend, ParseMode.Html, null, null, null, null, null, false, false, null, null, false, null, null, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// The status fields fill placeholders {0} to {4} of the translated template in order:
    /// environment, version, database status, proxy flag and timestamp. The template follows the
    /// sender's culture.
    /// </summary>
    public async Task SystemStatusAsync(Message message, CancellationToken cancellationToken)
    {
        SystemStatusResponse status = await _systemService.GetSystemStatusAsync();
        string unformattedText = Translation(message.From.GetCultureInfo(null)).SystemStatus_text;
        string text = string.Format(unformattedText, status.EnvironmentName, status.Version, status.DatabaseStatus, status.UseRttfProxy, status.Timestamp);
        await _botClient.SendMessage(message.Chat, text, ParseMode.Html, null, null, null, message.GetTopicId(), null, false, false, null, null, false, null, null, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Not async: the send carrying ReplyKeyboardRemove is handed to AddDeferred, and the method
    /// returns at once.
    /// </summary>
    public void RemoveKeyboard(Message message, CancellationToken cancellationToken)
    {
        AddDeferred(_botClient.SendMessage(message.Chat.Id, "Attempt to remove the keyboard.", ParseMode.None, null, new ReplyKeyboardRemove(), true, message.GetTopicId(), null, false, false, null, null, false, null, null, cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Looks up the pending dialog command for this player, keyed by chat, the replied-to or
    /// current message id, and topic. If one exists, it is completed and the bot's prompt message
    /// is deleted. An RTTF link dialog also reopens personal settings. The user's own message is
    /// deleted only when no other dialog is found for the same key.
    /// </summary>
    public async Task CancelCurrentDialogAsync(Message message, PlayerModel player, CancellationToken cancellationToken)
    {
        long chatId = message.Chat.Id;
        int? topicId = message.GetTopicId();
        AbstractCommandModel dialogCommand = await _dialog.LoadCommandAsync(new TelegramIds(chatId, message.GetReplyOrCurrentMessageId(), topicId), player.Id);
        if (dialogCommand != null)
        {
            _logger.LogInformation("The dialog was canceled.");
            // Completion is keyed by the dialog's own response message id, not by the message that
            // triggered the cancel.
            await _dialog.CompleteAsync(new TelegramIds(chatId, dialogCommand.DialogRespondId, topicId), message.Id, dialogCommand, player.Id);
            AddDeferred(_botClient.TryRemoveMessage(_logger, chatId, dialogCommand.DialogRespondId.Value, cancellationToken));
        }

        // When no dialog was found, dialogCommand is null and this type test is false, so settings
        // are not shown.
        if (dialogCommand is RttfLinkCommandData)
        {
            await _profileSettingsAction.ShowPersonalSettingsAsync(message, player, cancellationToken);
        }

        // The triggering message is kept when another dialog is still found for it.
        if (!(await _database.IsAnotherDialogDiscoveredAsync(new TelegramIds(chatId, message.GetReplyOrCurrentMessageId(), topicId), player.Id)))
        {
            AddDeferred(_botClient.TryRemoveMessage(_logger, chatId, message.Id, cancellationToken));
        }
    }

    public async Task RemoveJoinMessageAsync(Message message, CancellationToken cancellationToken)
    {
        // Removing join messages is a per-chat opt-in; a chat with no stored info keeps the
        // message.
        ChatModel chatInfo = await _chatService.GetChatInfoAsync(message.Chat.Id);
        if (chatInfo != null && chatInfo.RemoveJoinMessages)
        {
            AddDeferred(_botClient.TryRemoveMessage(_logger, message, cancellationToken));
            _logger.LogInformation(BotName + ": Removing join message in chat \"" + message.Chat.Title + "\"");
        }
    }

    /// <summary>
    /// Returns early when the player has no Telegram user id or was checked within
    /// AvatarUpdateInterval. For example, with a 24-hour interval and a check 10 hours ago, nothing
    /// happens. LastAvatarCheck is updated after finding no photos, after finding an unchanged
    /// avatar and after storing a new one. A timeout or an error leaves it unchanged, so the next
    /// call tries again.
    /// </summary>
    public async Task UpdateAvatarImageAsync(PlayerModel player, CancellationToken cancellationToken)
    {
        _logger.LogDebug("Entry - PlayerId: {PlayerId}, TelegramUserId: {TelegramUserId}, HasImages: {HasImages}", player.Id, player.TelegramUserId, player.Images.Any((ImageModel i) => i.Type == ImageType.Avatar));
        if (!player.TelegramUserId.HasValue)
        {
            _logger.LogDebug("[UpdateAvatar] Skipping - TelegramUserId is null - PlayerId: {PlayerId}", player.Id);
            return;
        }

        if (player.LastAvatarCheck.HasValue)
        {
            TimeSpan timeSinceLastCheck = DateTime.UtcNow - player.LastAvatarCheck.Value;
            if (timeSinceLastCheck < _configuration.AvatarUpdateInterval)
            {
                _logger.LogDebug("Skipping - Check interval not reached - PlayerId: {PlayerId}, TimeSinceCheck: {TimeSinceCheck}, RequiredInterval: {RequiredInterval}", player.Id, timeSinceLastCheck, _configuration.AvatarUpdateInterval);
                return;
            }

            _logger.LogDebug("Check interval reached - PlayerId: {PlayerId}, TimeSinceCheck: {TimeSinceCheck}", player.Id, timeSinceLastCheck);
        }

        // A null result means another call holds the lock for this player. The outer finally
        // releases a lock on every exit path, early returns included.
        IDisposable updateLock = await _avatarUpdateCoordinator.TryAcquireLockAsync(player.Id, cancellationToken);
        try
        {
            if (updateLock == null)
            {
                _logger.LogDebug("Skipping - Update already in progress for PlayerId: {PlayerId}", player.Id);
                return;
            }

            UserProfilePhotos userProfilePhotos;
            TimeSpan duration;
            try
            {
                _logger.LogDebug("Fetching user profile photos - PlayerId: {PlayerId}, TelegramUserId: {TelegramUserId}", player.Id, player.TelegramUserId.Value);
                // The linked source puts a 30-second cap on the three Telegram calls together
                // (photo list, file info, download) and still honours the caller's cancellation.
                // The image-store call uses the caller's token only, so the cap does not apply to
                // it.
                CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                try
                {
                    timeoutCts.CancelAfter(TimeSpan.FromSeconds(30.0));
                    DateTime startTime = DateTime.UtcNow;
                    // Offset 0 and limit 1 fetch only the first profile photo, while TotalCount
                    // still reports how many exist.
                    userProfilePhotos = await _botClient.GetUserProfilePhotos(player.TelegramUserId.Value, 0, 1, timeoutCts.Token);
                    duration = DateTime.UtcNow - startTime;
                    _logger.LogDebug("Fetched profile photos - PlayerId: {PlayerId}, TotalCount: {TotalCount}, Duration: {Duration}ms", player.Id, userProfilePhotos?.TotalCount, duration.TotalMilliseconds);
                    if (userProfilePhotos == null || userProfilePhotos.TotalCount == 0)
                    {
                        _logger.LogInformation("{player} has no available avatars.", player);
                        await _playerService.UpdateLastAvatarCheckAsync(player.Id, cancellationToken);
                        return;
                    }

                    // From the sizes of the first photo, the one with the smallest FileSize is
                    // taken. With sizes of 10, 40 and 120 KB, the 10 KB variant's FileId is both
                    // downloaded and used as the change key.
                    string avatarId = userProfilePhotos.Photos.First().OrderBy((PhotoSize x) => x.FileSize).First().FileId;
                    _logger.LogDebug("Current avatar FileId: {FileId} - PlayerId: {PlayerId}", avatarId, player.Id);
                    // The FileId is compared through the player service, so an unchanged avatar
                    // costs no download.
                    if (!(await _playerService.ShouldUpdateAvatarAsync(player.Id, avatarId, cancellationToken)))
                    {
                        _logger.LogInformation("Avatar unchanged (same FileId) - skipping update for {player}", player);
                        await _playerService.UpdateLastAvatarCheckAsync(player.Id, cancellationToken);
                        return;
                    }

                    _logger.LogInformation("Updating avatar for {player}.", player);
                    _logger.LogDebug("Getting file info - PlayerId: {PlayerId}, FileId: {FileId}", player.Id, avatarId);
                    DateTime fileInfoStartTime = DateTime.UtcNow;
                    TGFile fileInfo = await _botClient.GetFile(avatarId, timeoutCts.Token);
                    TimeSpan fileInfoDuration = DateTime.UtcNow - fileInfoStartTime;
                    _logger.LogDebug("Got file info - PlayerId: {PlayerId}, FileSize: {FileSize}, Duration: {Duration}ms", player.Id, fileInfo.FileSize, fileInfoDuration.TotalMilliseconds);
                    using MemoryStream outputFile = new MemoryStream();
                    _logger.LogDebug("Downloading file - PlayerId: {PlayerId}, FilePath: {FilePath}", player.Id, fileInfo.FilePath);
                    DateTime downloadStartTime = DateTime.UtcNow;
                    await _botClient.DownloadFile(fileInfo, outputFile, timeoutCts.Token);
                    TimeSpan downloadDuration = DateTime.UtcNow - downloadStartTime;
                    _logger.LogDebug("Downloaded file - PlayerId: {PlayerId}, Size: {Size} bytes, Duration: {Duration}ms", player.Id, outputFile.Length, downloadDuration.TotalMilliseconds);
                    // The stream is rewound after the download; otherwise the store would read
                    // from the end and get no bytes.
                    outputFile.Position = 0L;
                    _logger.LogDebug("Setting avatar image - PlayerId: {PlayerId}", player.Id);
                    DateTime storeStartTime = DateTime.UtcNow;
                    // The FileId is stored with the image, so later calls can spot an unchanged
                    // avatar.
                    await _imageStore.SetAvatarImageAsync(player.Id, outputFile, avatarId, cancellationToken);
                    TimeSpan storeDuration = DateTime.UtcNow - storeStartTime;
                    _logger.LogDebug("Avatar stored - PlayerId: {PlayerId}, Duration: {Duration}ms", player.Id, storeDuration.TotalMilliseconds);
                    await _playerService.UpdateLastAvatarCheckAsync(player.Id, cancellationToken);
                    _logger.LogDebug("Exit - PlayerId: {PlayerId}, TotalDuration: {TotalDuration}ms", player.Id, (DateTime.UtcNow - startTime).TotalMilliseconds);
                    return;
                }
                finally
                {
                    if (timeoutCts != null)
                    {
                        timeoutCts.Dispose();
                    }
                }
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning("Timeout after 30s - PlayerId: {PlayerId}, TelegramUserId: {TelegramUserId}", player.Id, player.TelegramUserId.Value);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to update avatar - PlayerId: {PlayerId}, TelegramUserId: {TelegramUserId}", player.Id, player.TelegramUserId.Value);
                throw;
            }
        }
        finally
        {
            if (updateLock != null)
            {
                updateLock.Dispose();
            }
        }
    }
}
