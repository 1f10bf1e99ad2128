/*
 * Awaits the unclassified action's RecalculateRatingAsync with the incoming message only. No
 * player is passed, and the class does not override ParseMessage, so no parameters are read here.
 */
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class RecalculateRatingCommand : AbstractCommand
    {
        private readonly IUnclassifiedAction _unclassifiedSR;

        public RecalculateRatingCommand(IUnclassifiedAction unclassified)
        {
            _unclassifiedSR = unclassified;
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await InitializeAction(_unclassifiedSR).RecalculateRatingAsync(Message!, cancellationToken);
        }
    }
}
