/*
 * Declares error handling: handling HTTP exceptions, a registration step, and reporting errors to
 * an administrator.
 */
using Microsoft.AspNetCore.Http;

namespace ALDENO.Services.Abstractions;

public interface IErrorReporting
{
    Task HandleHttpExceptionAsync(HttpContext context);
    void Register();
    Task ReportErrorToAdminAsync(string errorMessage, Exception exception, bool encodeMessage = true);
}
