/*
 * Carries an import request's initiator and tournament Uri. TrySetUri leaves Uri untouched when
 * the text isn't an absolute URI, so IsFull stays false until a valid one is set.
 */
using System.Diagnostics.CodeAnalysis;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Models;

[Serializable]
public class ImportCommandData : AbstractCommandModel
{
    public long InitiatorId { get; set; }
    public Uri? Uri { get; set; }

    public bool TrySetUri(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var result))
        {
            Uri = result;
            return true;
        }

        return false;
    }

    [MemberNotNullWhen(true, nameof(Uri))]
    public override bool IsFull()
    {
        return Command != null && Uri != null;
    }
}
