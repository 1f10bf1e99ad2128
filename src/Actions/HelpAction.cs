using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Commands.Models;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Translations;

namespace ALDENO.Actions;

/// <summary>
/// Действие по работе с подсказками
/// </summary>
public class HelpAction : ActionsBase
{
	/// <summary>
	/// Used only to report a failed removal of the command message in CustomTitlesScreen.
	/// </summary>
	private ILogger<HelpAction> _logger;
	/// <summary>
	/// Every reply in this class goes through this client. Deferred sends rely on it staying alive
	/// until the queued tasks complete.
	/// </summary>
	private ITelegramBotClient _telegramBotClient;

	public HelpAction(ILogger<HelpAction> logger, IDbService database, BotSettings botSettings, ITelegramBotClient telegramBotClient)
		: base(logger, database, botSettings)
	{
		_logger = logger;
		_telegramBotClient = telegramBotClient;
	}

	/// <summary>
	/// Virtual and internal, so the welcome text can be overridden or checked on its own.
	/// </summary>
	internal virtual string GenerateWelcomeText(ALDENO.Translations.Translation translation)
	{
		// Help_start must contain exactly one format slot, {0}, for the bot's full name in this
		// language. A template with a higher index makes string.Format throw.
		return string.Format(translation.Help_start, _botSettings.BotFullName(translation)) + "\n\n" + translation.Help_more_info;
	}

	/// <summary>
	/// Unlike the other help methods, the suffix here depends only on the chat type. Private chats
	/// get the "more info" line, and every other chat gets a pointer to continue in private.
	/// </summary>
	internal virtual string GenerateUsageText(ChatType type)
	{
		// Each call to Translation() is made separately, so all three lines must resolve to the
		// same language for one message.
		string text = Translation().Help_create_game;
		if (type == ChatType.Private)
		{
			return text + "\n\n" + Translation().Help_more_info;
		}
		return text + "\n\n" + Translation().Help_more_in_private;
	}

	/// <summary>
	/// Подсказка по командам
	/// </summary>
	/// <param name="message">Сообщение с командой</param>
	/// <param name="cancellationToken">Токен отмены операции</param>
	public void Commands(Message message, CancellationToken cancellationToken)
	{
		ALDENO.Translations.Translation translation = Translation();
		// Формируем сообщение с подсказкой по командам
		const bool disableWebPagePreview = true;
		// The send below is passed to AddDeferred and not awaited, so this method returns before
		// Telegram has accepted the message. Failures surface wherever the deferred tasks are
		// awaited.
		string text = translation.Help_commands_contents + GenerateAdditionalHelpIfPM(message, translation);
		const ParseMode parseMode = ParseMode.Html;

		// Отправляем сообщение в тот же чат, откуда пришла команда
		AddDeferred(_telegramBotClient.SendMessage(
			chatId: message.Chat.Id,
			text: text,
			parseMode: parseMode,
			linkPreviewOptions: disableWebPagePreview,
			messageThreadId: message.GetTopicId(),
			cancellationToken: cancellationToken));
	}

	/// <summary>
	/// Подсказка по часто задаваемым вопросам
	/// </summary>
	/// <param name="message">Сообщение с командой</param>
	/// <param name="cancellationToken">Токен отмены операции</param>
	public void Faq(Message message, CancellationToken cancellationToken)
	{
		ALDENO.Translations.Translation translation = Translation();
		// Формируем сообщение с подсказкой по часто задаваемым вопросам
		const bool disableWebPagePreview = true;
		// The FAQ template receives RatingName as {0}. Any other placeholder index or stray brace
		// in the translation makes string.Format throw FormatException.
		string text = string.Format(translation.Help_FAQ_contents, RatingName) + GenerateAdditionalHelpIfPM(message, translation);
		const ParseMode parseMode = ParseMode.Html;

		// Отправляем сообщение в тот же чат, откуда пришла команда
		AddDeferred(_telegramBotClient.SendMessage(
			chatId: message.Chat.Id,
			text: text,
			parseMode: parseMode,
			linkPreviewOptions: disableWebPagePreview,
			messageThreadId: message.GetTopicId(),
			cancellationToken: cancellationToken));
	}

