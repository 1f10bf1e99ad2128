/*
 * Declares reporting an exception to an administrator, tagged with the calling member's name,
 * which is filled in automatically.
 */
using System.Runtime.CompilerServices;

namespace ALDENO.Timers.Abstractions;

public interface ITimersHelper
{
    Task ReportErrorToAdminAsync(Exception exception, [CallerMemberName] string callerName = "");
}
