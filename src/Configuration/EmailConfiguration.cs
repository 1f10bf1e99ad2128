/*
 * Holds the SMTP host, credentials, sender and port, filled by configuration binding; MailKit's
 * SecureSocketOptions sets the connection's encryption and defaults to Auto.
 */
using MailKit.Security;

namespace ALDENO.Configuration;

public class EmailConfiguration
{
    public string SmtpHost { get; set; } = string.Empty;
    public int SmtpPort { get; set; }
    public string SmtpUser { get; set; } = string.Empty;
    public string SmtpPassword { get; set; } = string.Empty;
    public string Sender { get; set; } = string.Empty;
    public SecureSocketOptions SecureSocketOptions { get; set; } = SecureSocketOptions.Auto;
}