	/// <summary>
	/// Подсказка по созданию партии
	/// </summary>
	/// <param name="message">Сообщение с командой</param>
	/// <param name="cancellationToken">Токен отмены операции</param>
	public void Usage(Message message, CancellationToken cancellationToken)
	{
		// The text is built from the chat type alone, so the GenerateAdditionalHelpIfPM suffix is
		// not added here.
		string text = GenerateUsageText(message.Chat.Type);
		const bool disableWebPagePreview = true;
		const ParseMode parseMode = ParseMode.Html;

		// The reply goes to the same chat and the same forum topic; GetTopicId supplies the thread
		// id for topic messages.
		AddDeferred(_telegramBotClient.SendMessage(
			chatId: message.Chat.Id,
			text: text,
			parseMode: parseMode,
			linkPreviewOptions: disableWebPagePreview,
			messageThreadId: message.GetTopicId(),
			cancellationToken: cancellationToken));
	}

	/// <summary>
	/// Подсказка по регистрации нового игрока
	/// </summary>
	/// <param name="message">Сообщение с командой</param>
	/// <param name="cancellationToken">Токен отмены операции</param>
	public void New(Message message, CancellationToken cancellationToken)
	{
		ALDENO.Translations.Translation translation = Translation();

		// Формируем сообщение
		const bool disableWebPagePreview = true;
		string text = translation.Help_New + GenerateAdditionalHelpIfPM(message, translation);
		const ParseMode parseMode = ParseMode.Html;

		// Отправляем сообщение
		AddDeferred(_telegramBotClient.SendMessage(
			chatId: message.Chat.Id,
			text: text,
			parseMode: parseMode,
			linkPreviewOptions: disableWebPagePreview,
			messageThreadId: message.GetTopicId(),
			cancellationToken: cancellationToken));
	}

	/// <summary>
	/// Узнать информацию об участнике рейтингов
	/// </summary>
	/// <param name="message">Сообщение с командой</param>
	/// <param name="cancellationToken">Токен отмены операции</param>
	public void WhoIs(Message message, CancellationToken cancellationToken)
	{
		ALDENO.Translations.Translation translation = Translation();

		// Формируем сообщение
		const bool disableWebPagePreview = true;
		string text = translation.Help_Whois + GenerateAdditionalHelpIfPM(message, translation);
		const ParseMode parseMode = ParseMode.Html;

		// Отправляем сообщение
		AddDeferred(_telegramBotClient.SendMessage(
			chatId: message.Chat.Id,
			text: text,
			parseMode: parseMode,
			linkPreviewOptions: disableWebPagePreview,
			messageThreadId: message.GetTopicId(),
			cancellationToken: cancellationToken));
	}

	/// <summary>
	/// Узнать информацию о рейтинговом списке
	/// </summary>
	/// <param name="message">Сообщение с командой</param>
	/// <param name="cancellationToken">Токен отмены операции</param>
	public void Top(Message message, CancellationToken cancellationToken)
	{
		ALDENO.Translations.Translation translation = Translation();

		// Формируем сообщение
		const bool disableWebPagePreview = true;
		string text = translation.Help_Top + GenerateAdditionalHelpIfPM(message, translation);
		const ParseMode parseMode = ParseMode.Html;

		// Отправляем сообщение
		AddDeferred(_telegramBotClient.SendMessage(
			chatId: message.Chat.Id,
			text: text,
			parseMode: parseMode,
			linkPreviewOptions: disableWebPagePreview,
			messageThreadId: message.GetTopicId(),
			cancellationToken: cancellationToken));
	}

	/// <summary>
	/// Сообщение об откате последней партии
	/// </summary>
	/// <param name="message">Сообщение с командой</param>
	/// <param name="cancellationToken">Токен отмены операции</param>
	public void Revert(Message message, CancellationToken cancellationToken)
	{
		ALDENO.Translations.Translation translation = Translation();

		// Формируем сообщение
		const bool disableWebPagePreview = true;
		string text = translation.Help_Revert + GenerateAdditionalHelpIfPM(message, translation);
		const ParseMode parseMode = ParseMode.Html;

		// Отправляем сообщение
		AddDeferred(_telegramBotClient.SendMessage(
			chatId: message.Chat.Id,
			text: text,
			parseMode: parseMode,
			linkPreviewOptions: disableWebPagePreview,
			messageThreadId: message.GetTopicId(),
			cancellationToken: cancellationToken));
	}

