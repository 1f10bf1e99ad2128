/*
 * Lets a chat admin revert recorded games listed in a bot message, through a selection dialog with
 * inline buttons. AskRevertAsync checks the request, builds a dialog from the still-active games
 * of the replied-to message and stores it under the id of the prompt it posts. The callback
 * handlers load that dialog by the ids of the prompt message. SelectGameAsync hands selection to
 * the discarder. Confirming checks the initiator, closes the dialog, reverts each chosen game with
 * per-player notices, refreshes the original message and posts a summary. Most Telegram side
 * effects are queued with AddDeferred instead of being awaited in place.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Models;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Dialogs;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.PushNotifications;
using ALDENO.Services;
using ALDENO.Types;

namespace ALDENO.Actions;

public class RevertAction(
	ILogger<RevertAction> logger,
	ALDENO.Actions.RouterParameters routerParameters,
	ITelegramBotClient botClient,
	IGameRepository gameRepository,
	IChatService chatService,
	Dialog aldenoDialog,
	CustomTitle customTitle,
	Discarder discarder,
	IFcmNotificationService fcmNotificationService) : ActionsBase(routerParameters.Logger, routerParameters.Database, routerParameters.BotSettings), IRevertAction
{
	#region Constants
	public const string SELECT_GAME = "SelectGameRevert";
	public const string REVERT_CONFIRMED = "RevertConfirmed";
	public const string REVERT_ALL = "RevertAll";
	#endregion

	public async Task AskRevertAsync(Message message, PlayerModel player, CancellationToken cancellationToken)
	{
		var chatLanguage = await chatService.GetChatLanguage(message.Chat.Id);
		if (IsRemoveCommandAllowed())
		{
			// The removal is queued before validation, so the command message is removed even when
			// the request is then refused.
			AddDeferred(botClient.TryRemoveMessage(logger, message, cancellationToken));
		}
		var translation = Translation(CultureInfoHelper.GetCultureInfo(player, chatLanguage));
		var errorMessage = await ParamValidationFailedAsync(player, message, botClient.BotId, translation);
		if (errorMessage != null)
		{
			await botClient.RespondInChat(message, errorMessage, cancellationToken: cancellationToken);
			return;
		}
		// Validation has already ensured that this reply exists and was sent by the bot.
		var gamesMessage = message.GetReplyToMessage();
		// Games that are already discarded are left out, so they never appear as choices.
		var games = (await gameRepository.GetAllGamesAsync(gamesMessage.GetTelegramIds()))
			.Where(g => !g.DiscardedById.HasValue);
		var discardingDialog = discarder.CreateDiscardingDialog(games, player, translation, gamesMessage);
		var (text, keyboard) = discarder.GenerateSelectMessage(discardingDialog, player, SELECT_GAME, REVERT_CONFIRMED, REVERT_ALL, translation);
		var answer = await botClient.RespondInChat(gamesMessage, text, keyboard, cancellationToken);
		// The dialog is stored under the new prompt's ids, which are the ids the callback handlers
		// read from the callback message to load it.
		await aldenoDialog.UpdateAsync(answer.GetTelegramIds(), answer.Id, discardingDialog, player.Id);
	}

	public async Task SelectGameAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
	{
		var chatLanguage = await chatService.GetChatLanguage(callbackQuery.Message!.Chat.Id);
		var translation = Translation(CultureInfoHelper.GetCultureInfo(player, chatLanguage));
		await discarder.SelectGameAsync(botClient, callbackQuery, player, translation, SELECT_GAME, REVERT_CONFIRMED, REVERT_ALL, cancellationToken);
	}

	public async Task RevertSelectedAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
	{
		await RevertSelectedAsync(callbackQuery, player, false, cancellationToken);
	}

	public async Task RevertAllAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
	{
		await RevertSelectedAsync(callbackQuery, player, true, cancellationToken);
	}

	private async Task RevertSelectedAsync(CallbackQuery callbackQuery, PlayerModel player, bool revertAll, CancellationToken cancellationToken)
	{
		var fromId = callbackQuery.From.Id;
		var message = callbackQuery.Message!;
		TelegramIds ids = message.GetTelegramIds();
		var chatLanguage = await chatService.GetChatLanguage(ids.ChatId);
		var translation = Translation(CultureInfoHelper.GetCultureInfo(player, chatLanguage));
		var commandModel = await aldenoDialog.LoadCommandAsync(ids, player.Id);
		var discardingDialog = (DiscardCommandData)commandModel;
		// A missing dialog, or a press by anyone other than the user who started it, gets an alert
		// and leaves the dialog untouched.
		if (discardingDialog == null || fromId != discardingDialog.InitiatorId)
		{
			logger.LogWarning("Unexpected user for reverting dialog {telegramIds}: {userId}.", ids, fromId);
			AddDeferred(botClient.AnswerCallbackQuery(callbackQuery.Id,
				translation.Dialog_wrong_user,
				true,
				cancellationToken: cancellationToken));
			return;
		}
		// Revert-all reloads the games of the original message and takes every game not yet
		// discarded, ignoring any selection. Otherwise the keys of the selected dialog entries are
		// used. The query is deferred, so Any, Count and foreach each evaluate it again.
		var selectedGames =
			revertAll
			? (await gameRepository.GetAllGamesAsync(discardingDialog.OriginalIds))
				.Where(g => !g.IsDiscarded())
				.Select(g => g.Id)
			: discardingDialog.Games
				.Where(g => g.Value.IsSelected)
				.Select(g => g.Key);
		// With an empty selection no callback answer is sent; the dialog is still closed and the
		// prompt removed.
		if (selectedGames.Any())
		{
			AddDeferred(botClient.AnswerCallbackQuery(callbackQuery.Id,
				translation.Discard_accepted,
				true,
				cancellationToken: cancellationToken));
		}
		// The dialog is completed and the prompt removed before any revert runs, so a second press
		// cannot start the same reverts again.
		await aldenoDialog.CompleteAsync(ids, ids.MessageId!.Value, discardingDialog, player.Id);
		AddDeferred(botClient.TryRemoveMessage(logger, message, cancellationToken));
		if (!selectedGames.Any())
		{
			return;
		}
		var games = new List<DataProviders.Models.GameModel>(selectedGames.Count());
		foreach (var gameId in selectedGames)
		{
			// A null result means the repository did not revert that game. Such games are left out
			// of the summary and the message refresh count.
			var gameModel = await RevertGameAsync(gameId, player.Id, cancellationToken);
			if (gameModel != null)
			{
				games.Add(gameModel);
			}
		}
		// The original games message is re-rendered so that reverted games show as discarded.
		AddDeferred(discarder.UpdateGamesMessageAsync(botClient, discardingDialog.OriginalIds, chatLanguage, cancellationToken));
		await SendRevertResultsMessageAsync(translation, message, discardingDialog, games, cancellationToken);
	}

	private async Task SendRevertResultsMessageAsync(Translations.Translation translation, Message message, DiscardCommandData discardingDialog, List<DataProviders.Models.GameModel> games, CancellationToken cancellationToken)
	{
		var results = translation.Revert_OK_Header;
		// Hands from both sides are merged and deduplicated with PlayerHandComparer, so a player
		// who was in several reverted games gets one line.
		foreach (var player in games.Select(g => g.PlayerCard1).Union(games.Select(g => g.PlayerCard2)).Distinct(new PlayerHandComparer()))
		{
			// A player's total is the sum of their deltas from every reverted game, whichever side
			// they were on, and it is shown negated because reverting removes it. Example: +12 as
			// player 1 and -5 as player 2 gives 7, which is displayed as -7. The rating is the hand's
			// as it stands after all the reverts.
			var delta = games.Where(g => g.PlayerHand1Id == player.HandId).Sum(g => g.RatingDelta1)
				+ games.Where(g => g.PlayerHand2Id == player.HandId).Sum(g => g.RatingDelta2);
			// The hand is read fresh from the database so the rating shown is the one left after
			// all reverts.
			results += string.Format(translation.Revert_OK_Template, player.ToHistoryLink(BotName), Helper.FormatPlayerRating(await _database.GetHandAsync(player.HandId), -delta));
			AddDeferred(customTitle.UpdateCustomTitleAsync(message.Chat.Id, player.PlayerId, cancellationToken));
		}
		await botClient.RespondInChat(discardingDialog.OriginalIds, results, cancellationToken: cancellationToken);
	}

	/// <summary>
	/// Reverts one game through the repository and returns null, with no notices, when nothing was
	/// reverted. Otherwise each side, in its own language, gets a private message (only when it has
	/// a Telegram user id) and a push notification (always). Both show the score and the rating
	/// change negated; for example, a +8 delta is shown as -8.
	/// </summary>
	public async Task<DataProviders.Models.GameModel?> RevertGameAsync(int gameId, int playerId, CancellationToken cancellationToken)
	{
		var gameModel = await gameRepository.RevertGameAsync(gameId, playerId);
		if (gameModel == null)
		{
			return null;
		}

		// The culture comes from the hand alone, with no chat language, because these notices are
		// personal.
		var translation = Translation(CultureInfoHelper.GetCultureInfo(gameModel.PlayerHand1, null));
		var messageText = string.Format(translation.Revert_PM_results_discarded,
			gameModel.PlayerHand1.ToHistoryLink(BotName), gameModel.PlayerHand2.ToHistoryLink(BotName),
			gameModel.Score1, gameModel.Score2, Helper.FormatPlayerRating(gameModel.PlayerHand1,
			-gameModel.RatingDelta1));
		if (gameModel.PlayerHand1.TelegramUserId != null)
		{
			AddDeferred(SafeRespondPersonalMessage(botClient, gameModel.PlayerHand1, messageText, cancellationToken));
		}
		messageText = string.Format(translation.Push_GameReverted_Text,
			gameModel.PlayerHand1.GetDisplayNameRTL(), gameModel.PlayerHand2.GetDisplayNameRTL(),
			gameModel.Score1, gameModel.Score2, Helper.FormatPlayerRating(gameModel.PlayerHand1,
			-gameModel.RatingDelta1, true));
		// The push is sent whether or not the player has a Telegram account.
		AddDeferred(fcmNotificationService.SendRevertGameNotificationAsync(gameModel.PlayerHand1.Player, gameModel, translation.Push_GameReverted_Title, messageText, cancellationToken));

		translation = Translation(CultureInfoHelper.GetCultureInfo(gameModel.PlayerHand2, null));
		messageText = string.Format(translation.Revert_PM_results_discarded,
			gameModel.PlayerHand1.ToHistoryLink(BotName), gameModel.PlayerHand2.ToHistoryLink(BotName),
			gameModel.Score1, gameModel.Score2, Helper.FormatPlayerRating(gameModel.PlayerHand2,
			-gameModel.RatingDelta2));
		if (gameModel.PlayerHand2.TelegramUserId != null)
		{
			AddDeferred(SafeRespondPersonalMessage(botClient, gameModel.PlayerHand2, messageText, cancellationToken));
		}
		messageText = string.Format(translation.Push_GameReverted_Text,
			gameModel.PlayerHand1.GetDisplayNameRTL(), gameModel.PlayerHand2.GetDisplayNameRTL(),
			gameModel.Score1, gameModel.Score2, Helper.FormatPlayerRating(gameModel.PlayerHand2,
			-gameModel.RatingDelta2, true));
		AddDeferred(fcmNotificationService.SendRevertGameNotificationAsync(gameModel.PlayerHand2.Player, gameModel, translation.Push_GameReverted_Title, messageText, cancellationToken));

		return gameModel;
	}

	/// <summary>
	/// Returns the first reason to refuse, or null when the revert may proceed. The checks run in
	/// order: group chat only, then admin or super admin, then a reply to a bot message, then the
	/// age of that message.
	/// </summary>
	private async Task<string?> ParamValidationFailedAsync(PlayerModel from, Message message, long? botId, Translations.Translation translation)
	{
		if (message.Chat.Type == ChatType.Private)
		{
			return translation.Not_PM_command;
		}
		if (!await chatService.IsChatAdminAsync(from.Id, message.Chat.Id) && !IsSuperAdmin(from))
		{
			return translation.Not_allowed_user;
		}
		var source = message.GetReplyToMessage();
		if (source == null || source.From.Id != botId)
		{
			return translation.Revert_unable_to_recognize_game;
		}
		// Example: with RevertTimeoutDays at 7, a games message 8 days old is refused unless the
		// caller is a super admin.
		if (DateTime.UtcNow - source.Date > TimeSpan.FromDays(_botSettings.Configuration.RevertTimeoutDays)
			&& !IsSuperAdmin(from))
		{
			// The timeout text uses the caller's translation, like the other refusals.
			return string.Format(translation.Revert_timeout, _botSettings.Configuration.RevertTimeoutDays);
		}

		return null;
	}
}
