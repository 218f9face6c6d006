/*
 * Helpers for the mail session, and most of them convert between the server's JSON and local
 * models. FromRemote turns a remote JSON object into a MailMessage, using ParseAttachments,
 * StringList, LongMap and ExtractUnsubscribe. Outgoing attachments come from AttachmentFromFile or
 * a caller's list: PrepareAttachments clones and normalises them and AttachmentArray serialises
 * them. AttachGotConfirmAsync, SaveTemplate and HarvestContact change the shared Store, and some
 * of them then queue a sync or raise Changed. TryMarkPushSeen keeps a bounded record of push ids,
 * shared under _pushSeenLock.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using RenteMex.Crypto;
using RenteMex.Protocol;
using RenteMex.Vault;
using System.Text.Json.Nodes;

namespace RenteMex.Session;

public sealed partial class MailSession
{
/// <summary>
/// Asks the control server for a confirm link, then appends matching HTML and plain-text footers to
/// both the outgoing payload and the local message and persists the message. It mutates the
/// payload, so it only has an effect before that payload is sent. The requester address falls back
/// to the session's Address when the message has no sender address. When the reply has no url, it
/// throws with the server's error text and nothing is appended or saved.
/// </summary>
private async Task AttachGotConfirmAsync(JsonObject payload, MailMessage message, string recipientEmail, CancellationToken ct)
{
    // Optional confirm-back: the mailer issues a link the recipient can use
    // to confirm that this mail arrived.
    var got = await HttpJson.PostAsync(Record.ControlUrl, "/mail/v1/got", new JsonObject
    {
        ["recipientEmail"] = recipientEmail,
        ["subject"] = message.Subject ?? "",
        ["threadId"] = message.ThreadId ?? "",
        ["messageId"] = message.Id ?? "",
        ["requesterAddress"] = string.IsNullOrWhiteSpace(message.FromAddress) ? Address : message.FromAddress,
        ["requesterAccountId"] = AccountId,
        ["requesterMailboxId"] = Profile["mailboxId"]?.ToString() ?? ""
    }, null, ct);
    // A missing and an empty url are treated alike; both lead to the throw below.
    var url = got["url"]?.ToString() ?? "";
    if (string.IsNullOrEmpty(url)) throw new SeltaniaException(got["error"]?.ToString() ?? "Could not add the confirm link.");
    // The name shown falls back from FromName to FromAddress to "the sender", skipping blank
    // values.
    var requesterName = string.IsNullOrWhiteSpace(message.FromName) ? (string.IsNullOrWhiteSpace(message.FromAddress) ? "the sender" : message.FromAddress) : message.FromName;
    // The name and url are HTML-encoded before they are spliced into markup, so quotes or angle
    // brackets cannot end the href attribute or inject tags. The text footer below uses the raw
    // values.
    var safeName = WebUtility.HtmlEncode(requesterName);
    var safeUrl = WebUtility.HtmlEncode(url);
    // Compact, left-aligned, subtle footer.
    var footer =
        "<table role=\"presentation\" width=\"100%\" border=\"0\" cellpadding=\"0\" cellspacing=\"0\" style=\"border-collapse:collapse;margin:10px 0 0 0\">" +
        "<tr><td height=\"8\" style=\"font-size:8px;line-height:8px;border-top:1px solid #e4ece7\">&nbsp;</td></tr>" +
        "<tr><td align=\"left\" style=\"padding:6px 0 4px 0\"><font color=\"#8a9b93\" face=\"Arial, Helvetica, sans-serif\" size=\"1\">Optional · " + safeName + " asked you to confirm</font></td></tr>" +
        "<tr><td align=\"left\"><table role=\"presentation\" border=\"0\" cellpadding=\"0\" cellspacing=\"0\" bgcolor=\"#1f7a4c\" style=\"border-collapse:collapse;background:#1f7a4c\"><tr><td bgcolor=\"#1f7a4c\" align=\"center\" style=\"background:#1f7a4c;padding:4px 10px\"><a href=\"" + safeUrl + "\" style=\"color:#ffffff;font-weight:700;text-decoration:none;font-size:11px;font-family:Arial, Helvetica, sans-serif\"><font color=\"#ffffff\" face=\"Arial, Helvetica, sans-serif\" size=\"1\"><b>Confirm</b></font></a></td></tr></table></td></tr></table>";
    var textFooter = "\n\n---\nOptional — if you want " + requesterName + " to know this arrived:\nConfirm you got this: " + url + "\n";
    // A missing body is treated as empty, so the footer alone becomes the body.
    payload["html"] = (payload["html"]?.ToString() ?? "") + footer;
    payload["text"] = (payload["text"]?.ToString() ?? "") + textFooter;
    // Keep the local copy identical to what is sent.
    message.Html = (message.Html ?? "") + footer;
    message.Text = (message.Text ?? "") + textFooter;
    // Upsert and Save run after both bodies change, so the stored copy includes the footer.
    Store.Upsert(message);
    Store.Save();
}


    /// <summary>
    /// Accepts several alternative key names per field, and the first key present wins even if its
    /// value is an empty string. A non-empty folder argument of "archive", "trash" or "junk" forces
    /// the matching flag to true. A message without an id gets a new random id, so mapping the same
    /// id-less object twice gives two different ids.
    /// </summary>
    private static MailMessage FromRemote(JsonObject remote, string folder)
    {
        // A message counts as outgoing if either the outgoing flag or direction "outgoing" says
        // so.
        var outgoing = SeltaniaCrypto.Flag(remote["outgoing"]) || (remote["direction"]?.ToString() ?? "") == "outgoing";
        // Html falls back to the plain text as its last choice, so a text-only message gets its
        // text in Html as well. Unread is never true for outgoing mail. An explicit unread key
        // wins, and otherwise a readAt of 0 means unread. CreatedAt defaults to the current time.
        // ReceivedAs, unlike the other fields, also skips an empty value before falling back to
        // visibleTo.
        return new MailMessage
        {
            Id = remote["id"]?.ToString() ?? $"mail_{SeltaniaCrypto.RandomId(12)}",
            ThreadId = remote["threadId"]?.ToString() ?? remote["thread"]?.ToString() ?? remote["conversationId"]?.ToString() ?? remote["thread_id"]?.ToString() ?? "",
            FromAddress = remote["senderAddress"]?.ToString() ?? remote["from"]?.ToString() ?? remote["fromAddress"]?.ToString() ?? "",
            FromName = remote["senderName"]?.ToString() ?? remote["fromName"]?.ToString() ?? "",
            To = StringList(remote["to"]),
            Cc = StringList(remote["cc"]),
            Bcc = StringList(remote["bcc"]),
            Subject = remote["subject"]?.ToString() ?? "",
            Text = remote["text"]?.ToString() ?? remote["plain"]?.ToString() ?? remote["bodyText"]?.ToString() ?? "",
            Html = remote["html"]?.ToString() ?? remote["bodyHtml"]?.ToString() ?? remote["body"]?.ToString() ?? remote["text"]?.ToString() ?? "",
            Outgoing = outgoing,
            Unread = !outgoing && (remote.ContainsKey("unread") ? (SeltaniaCrypto.Flag(remote["unread"])) : (SeltaniaCrypto.Long(remote["readAt"]) == 0L)),
            Starred = SeltaniaCrypto.Flag(remote["starred"]),
            Archived = SeltaniaCrypto.Flag(remote["archive"]) || folder == "archive",
            Trash = SeltaniaCrypto.Flag(remote["trash"]) || folder == "trash",
            Junk = SeltaniaCrypto.Flag(remote["junk"]) || folder == "junk",
            Request = SeltaniaCrypto.Flag(remote["request"]),
            SnoozedUntil = SeltaniaCrypto.Long(remote["snoozedUntil"]),
            Folder = folder,
            CreatedAt = SeltaniaCrypto.Long(remote["createdAt"], DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
            PlacementAt = SeltaniaCrypto.Long(remote["placementAt"]),
            ReceivedAs = remote["receivedAs"]?.ToString() is { Length: > 0 } receivedAs ? receivedAs : remote["visibleTo"]?.ToString() ?? "",
            Status = remote["status"]?.ToString() ?? "sent",
            Attachments = ParseAttachments(remote["attachments"]),
            ListUnsubscribe = ExtractUnsubscribe(remote),
            CustomFolderId = remote["customFolderId"]?.ToString() ?? "",
            CustomFolderIds = StringList(remote["customFolderIds"]),
            LabelGoneAt = LongMap(remote["labelGoneAt"]),
            LabelAt = LongMap(remote["labelAt"]),
	                    CalendarInvitation = InvitationFromRemote(remote),
        };
    }

    /// <summary>Best-effort unsubscribe target: explicit
    /// header/json field first, else sniff the body for an "unsubscribe"
    /// link.</summary>
    public static string ExtractUnsubscribe(JsonObject remote)
    {
        // Only the listUnsubscribe or list_unsubscribe fields count here; a value is trimmed
        // before it is returned.
        var direct = remote["listUnsubscribe"]?.ToString() ?? remote["list_unsubscribe"]?.ToString() ?? "";
        if (!string.IsNullOrWhiteSpace(direct)) return direct.Trim();
        // Only the HTML body is searched; the plain text is not.
        var body = remote["html"]?.ToString() ?? "";
        // Takes the first http or https URL with "unsubscribe" anywhere in it, ignoring case. The
        // URL ends at whitespace, a quote or an angle bracket.
        var match = System.Text.RegularExpressions.Regex.Match(
            body, @"https?://[^\s""'<>]*unsubscribe[^\s""'<>]*", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (match.Success) return match.Value;
        // Group 0 is the whole match, so the returned mailto target keeps its "mailto:" prefix. An
        // empty string means nothing was found.
        match = System.Text.RegularExpressions.Regex.Match(
            body, @"mailto:([^\s""'<>]+unsubscribe[^\s""'<>]*)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[0].Value : "";
    }


/// <summary>Publish a template (new or edited) to the account profile.</summary>
public void SaveTemplate(MailTemplate template)
{
    // A template without an id is treated as new and gets a fresh "tpl_" id.
    if (string.IsNullOrEmpty(template.Id)) template.Id = "tpl_" + SeltaniaCrypto.RandomId(12);
    template.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    var list = Store.Settings.Templates;
    // A template with the same id replaces the old one in place; otherwise it is appended.
    var idx = list.FindIndex(t => t.Id == template.Id);
    if (idx >= 0) list[idx] = template; else list.Add(template);
    // The settings timestamp is set to the template's stamp, so both carry the same value.
    Store.Settings.UpdatedAt = template.UpdatedAt;
    Store.Save();
    QueueProfileSync();
    Raise();
}


/// <summary>
/// Reads the whole file into memory, and it rejects files over 26214400 bytes (25 × 1024 × 1024).
/// Files up to 36 KB (36864 bytes) carry their content as base64; larger ones are "chunked" with no
/// inline data. The hash is lowercase hex SHA-256 of the full content. Example: 100000 bytes is
/// chunked, with ceil(100000 / 20480) = 5 chunks. Example: 30000 bytes is inline, with ceil(30000 /
/// 32768) = 1 chunk. An empty file still reports 1 chunk.
/// </summary>
public static MailAttachment AttachmentFromFile(string path)
{
    var file = new FileInfo(path);
    if (!file.Exists) throw new SeltaniaException("That file is gone.");
    if (file.Length > 26214400L) throw new SeltaniaException("Files over 25 MB stay on this device — attach something smaller.");
    var data = File.ReadAllBytes(file.FullName);
    var inline = data.Length <= 1024 * 36;
    return new MailAttachment
    {
        Id = $"att_{SeltaniaCrypto.RandomId(12)}",
        TransferId = $"xfer_{SeltaniaCrypto.RandomId(12)}",
        Name = file.Name,
        Type = GuessType(file.Name),
        Size = data.Length,
        Hash = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant(),
        Mode = inline ? "inline" : "chunked",
        DataB64 = inline ? Convert.ToBase64String(data) : "",
        // Inline files use 32 KB chunks, larger files are sent in 20 KB chunks.
        ChunkSize = inline ? 1024 * 32 : 1024 * 20,
        TotalChunks = Math.Max(1, (int)Math.Ceiling(data.Length / (double)(inline ? 1024 * 32 : 1024 * 20))),
        LocalPath = file.FullName,
        State = "source",
    };
}

private static List<MailAttachment> PrepareAttachments(IEnumerable<MailAttachment>? attachments)
{
    // Works on clones, so the caller's objects stay unchanged. An attachment with no inline data,
    // local path or open URL is dropped. The limit of 8 applies after that filter.
    var prepared = (attachments ?? Array.Empty<MailAttachment>())
        .Select(CloneAttachment)
        .Where(a => a.HasInline || !string.IsNullOrEmpty(a.LocalPath) || !string.IsNullOrEmpty(a.OpenUrl))
        .Take(8)
        .ToList();
    foreach (var att in prepared)
    {
        if (string.IsNullOrEmpty(att.Id)) att.Id = $"att_{SeltaniaCrypto.RandomId(12)}";
        // When the size is unknown, it is taken from the decoded length of the inline data.
        if (att.Size <= 0L && att.HasInline)
        {
            // The size stays unknown when the inline data is not valid base64.
            try { att.Size = Convert.FromBase64String(att.DataB64).Length; } catch { }
        }
        // Mode and chunk size are reset here whatever the caller set; the chunk size is the 20 KB
        // the mail and chat chunk senders use, so the total announced here matches theirs.
        att.Mode = att.HasInline ? "inline" : "chunked";
        att.ChunkSize = 1024 * 20;
        // An unknown size (0) still yields one chunk. Example: 100000 bytes gives ceil(100000 /
        // 20480) = 5 chunks.
        att.TotalChunks = Math.Max(1, (int)Math.Ceiling(Math.Max(1L, att.Size) / (double)(1024 * 20)));
    }
    return prepared;
}

/// <summary>
/// LocalPath, TransferId and State are left out, so local file paths never go into the JSON.
/// </summary>
private static JsonArray AttachmentArray(IEnumerable<MailAttachment> attachments)
{
    var array = new JsonArray();
    foreach (var att in attachments)
    {
        array.Add(new JsonObject
        {
            ["id"] = att.Id,
            ["name"] = att.Name,
            ["type"] = att.Type,
            ["size"] = att.Size,
            ["hash"] = att.Hash,
            ["mode"] = att.Mode,
            ["dataB64"] = att.DataB64,
            ["chunkSize"] = att.ChunkSize,
            ["totalChunks"] = att.TotalChunks,
            ["openUrl"] = att.OpenUrl
        });
    }
    return array;
}

/// <summary>
/// Returns an empty list for anything that is not a JSON array, and it skips array items that are
/// not objects. Mode, when missing, is "inline" if dataB64 is non-empty and "chunked" otherwise.
/// ChunkSize defaults to 32 KB. OpenUrl falls back to a "url" key.
/// </summary>
private static List<MailAttachment> ParseAttachments(JsonNode? node)
{
    var list = new List<MailAttachment>();
    if (node is not JsonArray array) return list;
    foreach (var item in array.OfType<JsonObject>())
    {
        list.Add(new MailAttachment
        {
            Id = item["id"]?.ToString() ?? $"att_{SeltaniaCrypto.RandomId(8)}",
            Name = item["name"]?.ToString() ?? "file",
            Type = item["type"]?.ToString() ?? "application/octet-stream",
            Size = SeltaniaCrypto.Long(item["size"]),
            Hash = item["hash"]?.ToString() ?? "",
            Mode = item["mode"]?.ToString() ?? (string.IsNullOrEmpty(item["dataB64"]?.ToString()) ? "chunked" : "inline"),
            DataB64 = item["dataB64"]?.ToString() ?? "",
            ChunkSize = (int)SeltaniaCrypto.Long(item["chunkSize"], 1024 * 32),
            TotalChunks = (int)SeltaniaCrypto.Long(item["totalChunks"]),
            OpenUrl = item["openUrl"]?.ToString() ?? item["url"]?.ToString() ?? "",
        });
    }
    return list;
}

/// <summary>
/// Copies each field by hand. A field of MailAttachment that is not listed here is lost in
/// PrepareAttachments, which works only on clones.
/// </summary>
private static MailAttachment CloneAttachment(MailAttachment att) => new()
{
    Id = att.Id,
    Name = att.Name,
    Type = att.Type,
    Size = att.Size,
    Hash = att.Hash,
    Mode = att.Mode,
    DataB64 = att.DataB64,
    ChunkSize = att.ChunkSize,
    TotalChunks = att.TotalChunks,
    OpenUrl = att.OpenUrl,
    LocalPath = att.LocalPath,
    TransferId = att.TransferId,
    State = att.State,
};

/// <summary>
/// An empty or blank query matches every message. The prefixes from:, subject:, to: and
/// has:attachment are checked in that order and ignore case. The text after a prefix is trimmed and
/// matched as a substring. For example, "from: news" matches any sender address or name containing
/// "news". Without a prefix, the query is searched in the subject, sender, To list, text and
/// tag-stripped HTML, and in attachment names.
/// </summary>
private bool MatchesSearch(MailMessage message)
{
    var q = (Search ?? "").Trim();
    if (q.Length == 0) return true;
    var all = string.Join('\n', message.Subject, message.FromName, message.FromAddress, string.Join(' ', message.To), message.Text, HtmlText.Strip(message.Html));
    if (q.StartsWith("from:", StringComparison.OrdinalIgnoreCase)) return (message.FromAddress + " " + message.FromName).Contains(q[5..].Trim(), StringComparison.OrdinalIgnoreCase);
    if (q.StartsWith("subject:", StringComparison.OrdinalIgnoreCase)) return message.Subject.Contains(q[8..].Trim(), StringComparison.OrdinalIgnoreCase);
    // Only the To list is searched; Cc and Bcc are not.
    if (q.StartsWith("to:", StringComparison.OrdinalIgnoreCase)) return message.To.Any(a => a.Contains(q[3..].Trim(), StringComparison.OrdinalIgnoreCase));
    if (q.StartsWith("has:attachment", StringComparison.OrdinalIgnoreCase)) return message.Attachments.Count > 0;
    return all.Contains(q, StringComparison.OrdinalIgnoreCase) || message.Attachments.Any(a => a.Name.Contains(q, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Both raisers are no-ops when nothing is subscribed.
/// </summary>
private void Raise() { Changed?.Invoke(this, EventArgs.Empty); }
private void RaiseStatus() { StatusChanged?.Invoke(this, EventArgs.Empty); }

/// <summary>
/// Built-in folder names and their common alternative spellings, compared without regard to case.
/// </summary>
private static readonly HashSet<string> ReservedFolderNames = new(StringComparer.OrdinalIgnoreCase)
{
    "inbox", "sent", "sent items", "drafts", "trash", "deleted items", "unread", "scheduled", "outbox", "starred", "flagged",
    "snoozed", "archive", "junk", "junk email", "favorites", "folders"
};

// Returns true if this is a NEW push id (not a replay).
private bool TryMarkPushSeen(string id)
{
    // Keeps at most the 512 most recent ids in arrival order. A repeated id is moved to the end,
    // so it stays longest, and it reports false as a replay. A new id first evicts the oldest
    // entry when the 512 limit is reached.
    lock (_pushSeenLock)
    {
        if (_pushSeen.Remove(id)) { _pushSeen.AddLast(id); return false; }
        if (_pushSeen.Count >= 512) _pushSeen.RemoveFirst();
        _pushSeen.AddLast(id);
        return true;
    }
}

private void HarvestContact(string address, string name, ref ContactTally tally)
{
    // Addresses are keyed trimmed and lowercased, so case variants count as one contact.
    var key = (address ?? "").Trim().ToLowerInvariant();
    // Anything without an "@" is ignored, and so are the session's own address and any address
    // already in Store.Contacts.
    if (key.Length == 0 || !key.Contains('@')) return;
    if (key.Equals(Address, StringComparison.OrdinalIgnoreCase)) return;
    if (Store.Contacts.Any(c => c.Address.Equals(key, StringComparison.OrdinalIgnoreCase))) return;
    // Add-if-missing only; the new contact is queued for sync as well.
    var contact = new MailContact { Address = key, Name = (name ?? "").Trim(), UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
    Store.Contacts.Add(contact);
    // The tally is passed by ref, so the caller sees the count of added contacts.
    tally.Added++;
    // Only new contacts are queued, and the name is never updated for existing ones.
    QueueSync("mail-sync-contact", new JsonObject { ["contact"] = new JsonObject
    {
        ["address"] = contact.Address, ["displayName"] = contact.Name, ["firstName"] = contact.FirstName,
        ["lastName"] = contact.LastName, ["nickname"] = contact.Nickname, ["company"] = contact.Company,
        ["phone"] = contact.Phone, ["notes"] = contact.Notes, ["updatedAt"] = contact.UpdatedAt
    } }, "live", null);
}

    /// <summary>
    /// Maps by lowercased extension only; any unknown extension, or none, gives
    /// application/octet-stream.
    /// </summary>
    private static string GuessType(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".pdf" => "application/pdf",
        ".txt" => "text/plain",
        ".html" => "text/html",
        ".ics" => "text/calendar",
        ".zip" => "application/zip",
        _ => "application/octet-stream",
    };

    // Split, normalise and de-duplicate recipients, skipping excluded ones.
    private static List<string> NormalizeRecipients(IEnumerable<string> raw, IEnumerable<string>? exclude = null)
    {
        // Excluded addresses are compared case-insensitively against the normalised form.
        var skip = new HashSet<string>(exclude ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var resolved = new List<string>();
        foreach (var piece in raw.SelectMany(value => value.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)))
        {
            var normalized = SeltaniaCrypto.NormalizeMailAddress(piece);
            // When the first normaliser gives nothing, the second is tried; a piece neither
            // accepts is dropped.
            if (string.IsNullOrEmpty(normalized)) normalized = SeltaniaCrypto.NormalizeInternetAddress(piece);
            // Duplicates are removed case-insensitively, and the first occurrence keeps its place
            // in the order.
            if (!string.IsNullOrEmpty(normalized) && !skip.Contains(normalized) && !resolved.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                resolved.Add(normalized);
        }
        return resolved;
    }


    private static JsonArray ToArray(IEnumerable<string> items) { var array = new JsonArray(); foreach (var item in items) array.Add(item); return array; }

    /// <summary>
    /// An array gives its non-empty string items. A single scalar value gives a one-item list
    /// unless it is blank. Null or an object gives an empty list.
    /// </summary>
    private static List<string> StringList(JsonNode? node) => node is JsonArray array ? array.Select(x => x?.ToString() ?? "").Where(s => s.Length > 0).ToList() : node is JsonValue ? (node.ToString() is var raw && !string.IsNullOrWhiteSpace(raw) ? [raw] : []) : [];
    private static Dictionary<string, long> LongMap(JsonNode? node)
    {
        var map = new Dictionary<string, long>(StringComparer.Ordinal);
        // Every property of the object is kept, with its value converted through
        // SeltaniaCrypto.Long; keys are compared ordinally.
        if (node is JsonObject obj) { foreach (var kv in obj) map[kv.Key] = SeltaniaCrypto.Long(kv.Value); }
        return map;
    }
    private static long IsoMs(JsonNode? node)
    {
        var raw = node?.ToString() ?? "";
        // A value that cannot be parsed as a date gives 0. A date string with no offset is read as
        // local time, because DateTimeOffset.TryParse does so.
        return DateTimeOffset.TryParse(raw, out var parsed) ? parsed.ToUnixTimeMilliseconds() : 0L;
    }

/// <summary>
/// Holds chunks keyed by their index, so a repeated index overwrites the earlier chunk. Total holds
/// the expected chunk count.
/// </summary>
private sealed class PairingBlob
{
    public string Id { get; set; } = "";
    /// <summary>Null until the header (manifest) has said it.</summary>
    public string? Encoding { get; set; }
    public int Total { get; set; }
    public Dictionary<int, string> Chunks { get; } = new();
}

/// <summary>
/// An immutable snapshot of one send request: addresses, content, thread, the draft to replace,
/// send time and attachments. AskConfirm defaults to false.
/// </summary>
private sealed record PendingSend(string From, List<string> To, List<string> Cc, List<string> Bcc, string Subject, string Body, string ThreadId, string ReplaceDraftId, long SendAt, List<MailAttachment> Attachments, bool AskConfirm = false);
}
