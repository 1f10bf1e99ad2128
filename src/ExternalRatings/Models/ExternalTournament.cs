/*
 * Holds one scraped tournament: its JSON data (games, each player's rating and tournament count
 * keyed by int) and import bookkeeping (DbId, imported counts, TelegramIds) that only this
 * assembly can set. The copy constructor assigns every property, so `with` copies keep all of
 * them. It copies only references for Games and both dictionaries, so a copy shares those
 * collections with the original.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ALDENO.Types;

namespace ALDENO.ExternalRatings.Models;

/// <summary>
/// Описание одного турнира на странице https://rttf.ru/tournaments/
/// </summary>
/// <param name="Name">Название на странице с результатами турнира</param>
/// <param name="Uri">Ссылка на страницу с результатами турнира</param>
/// <param name="Date">Дата проведения турнира</param>
public record ExternalTournament
{
    /// <summary>
    /// Name is not required, so this gives it a non-null value when an initializer leaves it out.
    /// </summary>
    public ExternalTournament()
       => Name = "N/A";

    /// <summary>
    /// Lets the copy constructor build an instance without an object initializer for the required
    /// Uri, which it assigns from the original.
    /// </summary>
    [SetsRequiredMembers]
    protected ExternalTournament(ExternalTournament original)
    {
        Name = original.Name;
        Uri = original.Uri;
        Date = original.Date;
        Games = original.Games;
        PlayerRatings = original.PlayerRatings;
        PlayerTournamentsCount = original.PlayerTournamentsCount;
        Status = original.Status;
        DbId = original.DbId;
        ImportedGamesCount = original.ImportedGamesCount;
        ImportedPlayersCount = original.ImportedPlayersCount;
        TelegramIds = original.TelegramIds;
    }

    public string Name { get; init; }
    public required System.Uri Uri { get; init; }
    public System.DateTime Date { get; init; }

    #region ТУРНИРНАЯ ИНФОРМАЦИЯ JSON

    public IEnumerable<RttfGame> Games { get; set; } = [];
    
    public Dictionary<int, int> PlayerRatings { get; set; } = [];

    public Dictionary<int, int> PlayerTournamentsCount { get; set; } = [];

    #endregion

    public TournamentStatus Status { get; set; }

    public int DbId { get; internal set; } = 0;
    /// <summary>
    /// Count() is called on every read, so a lazy Games query is enumerated again each time.
    /// </summary>
    public int GamesCount => Games.Count();
    public int ImportedGamesCount { get; internal set; } = 0;
    /// <summary>
    /// Counts only players that have an entry in PlayerRatings.
    /// </summary>
    public int PlayersCount => PlayerRatings.Count;
    public int ImportedPlayersCount { get; internal set; } = 0;
    public TelegramIds TelegramIds { get; internal set; }

    public override string ToString()
       => $"{Name}: {Uri}";
}