	/// <summary>
	/// Сообщение о том, что в личных сообщениях пользователь не может зарегистрироваться
	/// </summary>
	/// <param name="message">Сообщение с командой</param>
	/// <param name="cancellationToken">Токен отмены операции</param>
	public void NoPmRegistrations(Message message, CancellationToken cancellationToken)
	{
		ALDENO.Translations.Translation translation = Translation();

		// Формируем сообщение
		const bool disableWebPagePreview = true;
		// The registration refusal still carries the private-chat hint, because this reply is
		// itself sent in a private chat.
		string text = translation.Help_no_PM_registration + GenerateAdditionalHelpIfPM(message, translation);
		const ParseMode parseMode = ParseMode.Html;

		// Отправляем сообщение
		AddDeferred(_telegramBotClient.SendMessage(
			chatId: message.Chat.Id,
			text: text,
			parseMode: parseMode,
			linkPreviewOptions: disableWebPagePreview,
			messageThreadId: message.GetTopicId(),
			cancellationToken: cancellationToken));
	}

	/// <summary>
	/// Отправляет подсказку по нужным правам бота, если бот не может редактировать сообщение
	/// </summary>
	/// <param name="message">Сообщение, которое не обработано из-за отсутствия доступа к чату</param>
	/// <param name="cancellationToken">Токен отмены операции</param>
	public void Permissions(Message message, CancellationToken cancellationToken)
	{
		ALDENO.Translations.Translation translation = Translation();

		// Формируем сообщение, почему нет доступа
		const bool disableWebPagePreview = true;
		// Sent to the chat where the bot lacked rights. If the bot cannot post there at all, this
		// send fails too, inside the deferred task.
		string text = translation.Help_permissions + GenerateAdditionalHelpIfPM(message, translation);
		const ParseMode parseMode = ParseMode.Html;

		AddDeferred(_telegramBotClient.SendMessage(
			chatId: message.Chat.Id,
			text: text,
			parseMode: parseMode,
			linkPreviewOptions: disableWebPagePreview,
			messageThreadId: message.GetTopicId(),
			cancellationToken: cancellationToken));
	}

	/// <summary>
	/// Отправляет картинку с правами бота, если бот не может редактировать сообщение
	/// </summary>
	/// <param name="message">Сообщение, которое не обработано из-за отсутствия доступа к чату</param>
	/// <param name="cancellationToken">Токен отмены операции</param>
	public void PermissionsScreen(Message message, CancellationToken cancellationToken)
	{
		ALDENO.Translations.Translation translation = Translation();

		// Формируем сообщение, почему нет доступа
		InputFile photo = new InputFileStream(new MemoryStream(translation.Help_permissions_screen), "Permissions.png");
		// The caption is parsed as HTML, so the translated caption must be valid Telegram HTML or
		// the photo send is rejected.
		string photoCaption = translation.Help_permissions_screen_caption + GenerateAdditionalHelpIfPM(message, translation);
		const ParseMode photoParseMode = ParseMode.Html;

		AddDeferred(_telegramBotClient.SendPhoto(
			chatId: message.Chat.Id,
			photo: photo,
			parseMode: photoParseMode,
			caption: photoCaption,
			messageThreadId: message.GetTopicId(),
			cancellationToken: cancellationToken));
	}

