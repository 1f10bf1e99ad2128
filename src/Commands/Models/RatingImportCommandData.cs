/*
 * Rating import data: a comment, the rated hand, its owner, and the new rating and game count.
 */
using System.Diagnostics.CodeAnalysis;
using ALDENO.Commands.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Commands.Models;

[Serializable]
public class RatingImportCommandData : AbstractCommandModel
{
    public string Comment { get; set; } = string.Empty;
    public PlayerHand? Player { get; set; }
    public PlayerModel? Owner { get; set; }
    public int? RatingNew { get; set; }
    public int? GamesNew { get; set; }

    [MemberNotNullWhen(true, nameof(Player), nameof(Owner), nameof(RatingNew), nameof(GamesNew))]
    public override bool IsFull()
    {
        // Comment starts empty and isn't part of the check; all four other values and Command must
        // be present.
        return Command != null && Player != null && Owner != null && RatingNew != null && GamesNew != null;
    }
}
