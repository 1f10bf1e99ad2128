/*
 * Builds the localized Telegram texts and inline keyboards for reported games: single confirmed
 * games, short lines inside batches, confirmation prompts, expired notices and qualification
 * congratulations. Each public method picks a Translation from a CultureInfo and fills its format
 * templates with player history links, scores and formatted ratings. It then appends notes such as
 * the weak-hand note. The single-game confirmation overloads for commands and games all pass into
 * one internal Confirmation, and a flag chooses between a confirm-and-discard keyboard and a
 * discard-only one. Batch methods pass one shared player set into GenerateAdditionalUsername, so
 * name clashes are found across the whole batch rather than within one game.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using ALDENO.Actions;
using ALDENO.Commands.Models;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.DataProviders.Models.Comparers;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.Translations;
using ALDENO.Types;
using static System.Net.Mime.MediaTypeNames;
using Telegram.Bot.Types.ReplyMarkups;

namespace ALDENO.Services;

public class GameMessageGenerator : ActionsBase
{
	public GameMessageGenerator(ILogger<GameMessageGenerator> logger, IDbService database, BotSettings botSettings) : base(logger, database, botSettings)
	{
			
	}

	public string NewConfirmedGame(GameModel game, CultureInfo cultureInfo)
	{
		Translation translation = Translation(cultureInfo);

		// Only the two hands of this game are compared, so the username suffix appears only when
		// these two players share a transliterated name.
		HandModel[] players = [game.PlayerHand1, game.PlayerHand2];

		//Header
		string message = translation.New_confirmed_game_Header;

		//Template
		message += string.Format(translation.New_confirmed_game_Template
			, game.PlayerHand1.ToHistoryLink(BotName) + GenerateAdditionalUsername(game.PlayerHand1, players)
			, game.PlayerHand2.ToHistoryLink(BotName) + GenerateAdditionalUsername(game.PlayerHand2, players)
			, game.Score1
			, game.Score2
			, Helper.FormatPlayerRating(game.PlayerHand1, game.RatingDelta1)
			, Helper.FormatPlayerRating(game.PlayerHand2, game.RatingDelta2));
		// Separates the template from the optional notes that follow.
		message += translation.NewLine;

		if (game.ContainsWeakHand())
		{
			message += WeakHandNote(cultureInfo);
		}

		if (game.IsQualifying)
		{
			message += string.Format(translation.New_qualification_note, BotName);
		}

		// Zero deltas on both sides get the ideal-game note. The extra NewLine is added only when
		// no qualification note was just appended.
		if (game.RatingDelta1 == 0 && game.RatingDelta2 == 0)
		{
			if (!game.IsQualifying)
			{
				message += translation.NewLine;
			}

			message += string.Format(translation.New_ideal_game_note, BotName);
		}

		return message;
	}

	private string WeakHandNote(CultureInfo cultureInfo)
	{
		Translation t = Translation(cultureInfo);
		// The note carries its own leading NewLine, so callers append it directly after their last
		// line.
		return $"{t.NewLine}{t.Weak_hand_Note}";
	}

	public string NewConfirmedGameShort(GameModel game, CultureInfo cultureInfo, IEnumerable<HandModel>? allUsers = null)
	{
		Translation translation = Translation(cultureInfo);

		// Batch callers pass every player of the batch here, so a clash with a player from another
		// game still adds the suffix.
		IEnumerable<HandModel> players = allUsers ?? [game.PlayerHand1, game.PlayerHand2];

		// For an external hand, the hand's Rating is overwritten with the start rating before
		// formatting. This changes the passed game object itself, so the caller sees the new value
		// after return.
		if (game.PlayerHand1.IsExternal)
		{
			game.PlayerHand1.Rating = game.StartRatingPlayer1;
		}

		if (game.PlayerHand2.IsExternal)
		{
			game.PlayerHand2.Rating = game.StartRatingPlayer2;
		}

		//Template
		string message;

		message = string.Format(translation.New_confirmed_games_Template
			, game.PlayerHand1.ToHistoryLink(BotName) + GenerateAdditionalUsername(game.PlayerHand1, players)
			, game.PlayerHand2.ToHistoryLink(BotName) + GenerateAdditionalUsername(game.PlayerHand2, players)
			, game.Score1
			, game.Score2
			, Helper.FormatPlayerRating(game.PlayerHand1, game.RatingDelta1, true)
			, Helper.FormatPlayerRating(game.PlayerHand2, game.RatingDelta2, true));

		if (game.IsQualifying)
		{
			message += string.Format(translation.New_short_qualification_note, BotName);
		}

		// The qualification note sits before the period, and each short line ends in ".\n", so
		// lines from several games stack one per line.
		message += ".\n";

		return message;
	}

	/// <summary>
	/// Adapts PlayerHand values to HandModel so both kinds share one comparison routine.
	/// </summary>
	private string GenerateAdditionalUsername(PlayerHand player, IEnumerable<PlayerHand> players) =>
		GenerateAdditionalUsername(player.ToHandModel(), players.Select(p => p.ToHandModel()));

	public string GenerateAdditionalUsername(HandModel player, IEnumerable<HandModel> players)
	{
		// The alternative username is added only when another player with a different id has the
		// same transliterated name. A player with no Telegram username or no name (shown by the
		// username already) never gets the suffix.
		if (player.TelegramUsername != null && player.Name != null && players.Any(p => p.Name?.Transliterate() == player.Name.Transliterate() && p.PlayerId != player.PlayerId))
		{
			// The suffix is formatted in that player's own culture, which may differ from the
			// culture of the surrounding message.
			return string.Format(Translation(player.GetCultureInfo()).Top_alternative_username, player.TelegramUsername);
		}
		return string.Empty;
	}

	public string Confirmation(NewCommandData command, CultureInfo cultureInfo, string? chatLanguage, out InlineKeyboardMarkup keyboard)
	{
		// IsFull guards the Score1!.Value and Score2!.Value reads below. The exception names the
		// command even though the command itself is not null.
		if (!command.IsFull())
		{
			throw new ArgumentNullException(nameof(command));
		}

		return Confirmation(command.Hand1, command.Hand2, command.Score1!.Value, command.Score2!.Value, command.IsConfirmed1, command.IsConfirmed2, false, cultureInfo, chatLanguage, out keyboard);
	}

	public string Confirmation(GameModel game, CultureInfo cultureInfo, string? chatLanguage, out InlineKeyboardMarkup keyboard)
	{
		// Game overloads pass PlayerCard1 and PlayerCard2 as the hands, not PlayerHand1 and
		// PlayerHand2.
		return Confirmation(game.PlayerCard1, game.PlayerCard2, game.Score1, game.Score2, game.IsConfirmed1, game.IsConfirmed2, false, cultureInfo, chatLanguage, out keyboard);
	}

	/// <summary>
	/// Same as Confirmation except that isDiscardOnly is true, so only the discard button is
	/// offered.
	/// </summary>
	public string ConfirmationDiscard(NewCommandData command, CultureInfo cultureInfo, string? chatLanguage, out InlineKeyboardMarkup keyboard)
	{
		if (!command.IsFull())
		{
			throw new ArgumentNullException(nameof(command));
		}

		return Confirmation(command.Hand1, command.Hand2, command.Score1!.Value, command.Score2!.Value, command.IsConfirmed1, command.IsConfirmed2, true, cultureInfo, chatLanguage, out keyboard);
	}

	public string ConfirmationDiscard(GameModel game, CultureInfo cultureInfo, string? chatLanguage, out InlineKeyboardMarkup keyboard)
	{
		return Confirmation(game.PlayerCard1, game.PlayerCard2, game.Score1, game.Score2, game.IsConfirmed1, game.IsConfirmed2, true, cultureInfo, chatLanguage, out keyboard);
	}

	public string ConfirmationExpired(GameModel game, CultureInfo cultureInfo)
	{
		Translation t = Translation(cultureInfo);
		string s = t.New_discarded_match;

		// Expired games show bare history links without the alternative-username suffix, followed
		// by a blank line and the expiry text.
		s += string.Format(t.New_expired_game_Template, game.PlayerHand1.ToHistoryLink(BotName), game.PlayerHand2.ToHistoryLink(BotName), game.Score1, game.Score2);

		s += $"\n\n{t.Confirmation_expired}";

		return s;
	}

	internal string Confirmation(PlayerHand player1, PlayerHand player2, decimal score1, decimal score2, bool isConfirmed1, bool isConfirmed2, bool isDiscardOnly, CultureInfo? cultureInfo, string? chatLanguage, out InlineKeyboardMarkup keyboard)
	{
		// users holds only the sides that have not confirmed yet. For example, if player1
		// confirmed and player2 did not, users is [player2], so the culture fallback and the
		// confirm request refer only to player2.
		List<PlayerHand> users = [];
		if (!isConfirmed1)
		{
			users.Add(player1);
		}

		if (!isConfirmed2)
		{
			users.Add(player2);
		}

		// A culture passed by the caller always wins; the user-based lookup runs only when it is
		// null.
		cultureInfo ??= CultureInfoHelper.GetCultureInfo(users, chatLanguage);
		Translation t = Translation(cultureInfo);

		PlayerHand[] players = [player1, player2];

		string s = t.New_unconfirmed_game_Header;

		// RatingName is passed as a fifth argument to the unconfirmed-game template.
		s += string.Format($"{t.New_unconfirmed_game_Template}.\n"
			, player1.ToHistoryLink(BotName) + GenerateAdditionalUsername(player1, players), player2.ToHistoryLink(BotName) + GenerateAdditionalUsername(player2, players), score1, score2, RatingName);

		if (players.ContainsWeakHand())
		{
			s += WeakHandNote(cultureInfo);
		}

		// The discard-only prompt names no users and has a single button.
		if (isDiscardOnly)
		{
			s += t.New_game_Discard_request;

			keyboard = new((InlineKeyboardButton[])[
					new(t.ButtonDiscard){CallbackData = "MatchDiscarded"}
				]);
		}
		else
		{
			s += string.Format(t.New_game_Confirm_request, string.Join(", ", users.Select(user => user.ToUserLink())));

			keyboard = new((InlineKeyboardButton[])[
					new(t.ButtonConfirm){CallbackData = "MatchConfirmed"},
					new(t.ButtonDiscard){CallbackData = "MatchDiscarded"}
				]);
		}

		return s;
	}

	public string Confirmation(IEnumerable<GameModel> games, string? chatLanguage, out InlineKeyboardMarkup? keyboard, bool noHeader = false)
	{
		// Both sides of every game are merged and made distinct by id. This set feeds the
		// username-clash checks and the culture choice once all games are finished.
		var players = games.Select(g => g.PlayerHand1).Union(games.Select(g => g.PlayerHand2)).Distinct(new HandModelIdComparer());
		// Pending users are the unconfirmed sides of games that are not discarded, made distinct
		// by player.
		var users = games.Where(g => !g.IsDiscarded() && !g.IsConfirmed1).Select(g => g.PlayerHand1.Player).Union(
				games.Where(g => !g.IsDiscarded() && !g.IsConfirmed2).Select(g => g.PlayerHand2.Player)
				).Distinct(new PlayerModelComparer());

		// All returns true for an empty sequence, so an empty batch counts as finished.
		var allAreFinished = games.All(g => g.IsConfirmed() || g.IsDiscarded());

		// While anything is pending, the language follows the users who still must act; otherwise
		// it follows all players.
		CultureInfo cultureInfo = allAreFinished is false ? CultureInfoHelper.GetCultureInfo(users, chatLanguage) : CultureInfoHelper.GetCultureInfo(players, chatLanguage);

		Translation t = Translation(cultureInfo);

		string message = "";

		if (noHeader is false)
		{
			//Headers
			if (allAreFinished || games.Any(g => g.IsExpired(_botSettings.Configuration)))
			{
				message = t.New_confirmed_games_Header;
			}
			else
			{
				message = t.New_unconfirmed_games_Header;
			}
		}

		//Templates
		foreach (var game in games)
		{
			// Checks run in order: confirmed, then discarded, then expired. A game that is
			// unconfirmed and expired is shown as expired.
			if (game.IsConfirmed())
			{
				message += NewConfirmedGameShort(game, cultureInfo, players);
			}
			else if (game.IsDiscarded())
			{
				message += string.Format($"{t.New_discarded_game_Template}.\n", game.PlayerHand1.ToHistoryLink(BotName) + GenerateAdditionalUsername(game.PlayerHand1, players), game.PlayerHand2.ToHistoryLink(BotName) + GenerateAdditionalUsername(game.PlayerHand2, players), game.Score1, game.Score2);
			}
			else if (game.IsExpired(_botSettings.Configuration))
			{
				message += string.Format($"{t.New_expired_game_Template}.\n", game.PlayerHand1.ToHistoryLink(BotName) + GenerateAdditionalUsername(game.PlayerHand1, players), game.PlayerHand2.ToHistoryLink(BotName) + GenerateAdditionalUsername(game.PlayerHand2, players), game.Score1, game.Score2);
			}
			else
			{
				message += string.Format($"{t.New_unconfirmed_games_Template}.\n", game.PlayerHand1.ToHistoryLink(BotName) + GenerateAdditionalUsername(game.PlayerHand1, players), game.PlayerHand2.ToHistoryLink(BotName) + GenerateAdditionalUsername(game.PlayerHand2, players), game.Score1, game.Score2);
			}
		}

		if (games.ContainsWeakHand())
		{
			message += WeakHandNote(cultureInfo);
		}

		// Buttons appear only while some game is pending and none has expired. Otherwise keyboard
		// is null, so callers must handle a message without buttons.
		if (allAreFinished is false && games.Any(g => g.IsExpired(_botSettings.Configuration)) is false)
		{
			message += string.Format(t.New_game_Confirm_request, string.Join(", ", users.Select(user => user.ToUserLink())));

			// Two rows with one button each, stacked vertically.
			keyboard = new InlineKeyboardMarkup([
				[new(t.ButtonConfirmAll){CallbackData = "MatchConfirmedAll"}],
				[new(t.ButtonDiscardAll){CallbackData = "MatchDiscardedAll"}]
				]);
		}
		else
		{
			keyboard = null;
		}

		return message;
	}

	public string Confirmation(IEnumerable<NewCommandData> commands, string? chatLanguage, out InlineKeyboardMarkup keyboard)
	{
		if (commands.Any(c => !c.IsFull()))
		{
			throw new ArgumentNullException(nameof(commands));
		}

		// Unlike the game overload, Distinct here uses default equality rather than an id
		// comparer.
		var players = commands.Select(cmd => cmd.Hand1).Union(commands.Select(cmd => cmd.Hand2)).Distinct();
		var languages = commands.Select(cmd => cmd.Hand1.LanguageCode).Union(commands.Select(cmd => cmd.Hand2.LanguageCode)).Distinct(StringComparer.Ordinal);

		// The chat language is the default. When every hand has the same language code, that code
		// is used instead; a null code counts as one distinct value. For example, codes "en" and
		// "en" give English, while "en" and "de" fall back to the chat language.
		CultureInfo cultureInfo = CultureInfoHelper.GetCultureInfo(chatLanguage);
		if (languages.Count() <= 1)
		{
			cultureInfo = CultureInfoHelper.GetCultureInfo(languages.FirstOrDefault());
		}


		string message = Translation(cultureInfo).New_unconfirmed_games_Header;

		//Templates
		foreach (var command in commands)
		{
			message += string.Format($"{Translation(cultureInfo).New_unconfirmed_games_Template}.\n"
				, command.Hand1.ToHistoryLink(BotName) + GenerateAdditionalUsername(command.Hand1, players), command.Hand2.ToHistoryLink(BotName) + GenerateAdditionalUsername(command.Hand2, players), command.Score1, command.Score2);
		}

		if (commands.ContainsWeakHand())
		{
			message += WeakHandNote(cultureInfo);
		}

		// Users are collected as link strings, so duplicates are removed by text equality.
		var users = commands.Where(cmd => cmd.IsConfirmed1 is false).Select(cmd => cmd.Hand1.ToUserLink()).Union(commands.Where(cmd => cmd.IsConfirmed2 is false).Select(cmd => cmd.Hand2.ToUserLink())).Distinct();
		message += string.Format(Translation(cultureInfo).New_game_Confirm_request, string.Join(", ", users));


		// Unlike the game batch, this keyboard is always built, because every command is still
		// unconfirmed at this point.
		keyboard = new([
				[new(Translation(cultureInfo).ButtonConfirmAll){CallbackData = "MatchConfirmedAll"}],
				[new(Translation(cultureInfo).ButtonDiscardAll){CallbackData = "MatchDiscardedAll"}]
				]);
		return message;
	}

	public string QualificationCongrats(HandModel player, string? chatLanguage)
	{
		// The culture comes from the player, with the chat language passed to GetCultureInfo. The
		// congratulation shows the player's current Rating.
		return string.Format(Translation(player.GetCultureInfo(chatLanguage)).Qualification_congrats, player.ToHistoryLink(BotName), player.Rating);
	}
}