	/// <summary>
	/// Удаляет сообщение с командой и отправляет в личные сообщения картинку с подсказкой по званиям участников
	/// </summary>
	/// <param name="message">Сообщение с командой</param>
	/// <param name="cancellationToken">Токен отмены операции</param>
	public void CustomTitlesScreen(Message message, CancellationToken cancellationToken)
	{
		// The command message is removed first, so the reply never sits in the group. The removal
		// is only queued alongside the photo send and not awaited, so the two calls are not
		// guaranteed to finish in this order.
		AddDeferred(_telegramBotClient.TryRemoveMessage(_logger, message, cancellationToken));
		ALDENO.Translations.Translation translation = Translation();

		// Формируем сообщение с картинкой
		InputFile photo = new InputFileStream(new MemoryStream(translation.Help_CustomTitles_screen), "CustomTitles.png");
		string photoCaption = translation.Help_CustomTitles_screen_caption + GenerateAdditionalHelpIfPM(message, translation);
		const ParseMode photoParseMode = ParseMode.Html;

		// The photo goes to the sender's private chat (From.Id), not to the chat the command came
		// from. For that reason no topic id is passed. From is assumed non-null here, so a message
		// without a sender throws before anything is sent.
		AddDeferred(_telegramBotClient.SendPhoto(
			chatId: message.From!.Id,
			photo: photo,
			parseMode: photoParseMode,
			caption: photoCaption,
			cancellationToken: cancellationToken));
	}

	/// <summary>
	/// The extra hint is appended only in private chats. In groups and channels this returns an
	/// empty string, so the help text is sent unchanged.
	/// </summary>
	private static string GenerateAdditionalHelpIfPM(Message message, ALDENO.Translations.Translation translation)
	{
		if (message.Chat.Type != ChatType.Private)
		{
			return "";
		}
		return translation.Help_additional;
	}

	/// <summary>
	/// Формирует сообщение о баге с нехваткой команд в меню.
	/// </summary>
	/// <param name="message">Сообщение с командой</param>
	/// <param name="cancellationToken">Токен отмены операции</param>
	public void BugWithCommandDisplaying(Message message, CancellationToken cancellationToken)
	{
		ALDENO.Translations.Translation translation = Translation();

		// Формируем сообщение
		const bool disableWebPagePreview = true;
		// Plain help text sent in HTML mode: the translation must escape any literal <, > or & it
		// contains.
		string text = translation.Help_bug_don_t_show_commands_list + GenerateAdditionalHelpIfPM(message, translation);
		const ParseMode parseMode = ParseMode.Html;

		// Отправляем сообщение
		AddDeferred(_telegramBotClient.SendMessage(
			chatId: message.Chat.Id,
			text: text,
			parseMode: parseMode,
			linkPreviewOptions: disableWebPagePreview,
			messageThreadId: message.GetTopicId(),
			cancellationToken: cancellationToken));
	}

	/// <summary>
	/// Формирует сообщение о том, почему победа может уменьшить рейтинг
	/// </summary>
	/// <param name="message">Сообщение с командой</param>
	/// <param name="cancellationToken">Токен отмены операции</param>
	public void WhyWinDecreasesRating(Message message, CancellationToken cancellationToken)
	{
		ALDENO.Translations.Translation translation = Translation();

		// Формируем сообщение
		const bool disableWebPagePreview = true;
		string text = translation.Help_win_decreases_rating + GenerateAdditionalHelpIfPM(message, translation);
		const ParseMode parseMode = ParseMode.Html;

		// Отправляем сообщение
		AddDeferred(_telegramBotClient.SendMessage(
			chatId: message.Chat.Id,
			text: text,
			parseMode: parseMode,
			linkPreviewOptions: disableWebPagePreview,
			messageThreadId: message.GetTopicId(),
			cancellationToken: cancellationToken));
	}

	/// <summary>
	/// Формирует сообщение для рассказа об Эло
	/// </summary>
	/// <param name="message">Сообщение с командой</param>
	/// <param name="cancellationToken">Токен отмены операции</param>
	public void AboutElo(Message message, CancellationToken cancellationToken)
	{
		ALDENO.Translations.Translation translation = Translation();

		// Формируем сообщение
		const bool disableWebPagePreview = true;
		// Same rule as the FAQ text: Help_about_Elo may use only {0}, which is filled with
		// RatingName.
		string text = string.Format(translation.Help_about_Elo, RatingName) + GenerateAdditionalHelpIfPM(message, translation);
		const ParseMode parseMode = ParseMode.Html;

		// Отправляем сообщение
		AddDeferred(_telegramBotClient.SendMessage(
			chatId: message.Chat.Id,
			text: text,
			parseMode: parseMode,
			linkPreviewOptions: disableWebPagePreview,
			messageThreadId: message.GetTopicId(),
			cancellationToken: cancellationToken));
	}

