using System.Text.Json.Serialization;

namespace RenteMex.Vault;

/// <summary>One account as listed in registry.json.</summary>
public sealed class AccountRecord
{
    public string AccountId { get; set; } = "";
    public string MailboxId { get; set; } = "";
    public string Address { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public AccountKind Kind { get; set; }
    public string ControlUrl { get; set; } = "";
    public string HostedDomain { get; set; } = "";
    public string HostedApi { get; set; } = "";
    public string VaultPath { get; set; } = "";
    public DateTimeOffset AddedAt { get; set; }
}

public sealed class MailMessage
{
    public string Id { get; set; } = "";
    public string ThreadId { get; set; } = "";
    public string FromAddress { get; set; } = "";
    public string FromName { get; set; } = "";
    public List<string> To { get; set; } = new();
    public List<string> Cc { get; set; } = new();
    public List<string> Bcc { get; set; } = new();
    public string Subject { get; set; } = "";
    public string Text { get; set; } = "";
    public string Html { get; set; } = "";
    /// <summary>"inbox", "sent", or a category folder the message was filed under.</summary>
    public string Folder { get; set; } = "inbox";
    public string ReceivedAs { get; set; } = "";
    public string Status { get; set; } = "";
    public string ListUnsubscribe { get; set; } = "";
    public bool Outgoing { get; set; }
    public bool Unread { get; set; }
    public bool Starred { get; set; }
    public bool Archived { get; set; }
    public bool Trash { get; set; }
    public bool Junk { get; set; }
    public bool Request { get; set; }
    public bool Muted { get; set; }
    public long SnoozedUntil { get; set; }
    public long CreatedAt { get; set; }
    public long PlacementAt { get; set; }
    public string CustomFolderId { get; set; } = "";
    public List<string> CustomFolderIds { get; set; } = new();
    public Dictionary<string, long> LabelAt { get; set; } = new();
    public Dictionary<string, long> LabelGoneAt { get; set; } = new();
    public List<MailAttachment> Attachments { get; set; } = new();
    public CalendarInvitation? CalendarInvitation { get; set; }
    /// <summary>Recipient address → "delivered" or "read".</summary>
    public Dictionary<string, string> RecipientStates { get; set; } = new();

    /// <summary>The conversation this message groups into: its thread id, else its own id.</summary>
    [JsonIgnore]
    public string ThreadKey => string.IsNullOrEmpty(ThreadId) ? Id : ThreadId;

    /// <summary>Folder membership from this message's own flags. It follows the same order as
    /// MailSession.VisibleWithFlags, which uses it when no newer thread placement applies.</summary>
    public bool VisibleIn(string folder, long now)
    {
        // The checks run in priority order: trash, then requests, junk, archive. Reordering
        // changes which folder wins. A message that is both Junk and Archived shows in junk only.
        if (folder == "drafts") return false;
        if (folder == "trash") return Trash;
        if (Trash) return false;
        if (folder == "requests") return Request;
        // A request still shows in sent, scheduled and starred, and nowhere else but requests.
        if (Request && folder != "sent" && folder != "scheduled" && folder != "starred") return false;
        if (folder == "junk") return Junk;
        if (Junk) return false;
        if (folder == "archive") return Archived;
        // Archived mail stays in starred, sent and scheduled. It leaves the inbox, unread,
        // categories, snoozed and custom folders.
        if (Archived && folder is not ("starred" or "sent" or "scheduled")) return false;
        // SnoozedUntil equal to now counts as not snoozed. Snoozed mail is hidden from custom
        // folders too, since that check comes first. folder[7..] drops the 7-character "custom:"
        // prefix. Unread skips mail whose primary CustomFolderId is set, but not mail listed only
        // in CustomFolderIds.
        return folder switch
        {
            "starred" => Starred,
            "unread" => Unread && !Outgoing && SnoozedUntil <= now && string.IsNullOrEmpty(CustomFolderId),
            "scheduled" => Outgoing && Status == "scheduled",
            "sent" => Outgoing && Status != "scheduled",
            "snoozed" => SnoozedUntil > now,
            _ when SnoozedUntil > now => false,
            _ when folder.StartsWith("custom:", StringComparison.Ordinal)
                => CustomFolderId == folder[7..] || CustomFolderIds.Contains(folder[7..]),
            // The inbox holds every category; a category folder holds only its own mail.
            _ => !Outgoing && string.IsNullOrEmpty(CustomFolderId) && (folder == "inbox" || folder == Folder),
        };
    }
}

public sealed class MailAttachment
{
    public string Id { get; set; } = "";
    public string TransferId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public long Size { get; set; }
    /// <summary>Lowercase hex SHA-256 of the whole file.</summary>
    public string Hash { get; set; } = "";
    /// <summary>"inline" or "chunked".</summary>
    public string Mode { get; set; } = "";
    /// <summary>"source", "receiving" or "received".</summary>
    public string State { get; set; } = "";
    public string DataB64 { get; set; } = "";
    public string LocalPath { get; set; } = "";
    public string OpenUrl { get; set; } = "";
    public int ChunkSize { get; set; }
    public int TotalChunks { get; set; }
    public Dictionary<int, string> Chunks { get; set; } = new();

