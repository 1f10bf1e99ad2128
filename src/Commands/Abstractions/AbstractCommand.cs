/*
 * Base for command handlers. Fluent With* calls store the update, client, settings, player and
 * culture, each returning the same instance. ExecuteAsync reads this context through properties
 * that throw ArgumentNullException when the matching With* call was skipped. InitializeAction
 * copies the chosen culture into each action before it is used.
 */
using System.Globalization;
using Telegram.Bot;
using Telegram.Bot.Types;
using ALDENO.Actions.Abstractions;
using ALDENO.Core;
using ALDENO.DataProviders.Models;
using ALDENO.Helpers;

namespace ALDENO.Commands.Abstractions;

public abstract class AbstractCommand
{
    private Message? _message;
    private CallbackQuery? _callbackQuery;
    private InlineQuery? _inlineQuery;
    private BotSettings? _botSettings;
    private PlayerModel? _player;
    private ITelegramBotClient? _botClient;

    public virtual bool LogChatLastMessage { get; internal set; } = true;

    internal CultureInfo _cultureInfo = CultureInfo.InvariantCulture;

    public abstract Task ExecuteAsync(CancellationToken cancellationToken);

    /// <summary>
    /// These throw rather than return null, so a command run against the wrong kind of update fails
    /// at first access.
    /// </summary>
    internal Message Message => _message ?? throw new ArgumentNullException(nameof(_message));
    internal CallbackQuery CallbackQuery => _callbackQuery ?? throw new ArgumentNullException(nameof(_callbackQuery));
    internal InlineQuery InlineQuery => _inlineQuery ?? throw new ArgumentNullException(nameof(_inlineQuery));
    internal BotSettings BotSettings => _botSettings ?? throw new ArgumentNullException(nameof(_botSettings));
    internal PlayerModel Player => _player ?? throw new ArgumentNullException(nameof(_player));
    internal ITelegramBotClient BotClient => _botClient ?? throw new ArgumentNullException(nameof(_botClient));

    internal AbstractCommand WithBotSettings(BotSettings botSettings)
    {
        _botSettings = botSettings;
        return this;
    }

    internal AbstractCommand WithBotClient(ITelegramBotClient retryBotClient)
    {
        _botClient = retryBotClient;
        return this;
    }

    internal AbstractCommand WithMessage(Message message)
    {
        _message = message;
        return this;
    }

    internal AbstractCommand WithCallbackQuery(CallbackQuery callbackQuery)
    {
        _callbackQuery = callbackQuery;
        return this;
    }

    internal AbstractCommand WithInlineQuery(InlineQuery inlineQuery)
    {
        _inlineQuery = inlineQuery;
        return this;
    }

    /// <summary>
    /// The default parses nothing and returns this, so the fluent chain continues.
    /// </summary>
    internal virtual AbstractCommand ParseMessage()
    {
        return this;
    }

    internal AbstractCommand WithCultureInfo(CultureInfo cultureInfo)
    {
        _cultureInfo = cultureInfo;
        return this;
    }

    internal AbstractCommand WithPlayer(PlayerModel player)
    {
        _player = player;
        // This overrides any culture from WithCultureInfo; whichever of the two runs last wins.
        _cultureInfo = CultureInfoHelper.GetCultureInfo(player, Configuration.AldenoConfiguration.LanguageCode);
        return this;
    }

    internal T InitializeAction<T>(T action) where T : IAldenoAction
    {
        // Mutates and returns the same action, so its culture is set just before the call chained
        // onto it.
        action.CurrentCultureInfo = _cultureInfo;

        return action;
    }
}
