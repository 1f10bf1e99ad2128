/*
 * Reads and sends private messages between two players through the messages repository. Reading
 * marks which messages close a run from the same sender. Sending stores the message first. It then
 * hands the message to every registered notification service in a background task that the caller
 * does not wait for.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Notifications;
using ALDENO.Services.Abstractions;
using ALDENO.Types;

namespace ALDENO.Services;

public class MessagesService : IMessagesService
{
	#region Private Fields

	private readonly ILogger<MessagesService> _logger;
	private readonly IMessagesRepository _repository;
	private readonly IEnumerable<INotificationService> _notificationServices;

	#endregion Private Fields

	#region Public Constructors

	public MessagesService(ILogger<MessagesService> _logger, IMessagesRepository _repository, IEnumerable<INotificationService> _notificationServices)
	{
		this._logger = _logger;
		this._repository = _repository;
		this._notificationServices = _notificationServices;
	}

	#endregion Public Constructors

	#region Public Methods

	public async Task<List<ConversationInfo>> GetConversationsAsync(int recipientId, CancellationToken cancellationToken = default) =>
		await _repository.GetConversationsAsync(recipientId, cancellationToken);
		
	public async Task<List<PrivateMessagesModel>> GetMessagesAsync(int recipientId, int senderId, CancellationToken cancellationToken = default)
	{
		var messages = await _repository.GetMessagesAsync(recipientId, senderId, cancellationToken);
		// IsLastMessage is true when the next message has another sender or there is no next
		// message, following the repository's order. Example: senders A, A, B give false, true,
		// true.
		for (var i = 0; i < messages.Count; i++)
		{
			var currentMessage = messages[i];
			var nextMessage = i + 1 < messages.Count ? messages[i + 1] : null;

			currentMessage.IsLastMessage = nextMessage == null || currentMessage.SenderId != nextMessage.SenderId;
		}

		return messages;
	}

	public async Task<PrivateMessagesModel> SendMessageAsync(int senderId, int recipientId, string content, Point? location = null, CancellationToken cancellationToken = default)
	{
		if (string.IsNullOrWhiteSpace(content))
			throw new ArgumentException($"'{nameof(content)}' cannot be null or whitespace.", nameof(content));

		var sw = Stopwatch.StartNew();

		var message = await _repository.AddMessageAsync(senderId, recipientId, content, location, cancellationToken);

		_logger.LogDebug("AddMessageAsync: {time}", sw.Elapsed);
		// After the restart, the time logged in the finally block covers the notifications alone,
		// while the log after the task only measures scheduling it.
		sw.Restart();

		// Not awaited: the stored message is returned at once, and notification errors are only
		// logged. The same cancellationToken is passed in, so cancelling it after the method
		// returns can still stop the notifications.
		_ = Task.Run(async () =>
		{
			try
			{
				await Task.WhenAll(_notificationServices.Select(service => service.NotifySendMessage(message, cancellationToken)));
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error sending notifications (fire-and-forget)");
			}
			finally
			{
				_logger.LogDebug("Notifications: {time}", sw.Elapsed);
			}
		});

		_logger.LogDebug("Notifications (fire-and-forget): {time}", sw.Elapsed);
		return message;
	}

	#endregion Public Methods
}
