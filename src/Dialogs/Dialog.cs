using System.Text.Json;
using Telegram.Bot;
using ALDENO.Commands.Abstractions;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Types;

namespace ALDENO.Dialogs;

/// <summary>
/// Keeps the state of a multi-step command between messages: the command model is stored as JSON
/// together with its type, so that the step that resumes it gets the same model back.
/// </summary>
public class Dialog(IDbService database)
{
    /// <summary>
    /// Telegram's own options, so that a stored Telegram message round-trips; fields are included
    /// for the value tuples and the public fields of the models.
    /// </summary>
    internal static readonly JsonSerializerOptions SerializerOptions = new(JsonBotAPI.Options) { IncludeFields = true };

    public Task UpdateAsync(TelegramIds ids, int messageId, AbstractCommandModel command, int playerId) =>
        SaveAsync(ids, messageId, command, playerId, completeDialog: false);

    public Task CompleteAsync(TelegramIds ids, int messageId, AbstractCommandModel command, int playerId) =>
        SaveAsync(ids, messageId, command, playerId, completeDialog: true);

    private Task SaveAsync(TelegramIds ids, int messageId, AbstractCommandModel command, int playerId, bool completeDialog) =>
        database.UpdateDialogAsync(ids, messageId, command.GetType().FullName!, JsonSerializer.Serialize(command, command.GetType(), SerializerOptions), playerId, completeDialog);

    public async Task<AbstractCommandModel?> LoadCommandAsync(TelegramIds ids, int playerId)
    {
        var dialog = await database.LoadDialogAsync(ids, playerId);
        var type = dialog?.CommandType is null ? null : typeof(AbstractCommandModel).Assembly.GetType(dialog.CommandType);
        if (type is null || string.IsNullOrEmpty(dialog!.CommandObject))
        {
            return null;
        }

        return (AbstractCommandModel?)JsonSerializer.Deserialize(dialog.CommandObject, type, SerializerOptions);
    }
}
