/*
 * Builds an HTML email telling the admin about an account removal request and passes it to
 * IEmailSender.
 */
using System.Net;
using MimeKit;
using MimeKit.Text;
using ALDENO.Configuration;
using ALDENO.Helpers;
using ALDENO.Services.Abstractions;

namespace ALDENO.Services;

internal class EmailService : IEmailService
{
    private IEmailSender _emailSender;
    private AldenoConfiguration _configuration;
    private readonly MailboxAddress _adminAddress;

    public EmailService(IEmailSender _emailSender, AldenoConfiguration _configuration)
    {
        this._emailSender = _emailSender;
        this._configuration = _configuration;
        _adminAddress = MailboxAddress.Parse("admin@mail.example");
    }

    public async Task InformAccountRemovalRequestAsync(string email, string reason)
    {
        var message = new MimeMessage();
        message.To.Add(_adminAddress);
        // Subject and body use the super admin's configured language, not the requester's.
        var translation = Helper.GetTranslation(CultureInfoHelper.GetCultureInfo(_configuration.SuperAdminLanguageCode));
        message.Subject = translation.Email_AccountRemoval_ToAdmin_Subject;
        message.Body = new TextPart(TextFormat.Html)
        {
            Text = string.Format(translation.Email_AccountRemoval_ToAdmin_Body, WebUtility.HtmlEncode(email), WebUtility.HtmlEncode(reason ?? "N/A"))
        };
        await _emailSender.SendAsync(message);
    }
}
