/*
 * Sends a player a Telegram login prompt and handles the two buttons on it.
 * ShowAuthenticationAsync builds a personal message with the player's display name and a keyboard.
 * The Login button's callback data carries the CONFIRM_AUTHENTICATION prefix and the user token;
 * the Cancel button carries only CANCEL_AUTHENTICATION. ConfirmAuthenticationAsync parses the
 * token back out of that callback data, stores it for the player through the player service, sends
 * a success message and removes the prompt. CancelAuthenticationAsync only removes the prompt.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.Services.Abstractions;
using ALDENO.Translations;

namespace ALDENO.Actions;

[SuppressMessage("ReSharper", "StringLiteralTypo")]
public class LoginAction
    : ActionsBase
{
    private ILogger<LoginAction> _logger;
    private ITelegramBotClient _botClient;
    private IPlayerService _playerService;

    public LoginAction(ILogger<LoginAction> logger, IDbService database, BotSettings botSettings, ITelegramBotClient botClient, IPlayerService playerService)
        : base(logger, database, botSettings)
    {
        _logger = logger;
        _botClient = botClient;
        _playerService = playerService;
    }

    /// <summary>
    /// These prefixes start the callback data, and the confirm prefix is also what
    /// ConfirmAuthenticationAsync parses against, so changing it affects both building and parsing.
    /// </summary>
    public const string CONFIRM_AUTHENTICATION = "ConfirmAuthentication";
    public const string CANCEL_AUTHENTICATION = "CancelAuthentication";

    public async Task ShowAuthenticationAsync(
        PlayerModel player,
        Guid userToken,
        CancellationToken cancellationToken)
    {
        Translation translation = Translation();
        string authenticationText = GenerateAuthenticationText(player, translation);
        InlineKeyboardMarkup authenticationKeyboard = GenerateAuthenticationKeyboard(userToken, translation);
        // TelegramUserId must be set; the null-forgiving `.Value` throws if the player has no
        // Telegram id.
        await _botClient.SafeRespondPersonalMessage(
            _logger,
            _database,
            player.TelegramUserId!.Value,
            authenticationText,
            cancellationToken,
            authenticationKeyboard);
    }

    private static string GenerateAuthenticationText(
        PlayerModel player,
        Translation translation)
    {
        return string.Format(translation.Login_message, player.GetDisplayName());
    }

    private static InlineKeyboardMarkup GenerateAuthenticationKeyboard(
        Guid userToken,
        Translation translation)
    {
        // Each inner array is one keyboard row, so Login and Cancel appear on separate rows.
        List<InlineKeyboardButton[]> buttons = [
            [
                new InlineKeyboardButton(translation.ButtonLogin)
                {
                    CallbackData = GetConfirmAuthenticationLink(userToken)
                }
            ],
            [
                new InlineKeyboardButton(translation.ButtonCancel)
                {
                    CallbackData = GetCancelAuthenticationLink()
                }
            ]
        ];

        return new InlineKeyboardMarkup(buttons);
    }

    public async Task ConfirmAuthenticationAsync(
        CallbackQuery callbackQuery,
        PlayerModel player,
        CancellationToken cancellationToken)
    {
        Translation translation = Translation();
        // If the prefix does not match or the remainder is not a Guid, this throws
        // ArgumentException and nothing is stored.
        if (!Helper.TryParseCallbackLink(callbackQuery.Data!, CONFIRM_AUTHENTICATION, out string? tokenString)
            || !Guid.TryParse(tokenString, out Guid token))
        {
            throw new ArgumentException($"Unable to parse callback data: {callbackQuery.Data}", nameof(callbackQuery));
        }

        // The token is saved before the reply is sent and before the prompt is removed.
        await _playerService.AddTelegramTokenAsync(player.Id, token);
        string successMessage = translation.Login_success_message;
        await _botClient.SafeRespondPersonalMessage(
            _logger,
            _database,
            player.TelegramUserId!.Value,
            successMessage,
            cancellationToken);
        await _botClient.TryRemoveMessage(_logger, callbackQuery.Message!, cancellationToken);
    }

    public async Task CancelAuthenticationAsync(
        CallbackQuery callbackQuery,
        CancellationToken cancellationToken)
    {
        await _botClient.TryRemoveMessage(_logger, callbackQuery.Message!, cancellationToken);
    }

    private static string GetConfirmAuthenticationLink(Guid userToken)
    {
        // The token uses the default hyphenated Guid format (36 characters), giving 22 + 36 = 58
        // characters, which is within Telegram's 64-byte callback data limit.
        return $"{CONFIRM_AUTHENTICATION}_{userToken}";
    }

    private static string GetCancelAuthenticationLink()
    {
        // Cancel carries no token, so its handler needs no parsing.
        return $"{CANCEL_AUTHENTICATION}";
    }
}
