/*
 * Calls the unclassified action's RemoveKeyboard for the incoming message without awaiting
 * anything. It then returns Task.CompletedTask, so callers see the command finish as soon as that
 * call returns.
 */
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class RemoveKeyboardCommand : AbstractCommand
    {
        private readonly IUnclassifiedAction _unclassifiedSR;

        public RemoveKeyboardCommand(IUnclassifiedAction unclassifiedAction)
        {
            _unclassifiedSR = unclassifiedAction;
        }

        public override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            InitializeAction(_unclassifiedSR).RemoveKeyboard(Message!, cancellationToken);
            return Task.CompletedTask;
        }
    }
}
