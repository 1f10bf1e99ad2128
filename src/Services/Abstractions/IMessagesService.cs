/*
 * Declares the service side of private messages: listing a recipient's conversations, reading the
 * messages exchanged with one sender, and sending a message with an optional location.
 */
using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Models;
using ALDENO.PushNotifications;
using Microsoft.Extensions.Logging;
using ALDENO.Types;

namespace ALDENO.Services.Abstractions;

public interface IMessagesService
{
    Task<List<ConversationInfo>> GetConversationsAsync(int recipientId, CancellationToken cancellationToken = default);
    Task<List<PrivateMessagesModel>> GetMessagesAsync(int recipientId, int senderId, CancellationToken cancellationToken = default);
    Task<PrivateMessagesModel> SendMessageAsync(int senderId, int recipientId, string content, Point? location = null, CancellationToken cancellationToken = default);
}
