/*
 * Handles a callback query by awaiting the prepared top action's AskChatAsync with the
 * CallbackQuery and Player. Its TopCommandData model is built from the injected configuration.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;
using ALDENO.Configuration;

namespace ALDENO.Commands.Implementations;

public class TopBackCommand : AbstractCommand
{
    private readonly TopAction _topSR;

    public TopBackCommand(TopAction topSR, AldenoConfiguration _aldenoConfiguration)
    {
        _topSR = topSR;
        Model = new(_aldenoConfiguration);
    }

    internal TopCommandData Model { get; set; }

    public async override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await InitializeAction<TopAction>(_topSR)
            .AskChatAsync(CallbackQuery, Player, cancellationToken);
    }
}
