using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using ALDENO.Commands.Models;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Extensions;
using ALDENO.ExternalRatings.Models;
using ALDENO.Types;

namespace ALDENO.Actions;

public partial class ImportAction
{
  /// <summary>
  /// /import: asks for the link when the command has none. Otherwise loads the tournament,
  /// registers it for the chat and, when it is finished, imports its games at once; a running
  /// tournament stays registered as unfinished and TournamentsTimer imports it once it ends.
  /// </summary>
  public async Task ImportTournamentAsync (Message message, PlayerModel owner, ImportCommandData model, CancellationToken cancellationToken)
  {
    var translation = Translation();

    if (message.Chat.Type == ChatType.Private)
    {
      await _client.RespondInChat(message, translation.Import_Private_not_allowed, cancellationToken: cancellationToken);
      return;
    }

    if (!await ValidateAllowedChats(_client, message, _chatService, cancellationToken))
    {
      return;
    }

    if (!model.IsFull())
    {
      await AskUrlAsync(message, owner, model, translation, cancellationToken);
      return;
    }

    await _client.SendChatAction(message.Chat.Id, ChatAction.Typing, message.GetTopicId(), cancellationToken: cancellationToken);

    // Games are posted to the chat and topic without quoting the command, as the timer posts them
    // for a tournament that finishes later.
    TelegramIds ids = message.GetTelegramIds(true);
    string answer;

    try
    {
      ExternalTournament tournament = await _tournamentProvider.LoadAsync(model.Uri, cancellationToken)
                                      ?? throw new TournamentNotFoundException(model.Uri.ToString());
      bool isFinished = tournament.Status == TournamentStatus.Completed;

      // The loaded Uri is the normalized link (the configured site's /tournaments/{id}), so the
      // same tournament pasted in another form is still found as already registered.
      TournamentModel registered = await _database.RegisterNewTournamentAsync(tournament.Uri.AbsoluteUri, tournament.Name, tournament.Date, owner, isFinished, ids)
                                   ?? throw new TournamentException();
      tournament.DbId = registered.Id;
      _logger.LogInformation($"Tournament {tournament} registered by {owner.Id}, finished: {isFinished}.");

      if (isFinished)
      {
        await RegisterTournamentGamesAsync(tournament, ids, owner, cancellationToken);
        return;
      }

      answer = translation.Import_Tournament_NotFinished;
    }
    catch (TournamentAllreadyRegisteredException e)
    {
      answer = e.Tournament.IsFinished ? translation.Import_Tournament_exists : translation.Import_Tournament_exists_not_finished;
    }
    catch (TournamentExpiredException)
    {
      answer = translation.Import_Tournament_too_old;
    }
    catch (TournamentTimeoutException e)
    {
      _logger.LogWarning($"Tournament {model.Uri} import timed out: {e.Uri}");
      answer = translation.Import_Tournament_timeout;
    }
    catch (Exception e) when (e is ArgumentException or TournamentNotFoundException)
    {
      // Not a tournament link, or no such tournament on the site.
      _logger.LogWarning($"Tournament {model.Uri} can't be imported: {e.Message}");
      answer = translation.Import_Tournament_exception_argument;
    }
    catch (Exception e) when (e is not OperationCanceledException)
    {
      _logger.LogError(e, $"Tournament {model.Uri} import failed.");
      answer = translation.Import_Tournament_exception;
    }

    await _client.RespondInChat(message, answer, cancellationToken: cancellationToken);
  }
}
