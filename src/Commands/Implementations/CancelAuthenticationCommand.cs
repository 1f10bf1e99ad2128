/*
 * Routes a cancel-authentication callback to LoginAction. ExecuteAsync passes the injected action
 * through InitializeAction, then calls CancelAuthenticationAsync with the triggering CallbackQuery
 * and the cancellation token.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations;

public class CancelAuthenticationCommand : AbstractCommand
{
    LoginAction _loginAction;

    public CancelAuthenticationCommand(LoginAction _loginSR)
    {
        _loginAction = _loginSR;
    }

    public override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await this.InitializeAction(_loginAction)
            .CancelAuthenticationAsync(CallbackQuery, cancellationToken);
    }
}
