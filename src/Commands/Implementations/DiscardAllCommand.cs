/*
 * Routes a discard-all callback to the discard action. The action passes through InitializeAction
 * first, then DiscardAllAsync gets the triggering CallbackQuery, the Player and the cancellation
 * token.
 */
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations
{
    public class DiscardAllCommand : AbstractCommand
    {
        private readonly IDiscardAction _discardSR;

        public DiscardAllCommand(IDiscardAction discardSR)
        {
            _discardSR = discardSR;
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await this.InitializeAction(_discardSR)
                .DiscardAllAsync(CallbackQuery, Player, cancellationToken);
        }
    }
}
