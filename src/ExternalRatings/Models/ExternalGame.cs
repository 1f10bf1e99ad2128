/*
 * Init-only record of one game from an external rating source: date, comment, score, and each
 * player's name and link, with the links and score declared virtual.
 */
using System;

namespace ALDENO.ExternalRatings.Models
{
    public record ExternalGame
    {
        public DateTime Date { get; init; }

        public string Comment { get; init; }

        public string Player1Name { get; init; }

        public virtual string Player1Link { get; init; }

        public string Player2Name { get; init; }

        public virtual string Player2Link { get; init; }

        public virtual string Score { get; init; }
    }
}