	/// <summary>
	/// Формирует сообщение для рассказа об импорте заблаговременно зарегистрированных игроков
	/// </summary>
	/// <param name="message">Сообщение с командой</param>
	/// <param name="cancellationToken">Токен отмены операции</param>
	public void Import(Message message, CancellationToken cancellationToken)
	{
		ALDENO.Translations.Translation translation = Translation();

		// Формируем сообщение
		const bool disableWebPagePreview = true;
		string text = translation.Help_Import + GenerateAdditionalHelpIfPM(message, translation);
		const ParseMode parseMode = ParseMode.Html;

		// Отправляем сообщение
		AddDeferred(_telegramBotClient.SendMessage(
			chatId: message.Chat.Id,
			text: text,
			parseMode: parseMode,
			linkPreviewOptions: disableWebPagePreview,
			messageThreadId: message.GetTopicId(),
			cancellationToken: cancellationToken));
	}

	/// <summary>
	/// Формирует сообщение для рассказа о навыках.
	/// </summary>
	/// <param name="message">Сообщение с командой</param>
	/// <param name="cancellationToken">Токен отмены операции</param>
	public void Skills(Message message, CancellationToken cancellationToken)
	{
		ALDENO.Translations.Translation translation = Translation();

		// Формируем сообщение
		const bool disableWebPagePreview = true;
		string text = translation.Help_skills + GenerateAdditionalHelpIfPM(message, translation);
		const ParseMode parseMode = ParseMode.Html;

		// Отправляем сообщение
		AddDeferred(_telegramBotClient.SendMessage(
			chatId: message.Chat.Id,
			text: text,
			parseMode: parseMode,
			linkPreviewOptions: disableWebPagePreview,
			messageThreadId: message.GetTopicId(),
			cancellationToken: cancellationToken));
	}

	/// <summary>
	/// Формирует сообщение для рассказа о квалификации
	/// </summary>
	/// <param name="message">Сообщение с командой</param>
	/// <param name="translation">Перевод для ответа</param>
	/// <param name="cancellationToken">Токен отмены операции</param>
	public async Task AboutQualifyingAsync(Message message, ALDENO.Translations.Translation translation, CancellationToken cancellationToken)
	{
		// Формируем сообщение
		const bool disableWebPagePreview = true;
		// The async variants take the translation from the caller instead of calling
		// Translation(), so the caller decides the language. They await the send, so errors reach
		// the caller instead of the deferred queue.
		string text = translation.Help_about_qualifying + GenerateAdditionalHelpIfPM(message, translation);
		const ParseMode parseMode = ParseMode.Html;

		// Отправляем сообщение
		await _telegramBotClient.SendMessage(
			chatId: message.Chat.Id,
			text: text,
			parseMode: parseMode,
			linkPreviewOptions: disableWebPagePreview,
			messageThreadId: message.GetTopicId(),
			cancellationToken: cancellationToken);
	}

	/// <summary>
	/// Формирует сообщение для рассказа об идеальной партии
	/// </summary>
	/// <param name="message">Сообщение с командой</param>
	/// <param name="translation">Перевод для ответа</param>
	/// <param name="cancellationToken">Токен отмены операции</param>
	public async Task AboutIdealGameAsync(Message message, ALDENO.Translations.Translation translation, CancellationToken cancellationToken)
	{
		// Формируем сообщение
		const bool disableWebPagePreview = true;
		// Same contract as the qualifying help: the caller's translation and an awaited send, with
		// the private-chat hint appended after the text.
		string text = translation.Help_about_ideal_game + GenerateAdditionalHelpIfPM(message, translation);
		const ParseMode parseMode = ParseMode.Html;

		// Отправляем сообщение
		await _telegramBotClient.SendMessage(
			chatId: message.Chat.Id,
			text: text,
			parseMode: parseMode,
			linkPreviewOptions: disableWebPagePreview,
			messageThreadId: message.GetTopicId(),
			cancellationToken: cancellationToken);
	}

