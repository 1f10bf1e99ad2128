/*
 * Declares storage of private messages between players: listing a recipient's conversations,
 * reading the messages exchanged with one sender, and adding a message that may carry a location
 * point.
 */
using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.DataProviders.Abstractions;

public interface IMessagesRepository
{
    Task<List<ConversationInfo>> GetConversationsAsync(int recipientId, CancellationToken cancellationToken = default);

    Task<List<PrivateMessagesModel>> GetMessagesAsync(int recipientId, int senderId, CancellationToken cancellationToken = default);

    Task<PrivateMessagesModel> AddMessageAsync(int senderId, int recipientId, string content, Point? location = null,
        CancellationToken cancellationToken = default);
}
