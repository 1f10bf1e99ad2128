/*
 * Hands an incoming Message and Player to the import action's CheckTournamentLinkAsync after
 * InitializeAction. The ImportCommandData passed along is freshly created, with no initiator or
 * Uri set here.
 */
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;

namespace ALDENO.Commands.Implementations;

public class ImportDialogCommand : AbstractCommand
{
    private IImportAction _importSR;

    private const string COMMAND_NAME = "/import";

    public ImportDialogCommand(IImportAction _importSR)
    {
        this._importSR = _importSR;
        Model = new ImportCommandData();
    }

    internal ImportCommandData Model { get; set; }

    public override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await this.InitializeAction(_importSR)
            .CheckTournamentLinkAsync(Message!, Player!, Model, cancellationToken);
    }
}