    /// <summary>
    /// Derived from DataB64 and not serialized.
    /// </summary>
    [JsonIgnore]
    public bool HasInline => !string.IsNullOrEmpty(DataB64);
}

/// <summary>The messages of one thread, oldest first.</summary>
public sealed class MailConversation
{
    public string ThreadId { get; private init; } = "";
    public IReadOnlyList<MailMessage> Messages { get; private init; } = [];
    /// <summary>
    /// Latest, SortAt and Preview throw on an empty Messages list.
    /// </summary>
    public MailMessage Latest => Messages[^1];
    public int Count => Messages.Count;
    public long SortAt => Latest.CreatedAt;
    public bool Unread => Messages.Any(m => m.Unread);
    public bool Starred => Messages.Any(m => m.Starred);
    /// <summary>
    /// The newest non-empty subject, so a reply with a blank subject keeps the thread's title.
    /// </summary>
    public string Subject => Messages.LastOrDefault(m => m.Subject.Length > 0)?.Subject ?? "";
    /// <summary>The distinct senders, in the order they first wrote.</summary>
    public string FromLine => string.Join(", ", Messages
        .Select(m => string.IsNullOrWhiteSpace(m.FromName) ? m.FromAddress : m.FromName)
        .Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
    public string Preview
    {
        get
        {
            // A null separator splits on any whitespace. Runs of spaces and newlines collapse to
            // single spaces before the 160-character cut.
            var text = string.Join(' ', HtmlText.FullText(Latest).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            return text.Length > 160 ? text[..160] : text;
        }
    }
    /// <summary>The address the newest message that names one was received at.</summary>
    public string AliasChip => Messages.LastOrDefault(m => m.ReceivedAs.Length > 0)?.ReceivedAs ?? "";

    /// <summary>Needs at least one message.</summary>
    public static MailConversation From(IEnumerable<MailMessage> messages)
    {
        // OrderBy is stable. Messages with equal CreatedAt keep their input order, and the last of
        // them becomes Latest.
        var ordered = messages.OrderBy(m => m.CreatedAt).ToList();
        // An empty input throws here. The thread id comes from the newest message.
        return new MailConversation { ThreadId = ordered[^1].ThreadKey, Messages = ordered };
    }
}

public sealed class MailDraft
{
    public string Id { get; set; } = "";
    public string ThreadId { get; set; } = "";
    public string From { get; set; } = "";
    /// <summary>Comma-separated, as typed.</summary>
    public string To { get; set; } = "";
    public string Cc { get; set; } = "";
    public string Bcc { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Html { get; set; } = "";
    public string OriginDeviceId { get; set; } = "";
    public long SendAt { get; set; }
    public long UpdatedAt { get; set; }
    public List<MailAttachment> Attachments { get; set; } = new();
}

/// <summary>A user label ("folder_…").</summary>
public sealed class MailFolder
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
}

public sealed class MailContact
{
    public string Id { get; set; } = "";
    public string Address { get; set; } = "";
    public string Name { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string Company { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Notes { get; set; } = "";
    public long UpdatedAt { get; set; }

    /// <summary>The same value as Name, under the name the sync JSON uses.</summary>
    [JsonIgnore]
    public string DisplayName { get => Name; set => Name = value; }
}

/// <summary>Counts what one contact harvest added.</summary>
public struct ContactTally
{
    /// <summary>
    /// As a struct it is copied on assignment and by-value passing. Counts added to a copy are lost
    /// unless it is passed by ref or returned.
    /// </summary>
    public int Added;
}

public sealed class MailAlias
{
    public string Address { get; set; } = "";
    public string LocalPart { get; set; } = "";
    public string Status { get; set; } = "active";
    public string DisplayName { get; set; } = "";
    public long CreatedAt { get; set; }
}

/// <summary>An iTIP invitation carried by a message.</summary>
public sealed class CalendarInvitation
{
    public string? Ics { get; set; }
    /// <summary>REQUEST, REPLY or CANCEL.</summary>
    public string? Method { get; set; }
    public string? Filename { get; set; }
}
