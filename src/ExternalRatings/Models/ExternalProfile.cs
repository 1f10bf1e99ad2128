/*
 * Init-only record of an external player profile: a required name, a numeric id, and rating info
 * per hand type, empty unless given.
 */
using System.Collections.Generic;
using ALDENO.Types;

namespace ALDENO.ExternalRatings.Models
{
    public record ExternalProfile
    {
        public required string Name { get; init; }

        public int Id { get; init; }

        public Dictionary<HandType, ExternalRatingInfo> RatingInfo { get; init; } = [];
    }
}
