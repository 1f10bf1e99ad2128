/*
 * Declares asynchronous sending of one composed MimeKit message.
 */
using MimeKit;

namespace ALDENO.Services.Abstractions;

public interface IEmailSender
{
    Task SendAsync(MimeMessage message);
}
