using System.Text.Json.Serialization;

namespace RenteMex.Vault;

public enum AccountKind
{
    Mesh = 0,
    Hosted = 1,
}

/// <summary>Canonical endpoints. RENTEMEX_CONTROL_URL and RENTEMEX_HOSTED_API override them, read on every access.</summary>
public static class Endpoints
{
    public static string ControlUrl => FromEnv("RENTEMEX_CONTROL_URL", "https://node2.elvito.com");
    public static string HostedApi => FromEnv("RENTEMEX_HOSTED_API", "https://mail.seltania.com");
    private static string FromEnv(string name, string fallback)
        => Environment.GetEnvironmentVariable(name) is { } v && !string.IsNullOrWhiteSpace(v) ? v.Trim().TrimEnd('/') : fallback;
    /// <summary>
    /// This version also appears in UserAgent, so the two should be changed together.
    /// </summary>
    public const string AppVersion = "0.8.1";
    public const string UserAgent = "RenteMex-Desktop/0.8.1";
}
