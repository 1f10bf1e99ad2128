/*
 * Handles a callback query by awaiting the prepared top action's NavigateThroughTopAsync with the
 * CallbackQuery and Player. Its TopCommandData model is built from the injected configuration.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;
using ALDENO.Configuration;

namespace ALDENO.Commands.Implementations;

public class TopNavigateCommand : AbstractCommand
{
    private readonly TopAction _topSR;

    public TopNavigateCommand(TopAction topSR, AldenoConfiguration _aldenoConfiguration)
    {
        _topSR = topSR;
        Model = new(_aldenoConfiguration);
    }

    internal TopCommandData Model { get; set; }

    public async override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await InitializeAction<TopAction>(_topSR)
            .NavigateThroughTopAsync(CallbackQuery, Player, cancellationToken);
    }
}
