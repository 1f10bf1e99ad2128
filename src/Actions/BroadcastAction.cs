/*
 * Runs a private-chat broadcast dialog. A super admin supplies a message, picks a target language
 * and confirms, and the bot then sends that text to allowed chats. AskBroadcastMessageAsync opens
 * the dialog and BroadcastDialogAsync captures the admin's message and shows a confirmation
 * keyboard. ChangeLanguageAsync, BroadcastAsync and DiscardConfirmationAsync handle that
 * keyboard's buttons. The steps share a BroadcastCommandData held by Dialog, looked up by Telegram
 * user id and message id, so each step that posts a new bot message records its id in
 * DialogRespondId and passes it to dialog.UpdateAsync. Many Telegram calls are queued with
 * AddDeferred instead of being awaited in place.
 */
using Microsoft.Extensions.Logging;

using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;

using ALDENO.Commands.Models;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Dialogs;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.Translations;
using ALDENO.Types;

using File = System.IO.File;

namespace ALDENO.Actions;

public class BroadcastAction : ActionsBase
{
    private readonly ILogger<BroadcastAction> logger;
    private readonly ITelegramBotClient botClient;
    private readonly IChatService chatService;
    private readonly Dialog dialog;

    public BroadcastAction(ILogger<BroadcastAction> logger, IDbService database, BotSettings botSettings, ITelegramBotClient botClient, IChatService chatService, Dialog dialog)
        : base(logger, database, botSettings)
    {
        this.logger = logger;
        this.botClient = botClient;
        this.chatService = chatService;
        this.dialog = dialog;
    }

    /// <summary>
    /// Callback data values of the confirmation keyboard. CHANGE_LANGUAGE is a prefix, followed by
    /// "_" and a language name, or by nothing for all languages.
    /// </summary>
    public const string BROADCAST_CONFIRMED = "BroadcastConfirmed";
    public const string CHANGE_LANGUAGE = "ChangeLanguage";
    public const string BROADCAST_DISCARDED = "BroadcastDiscarded";

    public virtual async Task AskBroadcastMessageAsync(Message message, PlayerModel player, BroadcastCommandData command, CancellationToken cancellationToken)
    {
        // Only private chats start a broadcast, and messages from other chat types are ignored
        // without a reply.
        if (message.Chat.Type != ChatType.Private)
        {
            return;
        }

        var translation = Translation();

        // A non-super-admin gets a refusal in a personal message, and no dialog is stored.
        if (!IsSuperAdmin(player))
        {
            AddDeferred(SafeRespondPersonalMessage(botClient, player, translation.Not_allowed_user, cancellationToken));
            return;
        }

        var response = await botClient.RespondInChat(message, translation.Broadcast_ask_message, translation.Broadcast_sample_message, cancellationToken);
        // The prompt's id is saved so the admin's next message can be tied to this dialog.
        command.DialogRespondId = response.Id;
        await dialog.UpdateAsync(new TelegramIds(player.TelegramUserId!.Value, message.Id), response.Id, command, player.Id);
    }

    public async Task BroadcastDialogAsync(Message message, BroadcastCommandData command, PlayerModel player, CancellationToken cancellationToken)
    {
        var user = message.From!;

        // The first captured message is kept, so a later message in the same dialog does not
        // replace the text to broadcast.
        command.Message ??= message;

        var translation = Translation();
        // After confirmation, further messages in the dialog change nothing.
        if (!command.IsConfirmed)
        {
            var okKeyboard = GenerateKeyboard(command, translation);
            var resultMessage = await botClient.RespondInChat(message, translation.Broadcast_ask_confirmation, okKeyboard, cancellationToken);
            // The ids are built before DialogRespondId is overwritten, so the dialog is found
            // under the previous prompt's id and moved to the new confirmation message.
            var ids = new TelegramIds(user.Id, command.DialogRespondId);
            command.DialogRespondId = resultMessage.Id;
            await dialog.UpdateAsync(ids, resultMessage.Id, command, player.Id);
        }
    }

    private static InlineKeyboardMarkup GenerateKeyboard(BroadcastCommandData command, Translation translation)
    {
        var keyboard1st = GenerateLanguagesKeyboard(command.LanguageCode, translation);

        var keyboard2nd = new InlineKeyboardMarkup(new[]
        {
            new InlineKeyboardButton(translation.ButtonYes) { CallbackData = BROADCAST_CONFIRMED },
            new InlineKeyboardButton(translation.ButtonNo) { CallbackData = BROADCAST_DISCARDED },
        });

        // The language buttons come first and the yes/no row is appended after them, giving one
        // keyboard.
        keyboard1st.InlineKeyboard = keyboard1st.InlineKeyboard.Concat(keyboard2nd.InlineKeyboard);

        return keyboard1st;
    }

    private static InlineKeyboardMarkup GenerateLanguagesKeyboard(LanguageCode? selectedLanguage, Translation translation)
    {
        var languages = Enum.GetValues<LanguageCode>();
        var result = new InlineKeyboardMarkup();

        // With no language selected, the "All" button carries the selected icon and every language
        // button is plain.
        var icon = selectedLanguage == null ? translation.IconSelected : string.Empty;
        result.AddButton(new InlineKeyboardButton(icon + translation.All)
        {
            CallbackData = GetChangeLanguageLink()
        });

        foreach (var languageCode in languages)
        {
            icon = selectedLanguage == languageCode ? translation.IconSelected : string.Empty;
            // The button label is the enum member's name, prefixed with the icon only when it is
            // the selected language.
            var text = $"{icon}{languageCode}";
            result.AddButton(new InlineKeyboardButton(text)
            {
                CallbackData = GetChangeLanguageLink(languageCode)
            });
        }
        return result;
    }

