/*
 * Awaits the unclassified action's RemoveJoinMessageAsync with the incoming message and
 * cancellation token. No player or parsed model is involved; the message alone goes to the action.
 */
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class RemoveJoinMessageCommand : AbstractCommand
    {
        private readonly IUnclassifiedAction _unclassifiedSR;

        public RemoveJoinMessageCommand(IUnclassifiedAction unclassifiedSR)
        {
            _unclassifiedSR = unclassifiedSR;
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await InitializeAction(_unclassifiedSR).RemoveJoinMessageAsync(Message!, cancellationToken);
        }
    }
}
