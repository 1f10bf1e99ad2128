/*
 * Reads and writes private messages between players, opening a short-lived database context from
 * the base class for each call. Listing conversations takes two queries: one finds the newest
 * message id for each counterpart, and the next loads those messages with both players' images.
 * Message history returns both directions between two players, oldest first. Adding a message
 * loads both players before saving.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Types;

namespace ALDENO.DataProviders;

/// <inheritdoc cref="IMessagesRepository"/>
public class MessagesRepository : SqlServicesBase, IMessagesRepository
{
    private readonly ILogger<MessagesRepository> _logger;
    
    public MessagesRepository(ILoggerFactory _loggerFactory, string _connectionString)
        : base(_loggerFactory, _connectionString)
    {
        _logger = _loggerFactory.CreateLogger<MessagesRepository>();
    }

    /// <inheritdoc />
    public async Task<List<ConversationInfo>> GetConversationsAsync(
        int recipientId,
        CancellationToken cancellationToken = default)
    {
        using var context = GetContext();

        // Each message is keyed by the other party, and the highest Id counts as newest. For user
        // 5, message 3 (5→7) and message 9 (7→5) both fall in group 7, which yields 9.
        var lastMessageIds = await context.PrivateMessages
            .AsNoTracking()
            .Where(m => m.RecipientId == recipientId || m.SenderId == recipientId)
            .GroupBy(m => m.SenderId == recipientId ? m.RecipientId : m.SenderId)
            .Select(g => g.OrderByDescending(m => m.Id).First().Id)
            .ToListAsync(cancellationToken);

        // Newest conversations come first because the results are sorted by descending message Id.
        var lastMessages = await context.PrivateMessages
            .AsNoTracking()
            .Where(m => lastMessageIds.Contains(m.Id))
            .Include(m => m.Sender.Images)
            .Include(m => m.Recipient.Images)
            .OrderByDescending(m => m.Id)
            .ToListAsync(cancellationToken);

        return lastMessages.Select(m =>
        {
            // Picks the counterpart; for a message sent to oneself, both sides are the same
            // player.
            var user = m.SenderId == recipientId ? m.Recipient : m.Sender;

            return new ConversationInfo(user, m);
        }).ToList();
    }

    /// <inheritdoc />
    public async Task<List<PrivateMessagesModel>> GetMessagesAsync(
        int recipientId,
        int senderId,
        CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        // Matches messages in either direction between the pair, loading only the sender's images,
        // sorted by SentAt rather than Id.
        return await context.PrivateMessages
            .AsNoTracking()
            .Where(m => (m.RecipientId == recipientId && m.SenderId == senderId)
                        || (m.RecipientId == senderId && m.SenderId == recipientId))
            .Include(m => m.Sender.Images)
            .OrderBy(m => m.SentAt)
            .ToListAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task<PrivateMessagesModel> AddMessageAsync(
        int senderId,
        int recipientId,
        string content,
        Point? location = null,
        CancellationToken cancellationToken = default)
    {
        using var context = GetContext();

        // A missing sender or recipient throws before anything is written.
        var sender = await context.Players.FindAsync([senderId], cancellationToken)
            ?? throw new PlayerNotFoundException(senderId);

        var recipient = await context.Players.FindAsync([recipientId], cancellationToken)
            ?? throw new PlayerNotFoundException(recipientId);

        var message = new PrivateMessagesModel
        {
            Sender = sender,
            Recipient = recipient,
            Content = content,
            Location = location,
            IsRead = false,
            SentAt = DateTime.UtcNow
        };

        await context.PrivateMessages.AddAsync(message, cancellationToken);
        // Once saved, the returned message carries its database-generated key.
        await context.SaveChangesAsync(cancellationToken);

        return message;
    }
}
