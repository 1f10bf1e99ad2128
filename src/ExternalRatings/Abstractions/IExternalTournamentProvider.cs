/*
 * Declares loading of a tournament from an external address; the result may be null.
 */
using ALDENO.ExternalRatings.Models;

namespace ALDENO.ExternalRatings.Abstractions
{
    using System;

    public interface IExternalTournamentProvider
    {
        Task<ExternalTournament?> LoadAsync(Uri uri, CancellationToken cancellationToken);
    }
}
