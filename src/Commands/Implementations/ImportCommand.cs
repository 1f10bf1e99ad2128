/*
 * Parses an /import message into an ImportCommandData and hands it to the import action.
 * ParseMessage records the initiator and text, then checks the command name. It then reads a link
 * from the second entity when that entity is a URL. ExecuteAsync passes that same Model, with the
 * Message and Player, to ImportTournamentAsync.
 */
using Microsoft.Extensions.Logging;
using Telegram.Bot.Types.Enums;
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;
using ALDENO.Extensions;

namespace ALDENO.Commands.Implementations;

public class ImportCommand : AbstractCommand
{
    private ILogger<ImportCommand> _logger;
    private IImportAction _importSR;

    private const string COMMAND_NAME = "/import";

    public ImportCommand(ILogger<ImportCommand> _logger, IImportAction _importSR)
    {
        this._logger = _logger;
        this._importSR = _importSR;
        // ExecuteAsync passes on the Model that ParseMessage filled, so both must work on this one
        // instance.
        Model = new ImportCommandData();
    }

    internal ImportCommandData Model { get; set; }

    /// <summary>
    /// Returns this with Model filled, or null when the text isn't the /import command. InitiatorId
    /// and Command are already set even when null is returned.
    /// </summary>
    internal override AbstractCommand? ParseMessage()
    {
        Model.InitiatorId = Player!.TelegramUserId!.Value;

        Model.Command = Message!.Text;

        // ignore the message if it isn't the /import command
        if (Message.GetCommandName(COMMAND_NAME) == null)
        {
            return null;
        }

        // an optional tournament link may follow the command
        if (Message.Entities!.Length >= 2 && Message.Entities[1].Type == MessageEntityType.Url)
        {
            // A link that isn't an absolute URI only logs a warning. The command is still returned
            // with Uri unset, so Model.IsFull stays false.
            if (!Model.TrySetUri(Message.EntityValues!.ElementAt(1)))
            {
                _logger.LogWarning("Unexpected /import format: " + Message.Text);
            }
        }

        return this;
    }

    public override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await this.InitializeAction(_importSR)
            .ImportTournamentAsync(Message!, Player!, Model, cancellationToken);
    }
}
