/*
 * Declares a notice about an account removal request, given the email and the reason.
 */
namespace ALDENO.Services.Abstractions;

public interface IEmailService
{
    Task InformAccountRemovalRequestAsync(string email, string reason);
}
