/*
 * Selects a start flow through Type, with optional values that individual flows use: target hand,
 * filter player, search text, user token or chat id. The last three can only be set inside the
 * assembly.
 */
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Models;

[Serializable]
public class StartCommandData : AbstractCommandModel
{
    public StartType Type { get; set; }
    public int? TargetHandId { get; set; }
    public int? FilterPlayerId { get; set; }
    public string? SearchString { get; internal set; }
    public Guid? UserToken { get; internal set; }
    public int? ChatId { get; internal set; }

    public enum StartType
    {
        Default,
        AboutIdealGame,
        AboutRanking,
        AboutQualifying,
        MyInfo,
        SearchSwitch,
        UserToken,
        ChatCoordinates,
        NewPlayer,
    }
}
