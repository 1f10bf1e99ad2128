/*
 * Awaits the unclassified action's RefreshCommandsAsync with the incoming message and cancellation
 * token. No player is passed, and this class reads no parameters from the message itself.
 */
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;
using ALDENO.DataProviders.Abstractions;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class RefreshCommandsCommand : AbstractCommand
    {
        private readonly IUnclassifiedAction _unclassifiedSR;

        public RefreshCommandsCommand(IUnclassifiedAction unclassified)
        {
            _unclassifiedSR = unclassified;
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await InitializeAction(_unclassifiedSR).RefreshCommandsAsync(Message!, cancellationToken);
        }
    }
}
