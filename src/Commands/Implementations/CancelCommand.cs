/*
 * Runs the cancel command. ExecuteAsync asks the unclassified action to cancel the current dialog,
 * passing the triggering Message and Player. The call doesn't go through InitializeAction.
 */
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations;

public class CancelCommand : AbstractCommand
{
    private readonly IUnclassifiedAction _unclassifiedSR;
    public CancelCommand(IUnclassifiedAction unclassifiedSR)
    {
        _unclassifiedSR = unclassifiedSR;
    }

    public override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await _unclassifiedSR.CancelCurrentDialogAsync(Message, Player, cancellationToken);
    }
}
