namespace RenteMex.Vault;

/// <summary>The settings that sync across the account's devices in the profile.</summary>
public sealed class MailSettings
{
    public long UpdatedAt { get; set; }
    /// <summary>Keyed by lowercase alias address.</summary>
    public Dictionary<string, AliasProfile> AliasProfiles { get; set; } = new();
    /// <summary>0 (never) or 30.</summary>
    public int AutoPurgeTrashAfterDays { get; set; }
    public Vacation Vacation { get; set; } = new();
    public List<string> BlockedSenders { get; set; } = new();
    public bool ApprovedContactsOnly { get; set; }
    public List<string> ApprovedAddresses { get; set; } = new();
    public List<string> DeclinedAddresses { get; set; } = new();
    public List<MailRule> Rules { get; set; } = new();
    public List<MailTemplate> Templates { get; set; } = new();
    public bool SignatureEnabled { get; set; }
    public string SignatureHtml { get; set; } = "";
}

/// <summary>Automatic replies. A zero StartAt or EndAt leaves that side of the period open.</summary>
public sealed class Vacation
{
    public bool Enabled { get; set; }
    public long StartAt { get; set; }
    public long EndAt { get; set; }
    public string Subject { get; set; } = "Automatic reply";
    public string Html { get; set; } = "";
    public long UpdatedAt { get; set; }
    /// <summary>Sender → when the last automatic reply went to them.</summary>
    public Dictionary<string, long> LastSent { get; set; } = new();
}

public sealed class AliasProfile
{
    public string DisplayName { get; set; } = "";
    public string SignatureHtml { get; set; } = "";
    public bool SignatureEnabled { get; set; } = true;
    public bool Disposable { get; set; }
    public long UpdatedAt { get; set; }
}

public sealed class MailRule
{
    public string Id { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string FromContains { get; set; } = "";
    public string SubjectContains { get; set; } = "";
    /// <summary>"trash", "archive" or "custom:&lt;folderId&gt;".</summary>
    public string MoveTo { get; set; } = "";
}

public sealed class MailTemplate
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Html { get; set; } = "";
    public long UpdatedAt { get; set; }
}
