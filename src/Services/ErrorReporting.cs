/*
 * Reports failures to the super admin over Telegram and logs them. Register hooks the process-wide
 * unhandled and unobserved-task exception events. HandleHttpExceptionAsync serves the HTTP
 * pipeline, reporting first and then writing a JSON 500 body. All three paths funnel into
 * ReportErrorToAdminAsync and catch any failure to report, so a reporting error is only logged.
 */
using Telegram.Bot;
using Telegram.Bot.Types.Enums;
using System.Web;
using ALDENO.Configuration;
using ALDENO.Extensions;
using ALDENO.Types.ApiResponses;
using ALDENO.Services.Abstractions;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using System.Text.Json;

namespace ALDENO.Services;

public class ErrorReporting : IErrorReporting
{
    private ILogger<ErrorReporting> _logger;
    private AldenoConfiguration _configuration;
    private ITelegramBotClient _botClient;

    public ErrorReporting(ILogger<ErrorReporting> _logger, AldenoConfiguration _configuration, ITelegramBotClient _botClient)
    {
        this._logger = _logger;
        this._configuration = _configuration;
        this._botClient = _botClient;
    }

    /// <summary>
    /// Each call adds another pair of handlers, so calling it twice reports every exception twice.
    /// </summary>
    public void Register()
    {
        AppDomain.CurrentDomain.UnhandledException += async (sender, eventArgs) =>
        {
            _logger.LogCritical(eventArgs.ExceptionObject as Exception, "Unhandled exception occurred.");
            try
            {
                string errorMessage = (eventArgs.ExceptionObject as Exception)?.Message ?? "Unknown unhandled exception";
                await ReportErrorToAdminAsync(errorMessage, eventArgs.ExceptionObject as Exception);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to report unhandled exception to admin.");
            }
        };

        TaskScheduler.UnobservedTaskException += async (sender, eventArgs) =>
        {
            _logger.LogCritical(eventArgs.Exception, "Unobserved task exception occurred.");
            try
            {
                var errorMessage = eventArgs.Exception.Message ?? "Unknown unobserved task exception";
                await ReportErrorToAdminAsync(errorMessage, eventArgs.Exception);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to report unobserved task exception to admin.");
            }
            // Runs after the reporting attempt whether it succeeded or not, marking the task
            // exception as observed.
            eventArgs.SetObserved();
        };
    }

    public async Task HandleHttpExceptionAsync(HttpContext context)
    {
        // The feature is present only when the exception handler middleware runs this. Otherwise
        // ex is null and a generic message is reported.
        var ex = context.Features.Get<IExceptionHandlerPathFeature>()?.Error;
        _logger.LogCritical(ex, "Unhandled exception in HTTP pipeline.");
        try
        {
            string errorMessage = ex?.Message ?? "Unknown unhandled exception";
            await ReportErrorToAdminAsync(errorMessage, ex);
        }
        catch (Exception ex2)
        {
            _logger.LogError(ex2, "Failed to report unhandled exception to admin.");
        }

        // The client always gets the same generic detail, so exception text never reaches the
        // response body.
        await WriteErrorResponse(context, ErrorCode.Exception, "Internal Server Error", "An unexpected error occurred.", 500);
    }

    private static async Task WriteErrorResponse(HttpContext context, ErrorCode code, string title, string detail, int status)
    {
        context.Response.ContentType = "application/json";
        context.Response.StatusCode = status;

        var error = new ErrorResponse
        {
            ErrorCode = code,
            Title = title,
            Detail = detail,
            Status = status
        };

        string json = JsonSerializer.Serialize(error);
        await context.Response.WriteAsync(json);
    }

    public async Task ReportErrorToAdminAsync(string errorMessage, Exception? exception, bool encodeMessage = true)
    {
        // Callers that pass markup of their own have encoded the message and pass encodeMessage false.
        var errorMessageEncoded = encodeMessage ? HttpUtility.HtmlEncode(errorMessage) : errorMessage;
        // Encoding the exception object encodes its full string form, including the stack trace.
        var exceptionEncoded = exception is null ? null : HttpUtility.HtmlEncode(exception);

        var message = exception is null ? errorMessageEncoded : errorMessageEncoded + "\n\n<pre>" + exceptionEncoded + "</pre>";

        // For example, if the pre-wrapped text is over the limit, it is rebuilt without the pre
        // tags. If it is still too long, it is sent divided below.
        if (message.Length > AldenoConfiguration.MaxMessageLength && exception is not null)
        {
            message = errorMessageEncoded + "\n\n" + exceptionEncoded;
        }

        try
        {
            if (message.Length > AldenoConfiguration.MaxMessageLength)
            {
                await _botClient.SendTextMessageDivided(_configuration.SuperAdmin, message, parseMode: ParseMode.Html);
            }
            else
            {
                await _botClient.SendMessage(_configuration.SuperAdmin, message, parseMode: ParseMode.Html);
            }
        }
        catch (Exception reportException)
        {
            // Only the reporting failure's message is logged here. The original exception was
            // already logged by the caller.
            _logger.LogCritical("Unable to report error: {ErrorMessage}", reportException.Message);
        }
    }
}
