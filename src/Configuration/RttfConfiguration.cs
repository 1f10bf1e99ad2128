namespace ALDENO.Configuration;

/// <summary>Settings of section "RTTF": the account the bot signs in with and the proxy.</summary>
public class RttfConfiguration
{
    /// <summary>Process-wide switch, set when the direct connection fails and by the proxy check.</summary>
    public static bool UseProxy { get; set; }

    public string Login { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
    public ProxyConfiguration Proxy { get; set; } = new();

    public class ProxyConfiguration
    {
        public string Address { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
    }
}
