using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace ALDENO.Actions;

/// <summary>
/// Prevents concurrent updates for the same player.
/// </summary>
public class AvatarUpdateCoordinator(ILogger<AvatarUpdateCoordinator> _logger)
{
    /// <summary>
    /// One semaphore per player id, created on demand and dropped after release when free.
    /// </summary>
    private readonly ConcurrentDictionary<int, SemaphoreSlim> _playerSemaphores = new();

    /// <summary>
    /// Attempts to acquire a lock for updating player avatar.
    /// Returns null if already updating (non-blocking).
    /// </summary>
    public async Task<IDisposable?> TryAcquireLockAsync(int playerId, CancellationToken cancellationToken)
    {
        // Never blocks: a zero timeout returns at once, and null means another update holds the
        // player.
        var semaphore = _playerSemaphores.GetOrAdd(playerId, _ => new SemaphoreSlim(1, 1));

        // Try to acquire immediately, don't wait
        if (!await semaphore.WaitAsync(0, cancellationToken))
        {
            _logger.LogDebug("Update already in progress for PlayerId: {PlayerId}", playerId);
            return null;
        }

        _logger.LogDebug("Lock acquired for PlayerId: {PlayerId}", playerId);
        return new AvatarUpdateLock(_logger, playerId, semaphore, () => CleanupSemaphore(playerId));
    }

    private void CleanupSemaphore(int playerId)
    {
        if (_playerSemaphores.TryGetValue(playerId, out var semaphore))
        {
            // Only remove if semaphore is unlocked (meaning update is done)
            if (semaphore.CurrentCount == 1)
            {
                _playerSemaphores.TryRemove(playerId, out _);
                _logger.LogDebug("Cleaned up semaphore for PlayerId: {PlayerId}", playerId);
            }
        }
    }

    /// <summary>
    /// Releases once: repeated Dispose calls are ignored, so the semaphore count never goes above
    /// 1.
    /// </summary>
    private class AvatarUpdateLock(ILogger _logger, int _playerId, SemaphoreSlim _semaphore, Action _cleanupAction) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed) return;

            _disposed = true;
            _semaphore.Release();
            _logger.LogDebug("Lock released for PlayerId: {PlayerId}", _playerId);
            // Cleanup runs after release so the free semaphore can be removed.
            _cleanupAction();
        }
    }
}
