/*
 * Declares reading the overall system status and logging a client exception with its user, stack
 * trace, device, app version and extra details.
 */
using ALDENO.Types.ApiResponses;
using Microsoft.AspNetCore.Http;

namespace ALDENO.Services.Abstractions;

public interface ISystemService
{
    Task<SystemStatusResponse> GetSystemStatusAsync();
    
    void LogException(
        int userId,
        string message,
        string stackTrace,
        string deviceInfo,
        Version appVersion,
        Dictionary<string, object> additionalInfo);
}
