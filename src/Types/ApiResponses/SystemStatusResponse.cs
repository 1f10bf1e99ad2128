/*
 * Status report on environment, version and database, with a proxy flag and creation time.
 */
using ALDENO.Configuration;

namespace ALDENO.Types.ApiResponses;

public class SystemStatusResponse
{
    public required string EnvironmentName { get; set; }
    public required string Version { get; set; }
    public required string DatabaseStatus { get; set; }
    /// <summary>
    /// Defaults to RttfConfiguration.UseProxy as read at construction.
    /// </summary>
    public bool UseRttfProxy { get; set; } = RttfConfiguration.UseProxy;
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}
