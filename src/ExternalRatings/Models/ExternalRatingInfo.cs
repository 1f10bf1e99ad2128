using System;

namespace ALDENO.ExternalRatings.Models;

/// <summary>
/// Описание одного поля таблицы ELO на странице https://rttf.ru/ratings/
/// </summary>
public record ExternalRatingInfo
{
    public int Rating { get; init; } = 0;
    public int Tournaments { get; init; } = 0;
    public int Games { get; init; } = 0;
    public int Wins { get; init; } = 0;
    /// <summary>
    /// Stays DateTime.MinValue unless set, which is earlier than any real tournament date.
    /// </summary>
    public DateTime LatestTournamentDate { get; init; } = default;
}
