namespace RenteMex.Updates;

/// <summary>A verified release that may be installed.</summary>
public sealed class DesktopReleaseOffer
{
    public string Platform { get; set; } = "";
    public string VersionName { get; set; } = "";
    public long VersionCode { get; set; }
    public string InstallerUrl { get; set; } = "";
    public long InstallerBytes { get; set; }
    /// <summary>Lowercase hex SHA-256 of the installer.</summary>
    public string Sha256 { get; set; } = "";
    public string SigningCertificateSha256 { get; set; } = "";
    public string ReleaseNotes { get; set; } = "";
    public string Urgency { get; set; } = "optional";
    public string DeliveryState { get; set; } = "active";
}

public sealed class DesktopUpdateCheck
{
    public DesktopUpdateCheckResult Result { get; set; }
    public string Detail { get; set; } = "";
    /// <summary>Set only when Result is Offer.</summary>
    public DesktopReleaseOffer? Offer { get; set; }
}

/// <summary>Where and how long the update check asks for the signed release manifest.</summary>
public static class DesktopReleaseEndpoint
{
    public static TimeSpan ControlTimeout { get; } = TimeSpan.FromSeconds(15);

    public static string ControlUrlFor(string platform) =>
        "https://updates.seltania.example/desktop/v1/release?platform=" + Uri.EscapeDataString(platform ?? "");
}
