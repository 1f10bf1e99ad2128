/*
 * Exception for a missing chat; the argument type selects the message, so an int gives "Chat N not
 * found" and a long gives the Telegram Id wording.
 */
namespace ALDENO.Exceptions;

[Serializable]
public class ChatNotFoundException : Exception
{
    public ChatNotFoundException() : base("Chat not found") { }
    public ChatNotFoundException(int chatId) : base($"Chat {chatId} not found") { }
    public ChatNotFoundException(long telegramChatId) : base($"Chat with Telegram Id {telegramChatId} not found") { }
    public ChatNotFoundException(string message) : base(message) { }
    public ChatNotFoundException(string message, Exception innerException) : base(message, innerException) { }
}
