/*
 * Sends an exception to the admin: logs it as critical with the caller's name and the first
 * stack-trace line, then sends an HTML text built from the same parts through IErrorReporting.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ALDENO.Services.Abstractions;
using ALDENO.Timers.Abstractions;
using System.Net;
using System.Runtime.CompilerServices;

namespace ALDENO.Timers.Core;

public class TimersHelper(ILogger<TimersHelper> _logger, IErrorReporting _errorReporting) : ITimersHelper
{
    /// <summary>
    /// callerName is filled in by the compiler, so a call from TimersBase passes
    /// InvokeInternalWithErrorReportingAsync.
    /// </summary>
    public async Task ReportErrorToAdminAsync(Exception exception, [CallerMemberName] string callerName = "")
    {
        var traceElements = exception.StackTrace?.Split(Environment.NewLine);
        // A null stack trace leaves tracePrefix null, and the Location part is then left out of
        // both texts.
        var tracePrefix = traceElements is { Length: > 0 } ? traceElements[0].Trim() : null;

        _logger.LogCritical("Unhandled exception in {className}: {error}. \nLocation: {location}", callerName, exception.Message, tracePrefix);

        // The message and the stack frame are HTML-encoded because the text is sent with HTML bold
        // tags and is not encoded again.
        var text = $"Unhandled exception in {callerName}: <b>{WebUtility.HtmlEncode(exception.Message)}</b>";

        if (tracePrefix is not null)
            text += "\n\nLocation: " + WebUtility.HtmlEncode(tracePrefix);

        await _errorReporting.ReportErrorToAdminAsync(text, exception, false);
    }
}
