/*
 * Shows a bot user's profile settings and manages linking of an external rating profile: the
 * linked profile, its confirmation state and whether its name is displayed.
 * ShowPersonalSettingsAsync builds text and an inline keyboard from the player's state. Each
 * button carries a callback string made from one of the three constants plus the player id.
 * AskLinkWithRTTFAsync sends a forced-reply prompt and records a dialog step, which
 * LinkWithRTTFAsync completes when the reply arrives; after a failed load it prompts again.
 * CheckProfileConfirmationAsync and SwitchUseRttfNameAsync update the player and redraw the
 * settings.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Dialogs;
using ALDENO.Exceptions;
using ALDENO.ExternalRatings.Abstractions;
using ALDENO.ExternalRatings.Models;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.Services;
using ALDENO.Translations;
using ALDENO.Types;

namespace ALDENO.Actions;

public class ProfileSettingsAction : ActionsBase
{
    private readonly ILogger<ProfileSettingsAction> _logger;
    private readonly IRttfRepository _rttf;
    private readonly ITelegramBotClient _botClient;
    /// <summary>
    /// Dialog store keyed by chat and message ids. It ties a user's reply to the prompt that asked
    /// for it.
    /// </summary>
    private readonly Dialog _dialog;
    private readonly IExternalProfileProvider _externalProfileProvider;

    public ProfileSettingsAction(ILogger<ProfileSettingsAction> logger, IDbService database, BotSettings botSettings, IRttfRepository rttf,
        ITelegramBotClient botClient, Dialog dialog, IExternalProfileProvider externalProfileProvider)
        : base(logger, database, botSettings)
    {
        _logger = logger;
        _rttf = rttf;
        _botClient = botClient;
        _dialog = dialog;
        _externalProfileProvider = externalProfileProvider;
    }

    /// <summary>
    /// Callback prefixes. The link helpers append "_" and the player id (and a flag for
    /// USE_RTTF_NAME), so player 42 gets "LinkRTTF_42".
    /// </summary>
    public const string LINK_RTTF = "LinkRTTF";
    public const string USE_RTTF_NAME = "UseRTTFName";
    public const string CHECK_PROFILE = "CheckRTTFProfile";

    public async Task ShowPersonalSettingsAsync(Message message, PlayerModel player, CancellationToken cancellationToken)
    {
        // The settings are always sent to the player's private chat. In a group, only the
        // triggering command message is removed, and only when removal is allowed.
        if (IsRemoveCommandAllowed() && message.Chat.Type != ChatType.Private)
        {
            //Suppress Warning assuming that RemoveMessage should never throw exception
            AddDeferred(_botClient.TryRemoveMessage(_logger, message, cancellationToken));
        }

        // Uses the player's own translation, whereas the callback handlers call Translation().
        var translation = player.GetTranslation();
        var text = GenerateProfileText(player, translation);
        var keyboard = GenerateProfileKeyboard(player, translation);

        await _botClient.SafeRespondPersonalMessage(_logger, _database, player.TelegramUserId!.Value, text, cancellationToken, keyboard);
    }

    private string GenerateProfileText(PlayerModel player, Translation translation)
    {
        string rttfText;
        // Three states: no profile linked; linked but unconfirmed, where the text also carries the
        // profile link and the Telegram user id; confirmed, where the link is followed by a hint
        // about switching names.
        if (player.RttfUserId is null)
        {
            rttfText = translation.Settings_profile_No_RTTF;
        }
        else if (!player.IsRttfProfileConfirmed)
        {
            rttfText = string.Format(
                translation.Settings_profile_RTTF_not_confirmed,
                _externalProfileProvider.CreateProfileLink(player.RttfUserId.Value, player.RttfUsername),
                player.TelegramUserId!.Value
            );
        }
        else
        {
            rttfText = _externalProfileProvider.CreateProfileLink(player.RttfUserId.Value, player.RttfUsername);
            rttfText += translation.Settings_profile_RTTF_switch_name_hint;
        }

        var name = player.GetDisplayName();
        return string.Format(
            translation.Settings_profile,
            player.ToUserLink(name),
            rttfText
        );
    }

    private static InlineKeyboardMarkup GenerateProfileKeyboard(PlayerModel player, Translation translation)
    {
        // At most one of the next two rows appears, because they test opposite confirmation
        // states. The link row is always added last.
        var rows = new List<InlineKeyboardButton[]>();
        if (player.RttfUserId != null && !player.IsRttfProfileConfirmed)
        {
            rows.Add([
                new(translation.Settings_profile_button_Confirm_RTTF)
                {
                    CallbackData = GetCheckProfileLink(player)
                }
            ]);
        }

        if (player.RttfUserId != null && player.IsRttfProfileConfirmed)
        {
            // The flag in the callback is the value to set, not a toggle. A confirmed player 42
            // showing the Telegram name gets "UseRTTFName_42_True".
            rows.Add([
                !player.UseRttfName
                    ? new(translation.Settings_profile_button_Use_RTTF_name)
                    {
                        CallbackData = GetUseRttfNameLink(player, true)
                    }
                    : new(translation.Settings_profile_button_Use_Telegram_name)
                    {
                        CallbackData = GetUseRttfNameLink(player, false)
                    }
            ]);
        }

        // Both labels send the same callback; only the wording differs between first link and
        // relink.
        rows.Add([
            player.RttfUserId is null
                ? new(translation.Settings_profile_button_Link_RTTF)
                {
                    CallbackData = GetEditRttfLink(player)
                }
                : new(translation.Settings_profile_button_Link_new_RTTF)
                {
                    CallbackData = GetEditRttfLink(player)
                }
        ]);
        return new InlineKeyboardMarkup(rows);
    }

    /// <summary>
    /// callbackQuery is null when LinkWithRTTFAsync asks again, so there is then no message to
    /// remove and no callback to answer.
    /// </summary>
    public async Task AskLinkWithRTTFAsync(CallbackQuery? callbackQuery, PlayerModel player, CancellationToken cancellationToken)
    {
        var translation = Translation();
        if (callbackQuery is not null)
        {
            //Suppress Warning assuming that RemoveMessage should never throw exception
            AddDeferred(_botClient.TryRemoveMessage(_logger, callbackQuery.Message!, cancellationToken));
            await _botClient.AnswerCallbackQuery(callbackQuery.Id, cancellationToken: cancellationToken);
        }

        var text = $"{translation.Settings_profile_Ask_RTTF}{translation.Dialog_cancel_advice}";
        // ForceReply opens a reply to this prompt in the client, with a sample profile URL as
        // placeholder.
        var keyboard = new Telegram.Bot.Types.ReplyMarkups.ForceReplyMarkup()
        {
            InputFieldPlaceholder = "https://rttf.ru/players/..."
        };
        // The prompt's message id becomes DialogRespondId. LinkWithRTTFAsync rebuilds TelegramIds
        // from the chat id and this id to complete the step.
        var messageSent = await _botClient.SafeRespondPersonalMessage(_logger, _database, player.TelegramUserId!.Value, text, cancellationToken, keyboard);
        var data = new Commands.Models.RttfLinkCommandData()
        {
            DialogRespondId = messageSent.Id,
            InitiatorId = player.TelegramUserId.Value
        };
        await _dialog.UpdateAsync(messageSent.GetTelegramIds(), messageSent.Id, data, player.Id);
    }

    public async Task LinkWithRTTFAsync(Message message, PlayerModel player, Commands.Models.RttfLinkCommandData model, CancellationToken cancellationToken)
    {
        var translation = Translation();
        // Shows a typing indicator while the profile is loaded from the external site.
        await _botClient.SendChatAction(message.Chat, ChatAction.Typing, cancellationToken: cancellationToken);

        // A reply without text (a location, a photo) is read as empty text, which is no link.
        var link = message.Text ?? string.Empty;
        var ids = new TelegramIds(message.Chat.Id, model.DialogRespondId);
        var (profile, error) = await _externalProfileProvider.TryLoadProfileAsync(link, cancellationToken);
        // Success needs both a loaded profile and no error.
        if (profile != null && error == LoadProfileError.None)
        {
            model.RttfLink = link;
            // The dialog step is closed before the profile is stored.
            await _dialog.CompleteAsync(ids, message.Id, model, player.Id);
            // Stores the external id and name, and takes back the updated player so the redrawn
            // settings reflect the new link.
            player = await _rttf.UpdateRttfProfileAsync(player.Id,
                rttfUserId: profile.Id,
                rttfUserName: profile.Name
            );
            // The reply arrives in the private chat, so no message removal happens here.
            await ShowPersonalSettingsAsync(message, player, cancellationToken);
            return;
        }

        //ask again
        await _dialog.CompleteAsync(ids, message.Id, model, player.Id);
        // Any error value not listed here, including None with a null profile, throws
        // NotImplementedException, so a new LoadProfileError member needs its own message.
        var text = error switch
        {
            LoadProfileError.IncorrectUri => translation.Settings_profile_RTTF_Error_IncorrectUri,
            LoadProfileError.UnavailableUri => translation.Settings_profile_RTTF_Error_UnavailableUri,
            LoadProfileError.IncorrectId => string.Format(translation.Settings_profile_RTTF_Error_IncorrectId, WebUtility.HtmlEncode(link)),
            LoadProfileError.ParsingError => $"{translation.Settings_profile_RTTF_parsing_error} {translation.Contact_support}",
            _ => throw new NotImplementedException(),
        };

        // Reports the error in the same chat, then starts a fresh dialog step with a new prompt.
        await _botClient.RespondInChat(message, text, cancellationToken: cancellationToken);
        await AskLinkWithRTTFAsync(null, player, cancellationToken);
    }

    public async Task CheckProfileConfirmationAsync(
        CallbackQuery callbackQuery,
        PlayerModel player,
        CancellationToken cancellationToken
    )
    {
        var translation = Translation();
        await _botClient.SendChatAction(callbackQuery.Message!.Chat, ChatAction.Typing, cancellationToken: cancellationToken);
        // The provider returns the player with its confirmation state refreshed.
        player = await _externalProfileProvider.CheckConfirmationAsync(player, cancellationToken);
        if (player.IsRttfProfileConfirmed)
        {
            //Suppress Warning assuming that RemoveMessage should never throw exception
            AddDeferred(_botClient.TryRemoveMessage(_logger, callbackQuery.Message, cancellationToken));
            await _botClient.AnswerCallbackQuery(callbackQuery.Id, cancellationToken: cancellationToken);
            await ShowPersonalSettingsAsync(callbackQuery.Message, player, cancellationToken);
            return;
        }

        // If the profile is still unconfirmed, an alert pops up and the message stays, so the user
        // can press the button again.
        await _botClient.AnswerCallbackQuery(callbackQuery.Id,
            text: translation.Settings_profile_RTTF_not_confirmed_alert,
            showAlert: true, cancellationToken: cancellationToken);
    }

    public async Task SwitchUseRttfNameAsync(
        CallbackQuery callbackQuery,
        PlayerModel player,
        CancellationToken cancellationToken
    )
    {
        bool useRttfName;

        // Expects "UseRTTFName_<id>_<flag>". The id is discarded and the player passed in is used.
        // Unparseable data throws.
        if (!Helper.TryParseCallbackLink<bool>(callbackQuery.Data, USE_RTTF_NAME, out _, out useRttfName))
        {
            throw new ArgumentException("Unable to parse callback data: " + callbackQuery.Data, nameof(callbackQuery));
        }

        // Answers the callback first so the client stops its loading indicator, then saves the
        // choice.
        await _botClient.AnswerCallbackQuery(callbackQuery.Id, cancellationToken: cancellationToken);
        player = await _rttf.UpdateRttfProfileAsync(player.Id, useRttfName: useRttfName);

        var translation = Translation();

        var text = GenerateProfileText(player, translation);
        var keyboard = GenerateProfileKeyboard(player, translation);

        // Redraws the settings in place on the same message, so the button flips its label.
        await _botClient.SafeEditMessageText(_logger,
            callbackQuery.Message!.Chat,
            callbackQuery.Message.MessageId,
            text,
            ParseMode.Html,
            null,
            true,
            replyMarkup: keyboard,
            cancellationToken: cancellationToken
        );
    }

    /// <summary>
    /// The bool is formatted as "True" or "False", which the parser in SwitchUseRttfNameAsync reads
    /// back.
    /// </summary>
    private static string GetUseRttfNameLink(PlayerModel player, bool useRttfName)
        => $"{USE_RTTF_NAME}_{player.Id}_{useRttfName}";

    private static string GetCheckProfileLink(PlayerModel player)
        => $"{CHECK_PROFILE}_{player.Id}";

    private static string GetEditRttfLink(PlayerModel player)
        => $"{LINK_RTTF}_{player.Id}";
}
