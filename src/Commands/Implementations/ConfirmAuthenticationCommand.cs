/*
 * Routes an authentication-confirm callback to LoginAction. The injected action passes through
 * InitializeAction, then ConfirmAuthenticationAsync gets the CallbackQuery, the Player and the
 * cancellation token.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations;

public class ConfirmAuthenticationCommand : AbstractCommand
{
    LoginAction _loginAction;

    public ConfirmAuthenticationCommand(LoginAction _loginSR)
    {
        _loginAction = _loginSR;
    }

    public override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await this.InitializeAction(_loginAction)
            .ConfirmAuthenticationAsync(CallbackQuery, Player, cancellationToken);
    }
}
