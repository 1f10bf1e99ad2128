/*
 * Single-method contract for receiving, asynchronously and with cancellation.
 */
namespace ALDENO.Core;

public interface IReceiverService
{
    Task ReceiveAsync(CancellationToken cancellationToken);
}
