/*
 * Continues a new-game dialog by awaiting the prepared new-game action's DialogAsync with the
 * incoming Message and this command's own NewCommandData.
 */
using ALDENO.Actions;
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Extensions;
using ALDENO.Types;

namespace ALDENO.Commands.Implementations;

public class NewDialogCommand : AbstractCommand
{
    private readonly INewGameAction _newGameSR;

    public NewDialogCommand(INewGameAction _newGameSR)
    {
        this._newGameSR = _newGameSR;
        // Each instance starts with an empty model, which is the object DialogAsync receives.
        Model = new();
    }

    internal NewCommandData Model { get; set; }

    public async override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        //executing result about action
        await InitializeAction(_newGameSR).DialogAsync(Message, Model, cancellationToken);

        // The last chat message is logged only when removing commands is not allowed.
        LogChatLastMessage = !ActionsBase.IsRemoveCommandAllowed();
    }
}
