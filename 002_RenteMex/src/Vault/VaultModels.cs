using System.Text.Json.Serialization;

namespace RenteMex.Vault;

public enum AccountKind
{
    Mesh = 0,
    Hosted = 1,
}

/// <summary>Canonical endpoints.</summary>
public static class Endpoints
{
    public const string ControlUrl = "https://node2.elvito.com";
    public const string HostedApi = "https://mail.seltania.com";
    /// <summary>
    /// This version also appears in UserAgent, so the two should be changed together.
    /// </summary>
    public const string AppVersion = "0.8.1";
    public const string UserAgent = "RenteMex-Desktop/0.8.1";
}
