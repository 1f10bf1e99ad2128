/*
 * Asks for a broadcast through the broadcast action. ParseMessage fills a BroadcastCommandData
 * model, and ExecuteAsync passes that model, the message and the current player to
 * AskBroadcastMessageAsync. ParseMessage must run first, or the model stays empty.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;
using ALDENO.Extensions;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class BroadcastAskMessageCommand : AbstractCommand
    {
        private const string COMMAND_NAME = "/broadcast";
        private readonly BroadcastAction _broadcastSR;

        public BroadcastAskMessageCommand(BroadcastAction broadcastSR)
        {
            _broadcastSR = broadcastSR;

            Model = new BroadcastCommandData();
        }

        internal BroadcastCommandData Model { get; set; }

        /// <summary>
        /// Returns null when GetCommandName finds no /broadcast in the message. Otherwise it
        /// records the command name and the sender's user id as InitiatorId, then returns itself.
        /// </summary>
        internal override AbstractCommand ParseMessage()
        {
            Model.Command = Message!.GetCommandName(COMMAND_NAME);
            if (Model.Command is null)
                return null;

            Model.InitiatorId = Message!.From!.Id;
            return this;
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await InitializeAction(_broadcastSR).AskBroadcastMessageAsync(Message!, Player!, Model, cancellationToken);
        }
    }
}
