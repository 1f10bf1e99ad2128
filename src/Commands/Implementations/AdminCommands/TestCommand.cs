/*
 * Admin handler that gives the unclassified action this command's culture and runs its test
 * routine on Message, which must be set.
 */
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.AdminCommands;

public class TestCommand : AbstractCommand
{
    private readonly IUnclassifiedAction _unclassifiedSR;

    public TestCommand(IUnclassifiedAction unclassified)
    {
        _unclassifiedSR = unclassified;
    }

    public override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await InitializeAction(_unclassifiedSR)
            .TestAsync(Message, cancellationToken);
    }
}
