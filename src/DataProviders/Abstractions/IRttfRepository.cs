/*
 * Declares storage updates that tie players and hands to accounts on an external rating site,
 * which are identified by a numeric user id.
 */
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.DataProviders.Abstractions;

public interface IRttfRepository
{
    Task<PlayerModel> UpdateRttfProfileAsync(int playerId, int? rttfUserId = null, string? rttfUserName = null,
        bool? useRttfName = null);

    Task<HandModel?> UpdateHandAsync(HandModel hand, int? externalTournamentsCount = null);

    Task<PlayerModel?> ConfirmRttfProfileAsync(int rttfUserId, string confirmation,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so callers must handle the case where no hand comes back.
    /// </summary>
    Task<HandModel?> GetOrCreateRttfPlayerHandAsync(int rttfUserId, HandType handType, string name,
        CancellationToken cancellationToken = default);
} 
