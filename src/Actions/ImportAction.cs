/*
 * Imports an externally hosted tournament into a group chat, and walks the user through a reply
 * dialog until a valid tournament link is given. The import registers each scored game with at
 * least one local player as an unconfirmed game, then posts a header with the import counts and
 * records that post on the tournament. It then sets ratings for every game and rereads the games
 * from the database. The games are published in size-limited confirmation messages, after which it
 * refreshes chat titles, sends deferred private summaries and congratulates newly qualified
 * players.
 */
#nullable enable
using System.Net;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Commands.Models;
using ALDENO.Configuration;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.DataProviders.Models.Comparers;
using ALDENO.Dialogs;
using ALDENO.Extensions;
using ALDENO.ExternalRatings.Abstractions;
using ALDENO.ExternalRatings.Models;
using ALDENO.Helpers;
using ALDENO.RatingSystems;
using ALDENO.Services;
using ALDENO.Translations;
using ALDENO.Types;

namespace ALDENO.Actions;

public partial class ImportAction (
  ILogger<ImportAction> logger, IRttfRepository rttfRepository, ITelegramBotClient client,
  IGameRepository gameRepository, IChatService chatService, Dialog dialog, CustomTitle customTitle, GameMessageGenerator gameMessageGenerator,
  IExternalTournamentProvider tournamentProvider, IExternalProfileProvider profileProvider, IRatingCalculator ratingCalculator,
  IDbService database, BotSettings botSettings) : ActionsBase(logger, database, botSettings), Abstractions.IImportAction
{
  /// <summary>
  /// Fields hold the primary constructor's dependencies; database access and bot settings come from
  /// ActionsBase.
  /// </summary>
  private ILogger<ImportAction> _logger = logger;
  private IRttfRepository _rttfRepository = rttfRepository;
  private ITelegramBotClient _client = client;
  private IGameRepository _gameRepository = gameRepository;
  private IChatService _chatService = chatService;
  private Dialog _dialog = dialog;
  private CustomTitle _customTitle = customTitle;
  private GameMessageGenerator _gameMessageGenerator = gameMessageGenerator;
  private IExternalTournamentProvider _tournamentProvider = tournamentProvider;
  private IExternalProfileProvider _profileProvider = profileProvider;
  private IRatingCalculator _ratingCalculator = ratingCalculator;
  /// <summary>
  /// Placeholder shown in the reply input field whenever the bot asks for a tournament link.
  /// </summary>
  private const string TOURNAMENT_LINK_SAMPLE = "https://rttf.ru/tournaments/98275";

  /// <summary>
  /// The order matters: games are registered before the header because the header shows the import
  /// counts. The header must exist before the private notifications, which link to it.
  /// </summary>
  public async Task RegisterTournamentGamesAsync (ExternalTournament tournament, TelegramIds idsWithoutMessageId, PlayerModel owner, CancellationToken cancellationToken)
  {
    // Games are registered under this id and reloaded by it later, so it must already point to a
    // stored tournament.
    if (tournament.DbId <= 0)
    {
      throw new ArgumentException("DbId should be specified", nameof(tournament));
    }

    string chatLanguage = await _chatService.GetChatLanguage(idsWithoutMessageId.ChatId);

    var translation = Translation(CultureInfoHelper.GetCultureInfo(chatLanguage));

    (tournament, List<GameModel> games) = await RegisterUnratedGamesAsync(tournament,
      new TelegramIds(idsWithoutMessageId.ChatId, null, idsWithoutMessageId.TopicId), cancellationToken);

    // Games were registered with the chat and topic but no message id; the header message id
    // becomes the tournament's reference post.
    Message msg = await SendTournamentHeaderAsync(owner, idsWithoutMessageId, tournament, translation, cancellationToken);

    await _client.SendChatAction(msg.Chat.Id, ChatAction.Typing, msg.GetTopicId(), cancellationToken: cancellationToken);

    tournament.TelegramIds = msg.GetTelegramIds();

    // Saves the header's Telegram ids so links to the tournament post resolve to that header.
    await _database.UpdateTournamentDataAsync(tournament.DbId, tournament.TelegramIds, true, cancellationToken);

    // Snapshot taken before ratings are recalculated, so qualification can be compared afterwards.
    // It excludes only hands that are both rated and external, and keeps one entry per hand id.
    List<HandModel> unqualified = games.Select(g => g.PlayerHand1).Union(games.Select(g => g.PlayerHand2)).Where(p => (!p.IsRated || !p.IsExternal) && p.QualificationPoints < AldenoConfiguration.EloQualificationPoints).Distinct(new HandModelIdComparer()).ToList();

    foreach (GameModel game in games)
    {
      // Runs one game at a time; the returned game is discarded because the list is reloaded just
      // below.
      await CalculateGameRatingAsync(tournament, game, cancellationToken);
    }

    // Reloads by tournament id, so publishing and the steps after it work from the stored rows.
    games = await _database.GetTournamentGamesAsync(tournament.DbId);

    // Empty when every game was a W/L result or had two external players.
    if (games.Count == 0)
    {
      await _client.SendMessage(idsWithoutMessageId.ChatId,
        translation.Import_Tournament_no_imported_games + translation.Import_External_players_hint,
        ParseMode.Html, messageThreadId: idsWithoutMessageId.TopicId, cancellationToken: cancellationToken);
      return;
    }

    // Zero-based index of the last chunk. With MaxGamesPerMessage 10 and 25 games, (25 - 1) / 10 =
    // 2, so three messages are sent.
    int chunks = (games.Count - 1) / _botSettings.Configuration.MaxGamesPerMessage;

    for (int i = 0; i <= chunks; i++)
    {
      int start = i * _botSettings.Configuration.MaxGamesPerMessage;
      // A full chunk when it fits, otherwise the remainder. For 25 games the third chunk starts at
      // 20; 30 > 25, so it takes 25 % 10 = 5 games. For exactly 20 games, the second chunk has 20
      // <= 20 and takes 10.
      int count = (start + _botSettings.Configuration.MaxGamesPerMessage <= games.Count) ? _botSettings.Configuration.MaxGamesPerMessage : games.Count % _botSettings.Configuration.MaxGamesPerMessage;
      // Only the first chunk gets the message header.
      await PublishGamesAsync(idsWithoutMessageId, games.GetRange(start, count), chatLanguage, i > 0, cancellationToken);
    }

    // A lazy LINQ query, so it is evaluated again on every enumeration, including in each
    // notification and in the qualification lookup below. It holds local hands only, one per hand
    // id.
    IEnumerable<HandModel> hands = games.Select(g => g.PlayerHand1).Union(games.Select(g => g.PlayerHand2)).Where(p => !p.IsExternal).Distinct(new HandModelIdComparer());

    foreach (HandModel hand in hands)
    {
      await _customTitle.UpdateCustomTitleAsync(idsWithoutMessageId.ChatId, hand.PlayerId, cancellationToken: cancellationToken);

      // Queued as deferred work rather than awaited here.
      SendPmNotification(tournament, games, hands, hand, cancellationToken);
    }

    foreach (HandModel hand in unqualified)
    {
      // A hand counts as newly qualified when it was below the threshold in the snapshot and has
      // reached it in the reloaded data. External hands can never match, because hands excludes
      // them.
      if (hands.FirstOrDefault(h => h.Id == hand.Id && h.QualificationPoints >= AldenoConfiguration.EloQualificationPoints) is HandModel rated)
      {
        SendQualificationCongrats(idsWithoutMessageId.ChatId, idsWithoutMessageId.TopicId, rated, chatLanguage, cancellationToken);
      }
    }
  }

  private void SendQualificationCongrats (long chatId, int? topicId, HandModel player, string chatLanguage, CancellationToken cancellationToken)
  {
    string response = _gameMessageGenerator.QualificationCongrats(player, chatLanguage);
    // The chat reply is deferred, not awaited.
    AddDeferred(_client.RespondInChat(chatId, topicId, response, cancellationToken: cancellationToken));
  }

  private void SendPmNotification (
    ExternalTournament tournament, List<GameModel> games,
    IEnumerable<HandModel> hands, HandModel hand, CancellationToken cancellationToken)
  {
    // Users who disallowed private messages or have no linked Telegram id are skipped and only
    // logged.
    if (!hand.IsPMAllowed || !hand.TelegramUserId.HasValue)
    {
      _logger.LogInformation($"Can't send tournament info to user {hand.Player} as PM is not allowed.");
      return;
    }

    // Matches by player id rather than hand id, so games played with any of the player's hands are
    // listed.
    IEnumerable<GameModel> playerGames = games.Where(g => g.PlayerHand1.PlayerId == hand.PlayerId || g.PlayerHand2.PlayerId == hand.PlayerId);

    // The culture comes from the hand, with the configured language code as fallback.
    var culture = CultureInfoHelper.GetCultureInfo(hand, AldenoConfiguration.LanguageCode);
    var translation = Translation(culture);

    string gamesText = "";

    foreach (GameModel g in playerGames)
      gamesText += _gameMessageGenerator.NewConfirmedGameShort(g, culture, hands);


    // Format arguments in order: tournament name, tournament URL, link to the header post, and the
    // concatenated game lines.
    string text = string.Format(translation.Import_new_game_PM_notification,
      tournament.Name,
      tournament.Uri.AbsoluteUri,
      Helper.CreatePostLink(tournament.TelegramIds),
      gamesText);

    AddDeferred(_client.SafeRespondPersonalMessage(_logger, _database, hand.TelegramUserId.Value, text, cancellationToken));
  }

  /// <summary>
  /// External hands take their rating from the tournament data, while local hands are reread from
  /// the database. Both must be set before the calculator recalculates the game.
  /// </summary>
  private async Task<GameModel> CalculateGameRatingAsync (ExternalTournament tournament, GameModel game, CancellationToken cancellationToken)
  {
    if (game.PlayerHand1.Player.IsExternal)
    {
      game.PlayerHand1 = await SetExternalPlayerRatingAsync(tournament, game.PlayerHand1, (int)game.PlayerHand1.Player.RttfUserId!, cancellationToken);
    }
    else
    {
      game.PlayerHand1 = await _database.GetHandAsync(game.PlayerHand1Id, false);
    }

    if (game.PlayerHand2.Player.IsExternal)
    {
      game.PlayerHand2 = await SetExternalPlayerRatingAsync(tournament, game.PlayerHand2, (int)game.PlayerHand2.Player.RttfUserId!, cancellationToken);
    }
    else
    {
      game.PlayerHand2 = await _database.GetHandAsync(game.PlayerHand2Id, false);
    }

    return await _ratingCalculator.RecalculateGameRatingAsync(game);
  }

  /// <summary>
  /// Установит рейтинг внешнего игрока.
  /// </summary>
  internal async Task<HandModel> SetExternalPlayerRatingAsync (ExternalTournament tournament, HandModel hand, int rttfId, CancellationToken cancellationToken)
  {
    // The rating comes from the tournament's own rating table, keyed by the external player id.
    hand.Rating = tournament.PlayerRatings[rttfId];

    // A known count above 5 is stored in the tournament map, so the profile lookup below is
    // skipped for this player.
    if (hand.ExternalTournamentsCount > 5)
    {
      tournament.PlayerTournamentsCount[rttfId] = hand.ExternalTournamentsCount.Value;
    }

    // The map works as a per-tournament cache shared by all games, so a player who appears in
    // several games is looked up once. Qualification is all or nothing: 6 tournaments give the
    // full points, 5 give 0.
    if (tournament.PlayerTournamentsCount.TryGetValue(rttfId, out int value))
    {
      hand.QualificationPoints = value <= 5 ? 0 : AldenoConfiguration.EloQualificationPoints;
    }
    else
    {
      _logger.LogDebug("Loading profile for RTTF player {rttfId}.", rttfId);
      (ExternalProfile? profile, LoadProfileError error) = await _profileProvider.TryLoadProfileAsync(rttfId, cancellationToken);
      if (profile != null)
      {
        // Uses the tournament count for this hand's type only, or 0 when the profile has no entry
        // for it.
        int tours = profile.RatingInfo.TryGetValue(hand.HandType, out var info) ? info.Tournaments : 0;
        hand.QualificationPoints = tours <= 5 ? 0 : AldenoConfiguration.EloQualificationPoints;
        tournament.PlayerTournamentsCount[rttfId] = tours;
        // Stores the count on the hand so later imports can use it without loading the profile.
        await _rttfRepository.UpdateHandAsync(hand, tours);
      }
      else
      {
        _logger.LogError("Failed to load RTTF player profile {rttfId}: {error}, force setting qualification passed.", rttfId, error);
        /* there was a problem parsing profile; this can possibly happen when RTTF changes the site
         * ignore this profile with an error and force set tournament qualification */
        hand.QualificationPoints = AldenoConfiguration.EloQualificationPoints;
      }
    }

    return hand;
  }

  /// <summary>
  /// Handles the user's reply in the link dialog: it either starts the import or asks for the link
  /// again.
  /// </summary>
  public async Task CheckTournamentLinkAsync (Message message, PlayerModel player, ImportCommandData model, CancellationToken cancellationToken)
  {
    if (!await ValidateAllowedChats(_client, message, _chatService, cancellationToken))
    {
      return;
    }

    var translation = Translation();

    // Private chats are rejected because the import publishes to a group chat.
    if (message.Chat.Type == ChatType.Private)
    {
      await _client.RespondInChat(message, translation.Import_Private_not_allowed, cancellationToken: cancellationToken);
      return;
    }

    // Points at the bot's earlier prompt. Both that prompt and the user's reply are removed in
    // deferred tasks.
    TelegramIds ids = message.GetTelegramIds() with { MessageId = model.DialogRespondId };
    AddDeferred(_client.TryRemoveMessage(_logger, ids, cancellationToken));
    AddDeferred(_client.TryRemoveMessage(_logger, message, cancellationToken));

    // The dialog is completed before the import, so later replies are not handled as link answers.
    if (model.TrySetUri(message.Text))
    {
      await _dialog.CompleteAsync(ids, message.Id, model, player.Id);
      await ImportTournamentAsync(message, player, model, cancellationToken);
    }
    else
    {
      string replyText = string.Format(translation.Import_Not_link, player.ToUserLink(), WebUtility.HtmlEncode(message.Text)) + translation.Dialog_cancel_advice;

      Message response = await _client.SendMessage(message.Chat.Id, replyText, parseMode: ParseMode.Html, messageThreadId: message.GetTopicId(),
        replyMarkup: new ForceReplyMarkup { InputFieldPlaceholder = TOURNAMENT_LINK_SAMPLE, Selective = true }, cancellationToken: cancellationToken);
      // The new prompt's id replaces the old one in the model and the dialog, so the next reply is
      // matched to it.
      model.DialogRespondId = response.Id;
      await _dialog.UpdateAsync(ids, response.Id, model, player.Id);
    }
  }

  /// <para>Публикация мачей для подтверждения пользователей.</para>
  private async Task PublishGamesAsync (TelegramIds ids, List<GameModel> games, string chatLanguage, bool noHeader, CancellationToken cancellationToken)
  {
    // Builds the text for this chunk; the keyboard output is not used in the send below.
    string text = _gameMessageGenerator.Confirmation(games, chatLanguage, out InlineKeyboardMarkup keyboard, noHeader);

    Message msg = await _client.SendMessage(ids.ChatId, text, ParseMode.Html, messageThreadId: ids.TopicId, linkPreviewOptions: true, cancellationToken: cancellationToken);

    // Every game in the chunk gets the same message id, and the updates run concurrently.
    List<Task> tasks = new List<Task>(games.Count);

    foreach (GameModel g in games)
    {
      tasks.Add(_gameRepository.UpdateGameMessageIdAsync(g.Id, msg.Id));
    }

    await Task.WhenAll(tasks);
  }

  /// <summary>
  /// Asks for the tournament link and records the prompt id in both the model and the dialog state.
  /// </summary>
  private async Task<ImportCommandData> AskUrlAsync (Message message, PlayerModel owner, ImportCommandData model, Translation translation, CancellationToken cancellationToken)
  {
    string text = string.Format(translation.Import_Tournament_Ask_link, owner.ToUserLink()) + translation.Dialog_cancel_advice;

    Message replyMessage = await _client.RespondInChat(message.GetTelegramIds(true), text, TOURNAMENT_LINK_SAMPLE, cancellationToken);
    model.DialogRespondId = replyMessage.Id;

    await _dialog.UpdateAsync(message.GetTelegramIds(), replyMessage.Id, model, owner.Id);

    return model;
  }

  private async Task<Message> SendTournamentHeaderAsync (PlayerModel owner, TelegramIds ids,
    ExternalTournament tournament, Translation translation, CancellationToken cancellationToken)
  {
    string text = string.Format(translation.Import_Tournament_header, tournament.Name,
      tournament.Uri, tournament.GamesCount,
      tournament.ImportedGamesCount, tournament.PlayersCount,
      tournament.ImportedPlayersCount,
      owner.ToUserLink());

    // The hint is added when some tournament players could not be imported.
    if (tournament.PlayersCount != tournament.ImportedPlayersCount)
    {
      text += translation.Import_External_players_hint;
    }

    // Passing null here means no input placeholder is set.
    return await _client.RespondInChat(ids, text, null, cancellationToken);
  }

  private async Task<(ExternalTournament tournamentModel, List<GameModel> games)> RegisterUnratedGamesAsync (ExternalTournament tournament, TelegramIds ids, CancellationToken cancellationToken = default)
  {
    var importedGamesCount = 0;
    var importedPlayerIds = new List<int>();
    var unratedGames = new List<GameModel>();

    // Games are handled in the order the tournament lists them.
    foreach (RttfGame game in tournament.Games)
    {
      _logger.LogInformation($"Registering game {game}.");

      // Games without both scores (W/L results) are skipped.
      if (!game.Score1.HasValue || !game.Score2.HasValue)
      {
        _logger.LogDebug($"Ignoring W/L game {game}");
        continue;
      }

      HandModel hand1 = await _rttfRepository.GetOrCreateRttfPlayerHandAsync(game.Player1RttfId, game.Player1HandType, game.Player1Name, cancellationToken);
      HandModel hand2 = await _rttfRepository.GetOrCreateRttfPlayerHandAsync(game.Player2RttfId, game.Player2HandType, game.Player2Name, cancellationToken);

      // A game needs at least one local player to be imported.
      if (hand1.IsExternal && hand2.IsExternal)
      {
        _logger.LogDebug($"Ignoring a game with both external players {game}");
        continue;
      }
      
      // Both scores are known to have values here, so the casts cannot fail.
      GameModel unratedGame = await _gameRepository.RegisterNewUnconfirmedGameAsync(hand1, hand2, (decimal)game.Score1, (decimal)game.Score2, ids, tournament.DbId);
      
      unratedGames.Add(unratedGame);
      importedGamesCount++;

      // Only local players are counted. Two games between the same two local players add 4 ids,
      // which become 2 after Distinct.
      if (!hand1.IsExternal)
      {
        importedPlayerIds.Add(hand1.Player.Id);
      }

      if (!hand2.IsExternal)
      {
        importedPlayerIds.Add(hand2.Player.Id);
      }
    }

    var importedPlayersCount = importedPlayerIds.Distinct().Count();

    // Returns a copy of the tournament with the counts set; the argument itself is left unchanged.
    return (tournament with {ImportedGamesCount = importedGamesCount, ImportedPlayersCount = importedPlayersCount}, unratedGames);
  }
}
