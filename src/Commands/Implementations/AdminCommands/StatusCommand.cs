/*
 * Admin handler that gives the unclassified action this command's culture and asks it for the
 * system status reply to Message, which must be set.
 */
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.AdminCommands;

public class StatusCommand : AbstractCommand
{
    private readonly IUnclassifiedAction _unclassifiedSR;

    public StatusCommand(IUnclassifiedAction unclassified)
    {
        _unclassifiedSR = unclassified;
    }

    public override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await InitializeAction(_unclassifiedSR)
            .SystemStatusAsync(Message, cancellationToken);
    }
}
