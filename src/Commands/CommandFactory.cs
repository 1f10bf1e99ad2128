/*
 * Turns incoming Telegram updates (callback queries, messages and inline queries) into command
 * objects resolved from the dependency injection container. Each resolved command is then
 * configured through its fluent With* calls with the bot settings, the shared bot client, the
 * player where there is one, and the triggering update. A message is first matched against slash
 * commands and chat service events. If nothing matches, saved dialog state is loaded for the
 * message's chat, reply target, topic and player, and the type of that state picks a dialog
 * command. A method returns null when no command applies, so callers must handle null.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Implementations;
using ALDENO.Commands.Implementations.AdminCommands;
using ALDENO.Commands.Implementations.HelpCommands;
using ALDENO.Commands.Implementations.RTTF;
using ALDENO.Commands.Models;
using ALDENO.Core;
using ALDENO.DataProviders.Models;
using ALDENO.Dialogs;
using ALDENO.Extensions;
using ALDENO.Types;

namespace ALDENO.Commands;

/// <summary>
/// Implements ICommandBuilder. Every command it returns comes from the container and has been
/// configured before it is returned, so callers never see a command that lacks its settings or bot
/// client.
/// </summary>
public class CommandFactory : ICommandBuilder
{
    private readonly ILogger<CommandFactory> _logger;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// The only bot client handed to built commands, passed through WithBotClient on every path.
    /// </summary>
    private readonly ITelegramBotClient _retryBotClient;
    /// <summary>
    /// Source of saved multi-step conversation state. It is consulted only for messages that the
    /// command matching does not handle.
    /// </summary>
    private readonly Dialog _dialog;

    public CommandFactory(
        ILogger<CommandFactory> _logger,
        IServiceProvider _serviceProvider,
        ITelegramBotClient _retryBotClient,
        Dialog _dialog
    )
    {
        this._logger = _logger;
        this._serviceProvider = _serviceProvider;
        this._retryBotClient = _retryBotClient;
        this._dialog = _dialog;
    }

    /// <summary>
    /// Picks a command from the text of the callback data before its first underscore. The full
    /// callback query is still attached through WithCallbackQuery, so the chosen command can read
    /// the rest of the data.
    /// </summary>
    public AbstractCommand CreateCommand(CallbackQuery callbackQuery, PlayerModel player, BotSettings botSettings)
    {
        ArgumentNullException.ThrowIfNull(player);
        ArgumentNullException.ThrowIfNull(callbackQuery);

        // Data with no underscore is used whole. For example, "MatchConfirmedAll_7" yields
        // "MatchConfirmedAll" and maps to ConfirmGamesCommand, not ConfirmGameCommand, because the
        // switch compares the whole prefix exactly and is case-sensitive.
        var commandType = callbackQuery.Data.Split('_')[0];

        AbstractCommand command = commandType switch
        {
            "MatchConfirmed" or "MatchDiscarded" => _serviceProvider.GetRequiredService<ConfirmGameCommand>(),
            "MatchConfirmedAll" or "MatchDiscardedAll" => _serviceProvider.GetRequiredService<ConfirmGamesCommand>(),
            "SelectGameRevert" => _serviceProvider.GetRequiredService<RevertSelectGamesCommand>(),
            "RevertConfirmed" => _serviceProvider.GetRequiredService<RevertGamesCommand>(),
            "RevertAll" => _serviceProvider.GetRequiredService<RevertAllCommand>(),
            "BroadcastConfirmed" => _serviceProvider.GetRequiredService<BroadcastCommand>(),
            "ChangeLanguage" => _serviceProvider.GetRequiredService<BroadcastChangeLanguageCommand>(),
            "BroadcastDiscarded" => _serviceProvider.GetRequiredService<BroadcastDiscardedCommand>(),
            "ForceConfirmed" => _serviceProvider.GetRequiredService<ForceConfirmCommand>(),
            "ForceDiscarded" => _serviceProvider.GetRequiredService<ForceConfirmDiscardedCommand>(),
            "getHistory" => _serviceProvider.GetRequiredService<MyInfoNavigateCommand>(),
            "getFilteredHistory" => _serviceProvider.GetRequiredService<MyInfoNavigateFilteredCommand>(),
            "LinkRTTF" => _serviceProvider.GetRequiredService<AskRttfCommand>(),
            "CheckRTTFProfile" => _serviceProvider.GetRequiredService<CheckRttfConfirmationCommand>(),
            "UseRTTFName" => _serviceProvider.GetRequiredService<SwitchUseRttfNameCommand>(),
            "SelectChat" => _serviceProvider.GetRequiredService<SettingsShowChatSettingsCommand>(),
            "ShowChatList" => _serviceProvider.GetRequiredService<SettingsShowChatListCommand>(),
            "AskLocation" => _serviceProvider.GetRequiredService<SettingsAskLocationCommand>(),
            "EditChatAdmins" => _serviceProvider.GetRequiredService<SettingsShowChatAdminsCommand>(),
            "AddChatAdmin" => _serviceProvider.GetRequiredService<SettingsAddChatAdminCommand>(),
            "RemoveChatAdmin" => _serviceProvider.GetRequiredService<SettingsRemoveChatAdminCommand>(),
            "ShowChatLanguage" => _serviceProvider.GetRequiredService<SettingsShowLanguagesCommand>(),
            "SelectChatLanguage" => _serviceProvider.GetRequiredService<SettingsSelectChatLanguageCommand>(),
            "SwitchJoinMessages" => _serviceProvider.GetRequiredService<SettingsSwitchJoinMessagesCommand>(),
            "ShowTopSettings" => _serviceProvider.GetRequiredService<SettingsShowTopCommand>(),
            "EditTopInterval" => _serviceProvider.GetRequiredService<SettingsSelectTopIntervalCommand>(),
            "EditTopLimit" => _serviceProvider.GetRequiredService<SettingsSelectTopLimitCommand>(),
            "SelectGameDiscard" => _serviceProvider.GetRequiredService<DiscardSelectGameCommand>(),
            "ConfirmDiscard" => _serviceProvider.GetRequiredService<DiscardCommand>(),
            "ConfirmAll" => _serviceProvider.GetRequiredService<DiscardAllCommand>(),
            "selectChatTopInterval" => _serviceProvider.GetRequiredService<TopSelectChatCommand>(),
            "getPagedTop" => _serviceProvider.GetRequiredService<TopNavigateCommand>(),
            "GetPagedChats" => _serviceProvider.GetRequiredService<TopBackCommand>(),
            "ConfirmAuthentication" => _serviceProvider.GetRequiredService<ConfirmAuthenticationCommand>(),
            "CancelAuthentication" => _serviceProvider.GetRequiredService<CancelAuthenticationCommand>(),
            _ => null
        };

        // An unmatched prefix is logged with the full callback data and produces null instead of
        // an exception.
        if (command == null)
        {
            _logger.LogWarning($"Unknown callback type received: {callbackQuery.Data}.");
            return null;
        }

        // Unlike message commands, callback commands get no ParseMessage step, and no player null
        // check is made on botSettings here.
        return command
            .WithBotSettings(botSettings)
            .WithBotClient(_retryBotClient)
            .WithPlayer(player)
            .WithCallbackQuery(callbackQuery);
    }

    /// <summary>
    /// Command matching runs before dialog lookup, so a recognised command or service event takes
    /// precedence over any pending dialog for the same chat and player.
    /// </summary>
    public async Task<AbstractCommand> CreateCommandAsync(Message message, PlayerModel player, BotSettings botSettings)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(player);
        ArgumentNullException.ThrowIfNull(botSettings);

        if (TryCreateCommandFromMessage(message, player, botSettings, out var command))
        {
            return command;
        }

        return await CreateCommandFromDialogAsync(message, player, botSettings);
    }

    /// <summary>
    /// Every inline query is routed to SearchByNameCommand. No player is attached on this path.
    /// </summary>
    public AbstractCommand CreateCommand(InlineQuery inlineQuery, BotSettings botSettings)
    {
        ArgumentNullException.ThrowIfNull(inlineQuery);
        ArgumentNullException.ThrowIfNull(botSettings);

        return _serviceProvider
            .GetRequiredService<SearchByNameCommand>()
            .WithBotSettings(botSettings)
            .WithBotClient(_retryBotClient)
            .WithInlineQuery(inlineQuery);
    }

    /// <summary>
    /// Returns true when this method has dealt with the message, and command may still be null in
    /// that case. It returns false only for a message that is neither a known command, a handled
    /// service event, nor any slash command, which tells CreateCommandAsync to try the dialog.
    /// </summary>
    private bool TryCreateCommandFromMessage(Message message, PlayerModel player, BotSettings botSettings, out AbstractCommand command)
    {
        command = null;
        // The extracted name is compared case-sensitively against the literal strings below.
        switch (message.GetCommandName(botName: botSettings.Name))
        {
            case "/new":
                // A message carrying more than one bot_command entity, such as two "/new" commands
                // in one text, goes to MultipleNewCommand. A single entity goes to NewCommand.
                command = message.Entities.Count(c => c.Type == MessageEntityType.BotCommand) > 1
                    ? _serviceProvider.GetRequiredService<MultipleNewCommand>()
                    : _serviceProvider.GetRequiredService<NewCommand>();
                break;
            case "/cancel":
                command = _serviceProvider.GetRequiredService<CancelCommand>();
                break;
            case "/top":
                command = _serviceProvider.GetRequiredService<TopCommand>();
                break;
            case "/topp":
                command = _serviceProvider.GetRequiredService<TopPersonalCommand>();
                break;
            case "/myinfo":
                command = _serviceProvider.GetRequiredService<MyInfoCommand>();
                break;
            case "/whois":
                command = _serviceProvider.GetRequiredService<WhoIsCommand>();
                break;
            case "/location":
                command = _serviceProvider.GetRequiredService<TopAskLocationCommand>();
                break;
            case "/start":
                command = _serviceProvider.GetRequiredService<StartCommand>();
                break;
            case "/help":
                command = _serviceProvider.GetRequiredService<HelpCommand>();
                break;
            case "/commands":
                command = _serviceProvider.GetRequiredService<HelpCommandsCommand>();
                break;
            case "/h_new":
                command = _serviceProvider.GetRequiredService<HelpNewCommand>();
                break;
            case "/h_whois":
                command = _serviceProvider.GetRequiredService<HelpWhoisCommand>();
                break;
            case "/h_top":
                command = _serviceProvider.GetRequiredService<HelpTopCommand>();
                break;
            case "/h_revert":
                command = _serviceProvider.GetRequiredService<HelpRevertCommand>();
                break;
            case "/faq":
                command = _serviceProvider.GetRequiredService<HelpFaqCommand>();
                break;
            case "/h_pm":
                command = _serviceProvider.GetRequiredService<HelpNoPmRegistrationsCommand>();
                break;
            case "/h_permissions":
                command = _serviceProvider.GetRequiredService<HelpPermissionsCommand>();
                break;
            case "/h_permissions_screen":
                command = _serviceProvider.GetRequiredService<HelpPermissionsScreenCommand>();
                break;
            case "/h_titles":
                command = _serviceProvider.GetRequiredService<HelpTitlesScreenCommand>();
                break;
            case "/h_bug1":
                command = _serviceProvider.GetRequiredService<HelpBugWithCommandDisplayingCommand>();
                break;
            case "/h_win":
                command = _serviceProvider.GetRequiredService<HelpWinDecreasesRatingCommand>();
                break;
            case "/h_about":
                command = _serviceProvider.GetRequiredService<HelpAboutCommand>();
                break;
            case "/h_import":
                command = _serviceProvider.GetRequiredService<HelpImportCommand>();
                break;
            case "/h_skills":
                command = _serviceProvider.GetRequiredService<HelpSkillsCommand>();
                break;
            case "/h_qualification":
                command = _serviceProvider.GetRequiredService<HelpAboutQualifyingCommand>();
                break;
            case "/addchat":
                command = _serviceProvider.GetRequiredService<AddChatCommand>();
                break;
            case "/broadcast":
                command = _serviceProvider.GetRequiredService<BroadcastAskMessageCommand>();
                break;
            case "/import":
                command = _serviceProvider.GetRequiredService<ImportCommand>();
                break;
            case "/forceconfirm":
                command = _serviceProvider.GetRequiredService<ForceConfirmAskCommand>();
                break;
            case "/recalculaterating":
                command = _serviceProvider.GetRequiredService<RecalculateRatingCommand>();
                break;
            case "/removekeyboard":
                command = _serviceProvider.GetRequiredService<RemoveKeyboardCommand>();
                break;
            case "/revert":
                command = _serviceProvider.GetRequiredService<RevertAskCommand>();
                break;
            case "/test":
                command = _serviceProvider.GetRequiredService<TestCommand>();
                break;
            case "/refreshcommands":
                command = _serviceProvider.GetRequiredService<RefreshCommandsCommand>();
                break;
            case "/settings":
                command = _serviceProvider.GetRequiredService<SettingsCommand>();
                break;
            case "/status":
                command = _serviceProvider.GetRequiredService<StatusCommand>();
                break;
            default:
                // Events that add or remove this bot (matched by username), and group or
                // supergroup creation, go to ChatMembershipCommand. This check runs before the
                // generic NewChatMembers branch, so a join that includes the bot is not sent to
                // RemoveJoinMessageCommand.
                if (message.NewChatMembers?.Any(m => m.Username == botSettings.Name) == true ||
                    message.LeftChatMember?.Username == botSettings.Name ||
                    message.Type == MessageType.GroupChatCreated ||
                    message.Type == MessageType.SupergroupChatCreated)
                {
                    command = _serviceProvider.GetRequiredService<ChatMembershipCommand>();
                    break;
                }

                // Both directions of a group-to-supergroup migration share one command.
                if (message.Type == MessageType.MigrateToChatId || message.Type == MessageType.MigrateFromChatId)
                {
                    command = _serviceProvider.GetRequiredService<ChatMigrationCommand>();
                }
                else if (message.Type == MessageType.NewChatMembers)
                {
                    // Any other member join, meaning one that does not include this bot, is routed
                    // here.
                    command = _serviceProvider.GetRequiredService<RemoveJoinMessageCommand>();
                }
                else if (message.IsCommand())
                {
                    // An unrecognised slash command returns true with command still null.
                    // CreateCommandAsync then returns null without consulting the dialog.
                    return true;
                }
                else
                {
                    // Plain non-command messages return false so the caller falls through to the
                    // saved dialog state.
                    return false;
                }
                break;
        }

        // ParseMessage runs last, after settings, client, player and message are attached, so it
        // can use all of them. Its result replaces the command.
        command = command?
            .WithBotSettings(botSettings)
            .WithBotClient(_retryBotClient)
            .WithPlayer(player)
            .WithMessage(message)
            .ParseMessage();

        return true;
    }

    /// <summary>
    /// Loads saved state keyed by chat id, the id of the replied-to message or else the current
    /// one, the topic id, and the player id. The runtime type of that state chooses the command,
    /// and the state is stored in the command's Model before the With* calls. If nothing is found,
    /// or the type is not listed, command stays null and null is returned. No ParseMessage step is
    /// applied on this path.
    /// </summary>
    private async Task<AbstractCommand> CreateCommandFromDialogAsync(Message message, PlayerModel player, BotSettings botSettings)
    {
        var commandModel = await _dialog.LoadCommandAsync(
            new TelegramIds(message.Chat.Id, message.GetReplyOrCurrentMessageId(), message.GetTopicId()),
            player.Id);

        AbstractCommand command = null;
        switch (commandModel)
        {
            case NewCommandData newCommandData:
                command = _serviceProvider.GetRequiredService<NewDialogCommand>();
                ((NewDialogCommand)command).Model = newCommandData;
                break;
            case BroadcastCommandData broadcastCommandData:
                command = _serviceProvider.GetRequiredService<BroadcastDialogCommand>();
                ((BroadcastDialogCommand)command).Model = broadcastCommandData;
                break;
            case RttfLinkCommandData rttfLinkCommandData:
                command = _serviceProvider.GetRequiredService<RttfDialogCommand>();
                ((RttfDialogCommand)command).Model = rttfLinkCommandData;
                break;
            case ImportCommandData importCommandData:
                command = _serviceProvider.GetRequiredService<ImportDialogCommand>();
                ((ImportDialogCommand)command).Model = importCommandData;
                break;
            case LocationCommandData locationCommandData:
                // Location state carrying a ChatId updates a chat's settings. Without one, it is
                // handled by the top location command.
                if (locationCommandData.ChatId.HasValue)
                {
                    command = _serviceProvider.GetRequiredService<SettingsUpdateLocationCommand>();
                    ((SettingsUpdateLocationCommand)command).Model = locationCommandData;
                }
                else
                {
                    command = _serviceProvider.GetRequiredService<TopUpdateLocationCommand>();
                    ((TopUpdateLocationCommand)command).Model = locationCommandData;
                }
                break;
        }

        return command?
            .WithBotSettings(botSettings)
            .WithBotClient(_retryBotClient)
            .WithPlayer(player)
            .WithMessage(message);
    }
}
