/*
 * Answers inline queries with one page of player search results, 20 per page. The inline offset is
 * used as a page number starting at 1. Each result is an article that, when chosen, posts a /whois
 * command naming the player along with a marker holding the player id. Outside the private chat
 * with the bot, the answer also carries a button that opens that chat with the query encoded as
 * the start parameter.
 */
using System.Web;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.InlineQueryResults;
using ALDENO.Actions;
using ALDENO.Commands.Models;
using ALDENO.Configuration;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.Pagination;
using ALDENO.Translations;
using ALDENO.Types;

namespace ALDENO.Actions;

public class SearchAction(
	ILogger<SearchAction> logger,
	ALDENO.Actions.RouterParameters routerParameters,
	ITelegramBotClient botClient) : ActionsBase(routerParameters.Logger, routerParameters.Database, routerParameters.BotSettings)
{
	public async Task ShowInlineSearchResultsAsync(InlineQuery inlineQuery, CancellationToken cancellationToken)
	{
		logger.LogDebug("Obtaining search data for \"{query}\" with offset {offset}...", inlineQuery.Query, inlineQuery.Offset);
		var player = await inlineQuery.From.GetOrCreatePlayerAsync(_database, chatId: null, cancellationToken: cancellationToken);

		var translation = Translation(CultureInfoHelper.GetCultureInfo(player, null));
		// An empty offset means the first page. Any later offset is the page number this method
		// itself returned last time.
		var offset = string.IsNullOrEmpty(inlineQuery.Offset) ? 1 : int.Parse(inlineQuery.Offset);
		var pageInfo = new PageInfo(){
			PageSize = 20,
			CurrentPage = offset
		};
		List<InlineQueryResult> results = [];
		if (!string.IsNullOrEmpty(inlineQuery.Query))
		{
			// An empty query is still answered, with no results. The player's own location, or
			// otherwise the location of their last game, is passed to the name search.
			results = await CreateSearchResults(inlineQuery.Query, translation, pageInfo, player.Location ?? player.LastGameLocation, cancellationToken);
		}
		// пользователь в ПМ боту инлайн-поиск не делает
		InlineQueryResultsButton? button = null;
		if (inlineQuery.ChatType != ChatType.Sender)
		{
			var startParameter = EncodeStartParameter(inlineQuery);
			button = new InlineQueryResultsButton(translation.Search_Switch_to_PM){
				StartParameter = startParameter
			};
		}
		// The next offset is always the following page, even when this page came back short or
		// empty.
		await botClient.AnswerInlineQuery(inlineQuery.Id, results, nextOffset: (pageInfo.CurrentPage + 1).ToString(), button: button, cancellationToken: cancellationToken);
	}

	private static string EncodeStartParameter(InlineQuery inlineQuery)
	{
		// Only the first 30 characters of the query are kept; a blank query becomes an empty
		// value.
		var queryParam = string.IsNullOrWhiteSpace(inlineQuery.Query)
			? string.Empty
			: inlineQuery.Query[..(inlineQuery.Query.Length >= 30 ? 30 : inlineQuery.Query.Length)];
		// The result has the form "SearchSwitch=<query>", encoded as base64url.
		return Helper.ToBase64Url($"{StartCommandData.StartType.SearchSwitch}={queryParam}");
	}

	private async Task<List<InlineQueryResult>> CreateSearchResults(string query, Translation translation, PageInfo pageInfo, NetTopologySuite.Geometries.Point? location, CancellationToken cancellationToken = default)
	{
		var search = Helper.CreateMultilanguageSearchPattern(query);
		var players = (await _database.SearchByName(search, pageInfo, false, false, false, location,
				cancellationToken: cancellationToken)).Item1
			.Select(s => s.Player);

		var results = new List<InlineQueryResult>();
#pragma warning disable CS0618 // Type or member is obsolete
		foreach (var player in players)
		{
			var username = !string.IsNullOrEmpty(player.TelegramUsername)
				? "@" + player.TelegramUsername
				: player.GetDisplayName() ?? "";
			var commandText = "/whois";
			var commandEntity = CreateCommandEntity(commandText);
			var userEntity = CreateUserEntity(player, username, commandText);
			// The marker carries the exact player id in the posted text. For example, player 42
			// gives "~42~".
			var playerIdMarker = $"~{player.Id}~";
			var title = GeneratePlayerTitle(player, username);
			var description = GeneratePlayerDescription(player, translation);
			// The username is HTML-encoded because the content is parsed as HTML.
			var replyMessage = new InputTextMessageContent($"{commandText} {HttpUtility.HtmlEncode(username)} {playerIdMarker}"){
				LinkPreviewOptions = true,
				ParseMode = ParseMode.Html,
#pragma warning restore CS0618 // Type or member is obsolete
				// A player with a public username gets no text mention, so only the command entity is sent.
				Entities = userEntity == null ? [commandEntity] : [commandEntity, userEntity]
			};
			results.Add(new InlineQueryResultArticle(
				id: player.Id.ToString(),
				title: title,
				inputMessageContent: replyMessage)
			{
				Description = description,
			});
		}
		return results;
	}

	private string GeneratePlayerDescription(PlayerModel player, Translation translation)
	{
		var hand = player.Hand(DefaultRatingType);
		var qualificationNote = hand.IsNotQualified()
			? string.Format(translation.Search_qualification_note, hand.QualificationPoints, AldenoConfiguration.EloQualificationPoints)
			: string.Empty;
		// Example: a rating of 1500 with 12 games gives "1500 <rating name>, <games label>: 12".
		// For an unqualified hand, the qualification note comes right after the rating name.
		var description = $"{hand.Rating} {RatingName}{qualificationNote}, {translation.Top_games}: {hand.Games}";
		// Only a weak hand that has played at least one game adds its rating in brackets.
		var topWeak = player.Hands.FirstOrDefault(h => h.HandType == HandType.Weak && h.Games > 0);
		if (topWeak != null)
		{
			description += $" ({Translation().Label_weak_hand}*: {topWeak.Rating} {RatingName})";
		}
		return description;
	}

	private string GeneratePlayerTitle(PlayerModel player, string username)
	{
		var hand = player.Hand(DefaultRatingType);
		var display = player.GetDisplayName() ?? username;
		// The username is added in brackets only when the default hand has a Telegram username.
		if (!string.IsNullOrEmpty(hand.TelegramUsername))
		{
			display += " (" + username + ")";
		}
		return display;
	}

	private static MessageEntity CreateCommandEntity(string commandText)
	{
		return new MessageEntity(){
			Type = MessageEntityType.BotCommand,
			Offset = 0,
			Length = commandText.Length
		};
	}
	private static MessageEntity? CreateUserEntity(PlayerModel player, string username, string commandText)
	{
		if (string.IsNullOrEmpty(player.TelegramUsername) && player.TelegramUserId != null)
		{
			// The mention starts just after the command and its space. With "/whois" (6
			// characters), that gives offset 7, and it covers the display name that stands in for
			// the username.
			return new MessageEntity(){
				Type = MessageEntityType.TextMention,
				Offset = commandText.Length + 1,
				Length = username.Length,
				User = new User(){
					Id = player.TelegramUserId!.Value,
					IsBot = false,
					FirstName = username
				}
			};
		}
		return null;
	}
}
