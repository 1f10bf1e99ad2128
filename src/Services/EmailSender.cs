/*
 * Sends MIME messages through SMTP using settings copied from EmailConfiguration at construction.
 * Each send opens a new connection, authenticates, sends and disconnects.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using ALDENO.Configuration;
using ALDENO.Services.Abstractions;

namespace ALDENO.Services;

internal class EmailSender : IEmailSender
{
    private readonly string _smtpHost;
    private readonly int _smtpPort;
    private readonly string _smtpUser;
    private readonly string _smtpPassword;
    private readonly MailboxAddress _sender;
    private readonly SecureSocketOptions _secureSocketOptions;

    public EmailSender(EmailConfiguration emailConfig)
    {
        _smtpHost = emailConfig.SmtpHost;
        _smtpPort = emailConfig.SmtpPort;
        _smtpUser = emailConfig.SmtpUser;
        _smtpPassword = emailConfig.SmtpPassword;
        // Parse throws for a malformed sender string, so a bad setting fails when the object is
        // built rather than on first send.
        _sender = MailboxAddress.Parse(emailConfig.Sender);
        _secureSocketOptions = emailConfig.SecureSocketOptions;
    }

    public async Task SendAsync(MimeMessage message)
    {
        // Replaces any Sender already set on the message.
        message.Sender = _sender;
        using var client = new SmtpClient();
        await client.ConnectAsync(_smtpHost, _smtpPort, _secureSocketOptions);
        await client.AuthenticateAsync(_smtpUser, _smtpPassword);
        await client.SendAsync(message);
        // The using declaration disposes the client even if connecting, authenticating or sending
        // throws first.
        await client.DisconnectAsync(true);
    }
}
