/*
 * Holds one new game: two hands, their scores, per-side confirmation flags and an optional chat
 * and topic.
 */
using System.Diagnostics.CodeAnalysis;
using ALDENO.Commands.Abstractions;
using ALDENO.Types;

namespace ALDENO.Commands.Models;

[Serializable]
public class NewCommandData : AbstractCommandModel
{
    public Guid TempGameId { get; set; }
    public PlayerHand? Hand1 { get; set; }
    public PlayerHand? Hand2 { get; set; }
    public decimal? Score1 { get; set; }
    public decimal? Score2 { get; set; }
    public bool IsConfirmed1 { get; set; }
    public bool IsConfirmed2 { get; set; }
    public long? ChatId { get; set; }
    public int? TopicId { get; set; }

    [MemberNotNullWhen(true, nameof(Hand1), nameof(Hand2), nameof(Score1), nameof(Score2))]
    public override bool IsFull()
    {
        // IsFull requires the command text, both hands and both scores. The confirmation flags,
        // ChatId and TopicId are not checked.
        return Command != null &&
            Hand1 != null &&
            Hand2 != null &&
            Score1 != null &&
            Score2 != null;
    }

    public override string ToString()
    {
        // For example, Score1 3 and Score2 1 end the text with ', 3:1'. A null hand or score
        // prints as empty text.
        return $"{Hand1} vs {Hand2}, {Score1}:{Score2}";
    }
}