    private static string GetChangeLanguageLink(LanguageCode? language = null)
    {
        // With a null language the interpolation yields the prefix plus "_" and nothing more,
        // which ChangeLanguageAsync treats as "all languages".
        return $"{CHANGE_LANGUAGE}_{language}";
    }

    public async Task BroadcastAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
    {
        var fromId = callbackQuery.From.Id;
        var message = callbackQuery.Message;
        var ids = message.GetTelegramIds();
        // The dialog is looked up by the confirmation message's ids, since that is the message
        // whose button was pressed.
        var command = (BroadcastCommandData?)await dialog.LoadCommandAsync(ids, player.Id);
        if (command == null)
        {
            logger.LogWarning("Unable to locate broadcast dialog: {ids}", ids);
            return;
        }
        // Only the user who started the broadcast may confirm it, and any other presser is logged
        // and ignored.
        if (fromId != command.InitiatorId)
        {
            logger.LogWarning("Unexpected broadcaster: {fromId}.", fromId);
            return;
        }
        command.IsConfirmed = true;
        AddDeferred(botClient.AnswerCallbackQuery(callbackQuery.Id, Translation().Confirmation_accepted, cancellationToken: cancellationToken));

        // Stops without sending when the command data is incomplete.
        if (!command.IsFull() || !command.IsConfirmed)
        {
            logger.LogWarning("Unexpected broadcasting end.");
            return;
        }

        // Rewrites the confirmation message with its own text and entities and passes no keyboard.
        AddDeferred(botClient.SafeEditMessageText(logger, fromId, message.Id, message.Text, entities: message.Entities, cancellationToken: cancellationToken));

        // The dialog is completed before any chat is messaged.
        await dialog.CompleteAsync(ids, message.Id, command, player.Id);

        var settings = await chatService.GetAllowedChatsAsync(useCache: true);

        if (command.LanguageCode.HasValue)
        {
            // The chat's stored language string is compared with the enum name of the selected
            // language. With no selection, every allowed chat is used.
            settings = settings.Where(ch => ch.LanguageCode == command.LanguageCode.ToString()).ToList();
        }

        foreach (var setting in settings)
        {
            // A failure in one chat is logged and reported to the admin, and the loop moves on to
            // the remaining chats.
            try
            {
                // Sends the captured message's text with its entities, into the chat's default
                // topic.
                await botClient.SendMessage(setting.TelegramChatId, command.Message!.Text!, entities: command.Message.Entities, messageThreadId: setting.DefaultTopicId, cancellationToken: cancellationToken);
            }
            catch (Exception ex)
            {
                var errorText = $"Unable send the message to chat \"{setting.Name}\" ({setting.TelegramChatId}): {ex.Message}";
                logger.LogError(ex, "{error}", errorText);
                AddDeferred(SafeRespondPersonalMessage(botClient, fromId, errorText, cancellationToken));
            }
        }

        // The finish notice is awaited, unlike the deferred per-chat error reports.
        await SafeRespondPersonalMessage(botClient, fromId, Translation().Broadcast_finished, cancellationToken);
    }

    public async Task ChangeLanguageAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
    {
        // Accepts either a link that parses to a language code or the bare "all languages" link.
        // Any other data throws.
        if (!Helper.TryParseCallbackLink<LanguageCode>(callbackQuery.Data!, CHANGE_LANGUAGE, out var languageCode) && callbackQuery.Data != GetChangeLanguageLink())
        {
            throw new ArgumentException("Unable to parse callback data: " + callbackQuery.Data, nameof(callbackQuery));
        }
        var ids = callbackQuery.Message!.GetTelegramIds();
        var command = (BroadcastCommandData?)await dialog.LoadCommandAsync(ids, player.Id);
        if (command == null)
        {
            logger.LogWarning("Unable to locate broadcast dialog: {ids}", ids);
            return;
        }
        // The bare link selects all languages by storing null, and any other link stores the
        // parsed code.
        command.LanguageCode = callbackQuery.Data == GetChangeLanguageLink() ? null : languageCode;
        var translation = Translation();
        var okKeyboard = GenerateKeyboard(command, translation);
        var resultMessage = await botClient.SafeEditMessageText(logger, callbackQuery.From.Id, callbackQuery.Message.Id, translation.Broadcast_ask_confirmation, replyMarkup: okKeyboard, cancellationToken: cancellationToken);

        // When the edit yields no message, the dialog is not updated.
        if (resultMessage != null)
        {
            await dialog.UpdateAsync(new TelegramIds(callbackQuery.From.Id, command.DialogRespondId), resultMessage.Id, command, player.Id);
        }
    }

    public async Task DiscardConfirmationAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
    {
        var fromId = callbackQuery.From.Id;
        var message = callbackQuery.Message;
        var ids = message.GetTelegramIds();
        var command = (BroadcastCommandData?)await dialog.LoadCommandAsync(ids, player.Id);
        if (command == null)
        {
            logger.LogWarning("Unable to locate broadcast dialog: {ids}", ids);
            return;
        }
        if (fromId != command.InitiatorId)
        {
            logger.LogWarning("Unexpected broadcaster: {fromId}.", fromId);
            return;
        }
        // The rejection replaces the confirmation text, and completing the dialog ends it with
        // nothing sent.
        AddDeferred(botClient.AnswerCallbackQuery(callbackQuery.Id, Translation().Confirmation_accepted, cancellationToken: cancellationToken));
        AddDeferred(botClient.SafeEditMessageText(logger, fromId, message.Id, Translation().Broadcast_reject, cancellationToken: cancellationToken));

        await dialog.CompleteAsync(ids, message.Id, command, player.Id);
    }
}
