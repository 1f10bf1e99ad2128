/*
 * Routes a callback that discards the chosen games to the discard action. After InitializeAction,
 * DiscardSelectedAsync gets the CallbackQuery, the Player and the cancellation token.
 */
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations
{
    public class DiscardCommand : AbstractCommand
    {
        private readonly IDiscardAction _discardSR;

        public DiscardCommand(IDiscardAction discardSR)
        {
            _discardSR = discardSR;
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await this.InitializeAction(_discardSR)
                .DiscardSelectedAsync(CallbackQuery, Player, cancellationToken);
        }
    }
}
