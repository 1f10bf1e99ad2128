/*
 * Parses an /import command into a RatingImportCommandData model and passes it to the unclassified
 * action's ImportRatingAsync. ParseMessage blocks on async calls through Result. It resolves the
 * sender as Owner and the entity at index 1 as the target player. It then reads an optional new
 * rating, a games count and a trailing comment from the text after that entity. When parameters
 * are missing or the player cannot be parsed, it logs and still returns itself, so ExecuteAsync
 * receives a partly filled model.
 */
using Microsoft.Extensions.Logging;
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;
using ALDENO.Commands.Parsers;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Extensions;
using ALDENO.Types;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class RatingImportCommand : AbstractCommand
    {
        private const string COMMAND_NAME = "/import";
        private readonly ILogger<RatingImportCommand> _logger;
        private readonly IDbService _databaseSR;
        private readonly IPlayerEntityParser _playerEntityParserSR;
        private readonly IUnclassifiedAction _unclassifiedSR;

        public RatingImportCommand(ILogger<RatingImportCommand> logger, IDbService database, IPlayerEntityParser playerEntityParser, IUnclassifiedAction unclassified)
        {
            _logger = logger;
            _databaseSR = database;
            _playerEntityParserSR = playerEntityParser;
            _unclassifiedSR = unclassified;
            Model = new RatingImportCommandData();
        }

        internal RatingImportCommandData Model { get; set; }

        internal override AbstractCommand ParseMessage()
        {
            // The full text is stored before the command check, so Model.Command holds it even
            // when null is returned.
            Model.Command = Message!.Text!;
            if (Message!.GetCommandName(COMMAND_NAME) is null)
                return null;

            Model.Owner = Message!.From!.GetOrCreatePlayerAsync(_databaseSR, Message!.Chat.Id).Result;

            // With no entities, or a single one, there is no entity at index 1 to read a player
            // from, so parsing stops here.
            if (Message.Entities is null || Message.Entities!.Length == 1)
            {
                _logger.LogInformation("Wrong parameters.");
                return this;
            }
            if (Message.Entities!.Length >= 2)
            {
                var player = _playerEntityParserSR.ParsePlayerAsync(Message, 1).Result;
                if (player is not null)
                    Model.Player = player;
                else
                {
                    _logger.LogInformation("Unable to parse player entity.");
                    return this;
                }
            }

            // Takes the text after the player entity and splits it on single spaces, dropping
            // empty pieces so that runs of spaces collapse. For example, "/import @bob 1500 20
            // late fix" yields 1500, 20, late, fix.
            var _parameters = Message.Text!.Substring(Message.Entities![1].Offset + Message.Entities![1].Length, Message.Text.Length - (Message.Entities![1].Offset + Message.Entities![1].Length)).Split(' ', StringSplitOptions.None)!.Where(s => !String.IsNullOrEmpty(s)).ToArray();
            // A non-numeric first or second piece is skipped, leaving RatingNew or GamesNew at
            // whatever the model holds.
            if (_parameters.Length > 0 && int.TryParse(_parameters[0], out var _newRating))
                Model.RatingNew = _newRating;

            if (_parameters.Length > 1 && int.TryParse(_parameters[1], out var _newGames))
                Model.GamesNew = _newGames;

            // Rejoins the pieces with single spaces and skips the first two pieces plus their two
            // separators. With pieces 1500 and 20 that is 4 + 2 + 2 = 8 characters, which leaves
            // "late fix". The offset uses the raw piece lengths, so it holds even if those pieces
            // were not numbers.
            if (_parameters.Length > 2)
                Model.Comment = String.Join(" ", _parameters)[(_parameters[0].Length + _parameters[1].Length + 2)..];

            return this;
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await InitializeAction(_unclassifiedSR).ImportRatingAsync(Message!, Model, cancellationToken);
        }
    }
}