	/// <summary>
	/// Формирует сообщение для рассказа о том, как вычисляется рейтинг
	/// </summary>
	/// <param name="message">Сообщение с командой</param>
	/// <param name="translation">Перевод для ответа</param>
	/// <param name="cancellationToken">Токен отмены операции</param>
	public async Task AboutRankingAsync(Message message, ALDENO.Translations.Translation translation, CancellationToken cancellationToken)
	{
		// Формируем сообщение
		const bool disableWebPagePreview = true;
		// Same contract as the other async help methods: the send is awaited directly rather than
		// deferred.
		string text = translation.Help_about_ranking + GenerateAdditionalHelpIfPM(message, translation);
		const ParseMode parseMode = ParseMode.Html;

		// Отправляем сообщение
		await _telegramBotClient.SendMessage(
			chatId: message.Chat.Id,
			text: text,
			parseMode: parseMode,
			linkPreviewOptions: disableWebPagePreview,
			messageThreadId: message.GetTopicId(),
			cancellationToken: cancellationToken);
	}

	/// <summary>
	/// Приветствие при нажатии Старт
	/// </summary>
	/// <param name="message">Сообщение с командой</param>
	/// <param name="command">Стартовая команда с данными из ссылки</param>
	/// <param name="cancellationToken">Токен отмены операции</param>
	public async Task WelcomeAsync(Message message, StartCommandData command, CancellationToken cancellationToken)
	{
		// The language is taken once and reused for both messages, so the welcome and the
		// recommendation always match.
		ALDENO.Translations.Translation translation = Translation();

		// Формируем текст к сообщению с приветствием и списком основных команд
		string text = GenerateWelcomeText(translation);
		const ParseMode textParseMode = ParseMode.Html;

		// Отправляем сообщение с приветствием
		await _telegramBotClient.SendMessage(
			chatId: message.Chat.Id,
			text: text,
			parseMode: textParseMode,
			linkPreviewOptions: true,
			messageThreadId: message.GetTopicId(),
			cancellationToken: cancellationToken);

		// Для новых игроков отправляем сообщение с рекомендациями для заполнения профиля
		if (command.Type == StartCommandData.StartType.NewPlayer)
		{
			// Sent only for the NewPlayer start type, and only after the welcome has been awaited,
			// so the recommendation always arrives second. No link preview option is passed here,
			// unlike the welcome.
			await _telegramBotClient.SendMessage(
				chatId: message.Chat.Id,
				text: translation.Settings_RTTF_link_recommendation,
				parseMode: ParseMode.Html,
				messageThreadId: message.GetTopicId(),
				cancellationToken: cancellationToken);
		}
	}

	/// <summary>
	/// Сообщение при старте со ссылкой при поиске. Есть подробная информация и кнопка продолжения поиска
	/// </summary>
	public async Task SearchSwitchMessage(PlayerModel player, StartCommandData command, CancellationToken cancellationToken)
	{
		ALDENO.Translations.Translation translation = Translation();

		// Кнопка
		InlineKeyboardMarkup buttons = GenerateSearchSwitchButtons(translation, command.SearchString);

		// The explanation embeds the button's own label as {0}, so the text always names the
		// button the user actually sees below it.
		string messageText = string.Format(translation.Search_explanation, translation.Search_Button_Continue_search);

		// Sent to the player's Telegram user id rather than to a chat taken from a message.
		// TelegramUserId is asserted non-null, so a player without one fails here.
		await _telegramBotClient.SendMessage(
			chatId: player.TelegramUserId!,
			text: messageText,
			parseMode: ParseMode.Html,
			replyMarkup: buttons,
			cancellationToken: cancellationToken);
	}

	private static InlineKeyboardMarkup GenerateSearchSwitchButtons(ALDENO.Translations.Translation translation, string searchString)
	{
		// One row with one button. Pressing it opens an inline query in the current chat,
		// prefilled with the original search string, so the search continues where it began.
		List<InlineKeyboardButton[]> actions =
		[
			new[] { new InlineKeyboardButton(translation.Search_Button_Continue_search) { SwitchInlineQueryCurrentChat = searchString } }
		];
		return new InlineKeyboardMarkup(actions);
	}
}
