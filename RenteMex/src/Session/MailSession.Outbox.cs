/*
 * Handles the outgoing side of a mail session and the sync state around it. Drafts are merged or
 * deleted against per-id tombstones. Attachments are cut into 20 KiB chunks and queued as outbox
 * packets, and inbound chat chunks are collected back onto their attachment. Filing rules are
 * applied and old trash is purged. The outbox is drained with retries and backoff, peers are
 * resolved through a five-minute cache, and thread flag payloads are built. All of these read and
 * change the shared Store and call Store.Save after changes. The Enqueue methods only queue items;
 * ProcessOutboxAsync sends them, one drain at a time under the _outboxDrain semaphore.
 */
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenteMex.Crypto;
using RenteMex.Protocol;
using RenteMex.Vault;

namespace RenteMex.Session;

public sealed partial class MailSession
{
    /// <summary>
    /// Turns a synced draft node into a MailDraft and merges it by id. Missing fields become empty
    /// strings or 0. A stored draft is replaced only when the incoming UpdatedAt is not older, so a
    /// stored 100 against an incoming 100 is replaced, while an incoming 99 is ignored.
    /// </summary>
    void MergeDraft(JsonObject node)
    {
        var id = node["id"]?.ToString() ?? "";
        if (string.IsNullOrEmpty(id)) return;
        // A tombstone above zero blocks the draft from coming back, whatever its updatedAt.
        if (Store.DraftTombstones.GetValueOrDefault(id) > 0) return;
        var d = new MailDraft
        {
            Id = id,
            ThreadId = node["threadId"]?.ToString() ?? "",
            From = node["from"]?.ToString() ?? "",
            To = node["to"]?.ToString() ?? "",
            Cc = node["cc"]?.ToString() ?? "",
            Bcc = node["bcc"]?.ToString() ?? "",
            Subject = node["subject"]?.ToString() ?? "",
            Html = node["html"]?.ToString() ?? "",
            SendAt = SeltaniaCrypto.Long(node["sendAt"], 0),
            UpdatedAt = SeltaniaCrypto.Long(node["updatedAt"], 0),
            OriginDeviceId = node["originDeviceId"]?.ToString() ?? "",
            Attachments = ParseAttachments(node["attachments"])
        };
        var idx = Store.Drafts.FindIndex(x => x.Id == id);
        if (idx < 0) Store.Drafts.Add(d);
        else
        {
            // Using >= lets the incoming copy win a tie.
            if (d.UpdatedAt >= Store.Drafts[idx].UpdatedAt) Store.Drafts[idx] = d;
        }
        Store.Save();
    }

    /// <summary>
    /// Math.Max keeps the latest delete time, so a stored 500 stays 500 when an older delete of 300
    /// arrives. A deletedAt of 0 with no earlier tombstone stores 0, which removes the draft but
    /// does not block a later MergeDraft, because that check needs a value above 0.
    /// </summary>
    void ApplyDraftDelete(string id, long deletedAt)
    {
        if (string.IsNullOrEmpty(id)) return;
        Store.DraftTombstones[id] = Math.Max(deletedAt, Store.DraftTombstones.GetValueOrDefault(id));
        Store.Drafts.RemoveAll(x => x.Id == id);
        Store.Save();
    }

    /// <summary>
    /// Writes the same keys MergeDraft reads, so a draft written here and merged back keeps every
    /// field.
    /// </summary>
    JsonObject DraftJson(MailDraft draft) => new()
    {
        ["id"] = draft.Id,
        ["threadId"] = draft.ThreadId,
        ["from"] = draft.From,
        ["to"] = draft.To,
        ["cc"] = draft.Cc,
        ["bcc"] = draft.Bcc,
        ["subject"] = draft.Subject,
        ["html"] = draft.Html,
        ["sendAt"] = draft.SendAt,
        ["updatedAt"] = draft.UpdatedAt,
        ["originDeviceId"] = draft.OriginDeviceId,
        ["attachments"] = AttachmentArray(draft.Attachments)
    };

    /// <summary>
    /// Copies the vacation LastSent map key by key into a new JSON object.
    /// </summary>
    JsonObject LastSentJson()
    {
        var o = new JsonObject();
        foreach (var kv in Store.Settings.Vacation.LastSent) o[kv.Key] = kv.Value;
        return o;
    }

    /// <summary>
    /// Queues large chat attachments as separate chunk packets. Files of 36 KiB or less, and empty
    /// files, are skipped here. Unlike EnqueueAttachmentChunks, this method sends the attachment's
    /// existing Hash and Size and does not set TotalChunks on it. For example, 50,000 bytes gives
    /// ceil(50000/20480) = 3 chunks of 20480, 20480 and 9040 bytes.
    /// </summary>
    void EnqueueChatFileChunks(ChatMessage message, string address, JsonObject peer, string threadId)
    {
        const int chunkSize = 20 * 1024;
        const int inlineLimit = 36 * 1024;
        foreach (var attachment in message.Attachments)
        {
            byte[] bytes;
            try
            {
                // Bytes come from the inline base64 or else the local file. A bad base64 string or
                // a read error skips that attachment through the catch.
                bytes = attachment.HasInline
                    ? Convert.FromBase64String(attachment.DataB64)
                    : !string.IsNullOrEmpty(attachment.LocalPath) && File.Exists(attachment.LocalPath)
                        ? File.ReadAllBytes(attachment.LocalPath)
                        : Array.Empty<byte>();
            }
            catch { continue; }
            if (bytes.Length == 0 || bytes.Length <= inlineLimit) continue;
            // The TransferId is written onto the attachment itself, so a later call reuses the
            // same id.
            if (string.IsNullOrEmpty(attachment.TransferId)) attachment.TransferId = "xfer_" + SeltaniaCrypto.RandomId(12);
            var total = Math.Max(1, (int)Math.Ceiling(bytes.Length / (double)chunkSize));
            for (var index = 0; index < total; index++)
            {
                var start = index * chunkSize;
                var slice = bytes[start..Math.Min(bytes.Length, start + chunkSize)];
                var packet = SeltaniaCrypto.CreateMailPacket(Profile, peer, threadId, "mail-chat-file-chunk", new JsonObject
                {
                    ["v"] = 1,
                    ["messageId"] = message.Id,
                    ["transferId"] = attachment.TransferId,
                    ["attachmentId"] = attachment.Id,
                    ["index"] = index,
                    ["totalChunks"] = total,
                    ["hash"] = attachment.Hash,
                    ["name"] = attachment.Name,
                    ["type"] = attachment.Type,
                    ["size"] = attachment.Size,
                    ["dataB64"] = Convert.ToBase64String(slice),
                    ["threadId"] = threadId
                });
                // The outbox id is a deep clone of the packet id because a JsonNode can belong to
                // only one parent. A sendAt of 0 makes the item due on the next drain.
                Store.EnqueueOutbox(new JsonObject
                {
                    ["id"] = packet["id"]!.DeepClone(),
                    ["packet"] = packet,
                    ["messageId"] = message.Id,
                    ["recipientAddress"] = address,
                    ["transport"] = "native",
                    ["kind"] = "mail-chat-file-chunk",
                    ["attempts"] = 0,
                    ["sendAt"] = 0
                });
            }
        }
    }

    /// <summary>
    /// Stores one inbound chat file chunk on its message and attachment, creating either one when
    /// it is not found, then tries assembly and saves.
    /// </summary>
    void ImportChatFileChunk(JsonObject payload, JsonObject packet)
    {
        var messageId = payload["messageId"]?.ToString() ?? "";
        var message = Store.ChatMessages.FirstOrDefault(m => m.Id == messageId);
        if (message is null)
        {
            // The chunks of a chat dropped for a denied sender are dropped too.
            if (InboundAuthorization(packet["senderName"]?.ToString() ?? "") == "deny") return;
            // The placeholder has only an id, a thread and the current time, so chunks that arrive
            // before their message are still kept.
            message = new ChatMessage { Id = messageId, ThreadId = payload["threadId"]?.ToString() ?? "", CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
            Store.ChatMessages.Add(message);
        }
        var transferId = payload["transferId"]?.ToString() ?? "";
        var attachmentId = payload["attachmentId"]?.ToString() ?? "";
        // Matching on either the attachment id or the transfer id puts chunks on the same
        // attachment even if only one of those ids agrees.
        var attachment = message.Attachments.FirstOrDefault(a => a.Id == attachmentId || a.TransferId == transferId);
        if (attachment is null)
        {
            attachment = new MailAttachment
            {
                Id = attachmentId, TransferId = transferId,
                Name = payload["name"]?.ToString() ?? "Attachment",
                Type = payload["type"]?.ToString() ?? "application/octet-stream",
                Size = SeltaniaCrypto.Long(payload["size"], 0),
                Hash = payload["hash"]?.ToString() ?? "",
                Mode = "chunked", State = "receiving"
            };
            message.Attachments.Add(attachment);
        }
        const int chunkSize = 20 * 1024;
        // (20480 + 2) / 3 * 4 = 6827 * 4 = 27308, which is the base64 length of a full 20480-byte
        // chunk. Longer data is refused.
        const int maxEncodedChunk = (chunkSize + 2) / 3 * 4;
        // A missing index defaults to -1, so it fails the range check below.
        var index = SeltaniaCrypto.Long(payload["index"], -1);
        var totalChunks = SeltaniaCrypto.Long(payload["totalChunks"], 0);
        var data = payload["dataB64"]?.ToString() ?? "";
        // The first accepted chunk fixes TotalChunks. A chunk that states a different count is not
        // stored, and neither is a count that does not fit an int.
        if (totalChunks > 0 && totalChunks <= int.MaxValue &&
            (attachment.TotalChunks <= 0 || attachment.TotalChunks == totalChunks))
        {
            attachment.TotalChunks = (int)totalChunks;
            // A chunk at an index already filled overwrites the earlier data, so a duplicate
            // replaces rather than adds.
            if (index >= 0 && index < totalChunks && data.Length > 0 && data.Length <= maxEncodedChunk)
                attachment.Chunks[(int)index] = data;
        }
        // Assembly is tried after every chunk, including those just refused.
        TryAssemble(attachment);
        Store.Save();
    }

    /// <summary>
    /// Queues every non-empty mail attachment in 20 KiB chunks, with no inline threshold. It sends
    /// one packet per chunk per mesh recipient, each built with that recipient's peer object, so 3
    /// chunks for 2 recipients give 6 outbox items. TotalChunks, ChunkSize, Size and Hash are set
    /// before any packet is built, so every chunk carries the same metadata.
    /// </summary>
    void EnqueueAttachmentChunks(MailMessage message, List<(string Address, JsonObject Peer)> meshRecipients)
    {
        const int chunkSize = 20 * 1024;
        foreach (var attachment in message.Attachments)
        {
            byte[] bytes;
            try
            {
                bytes = attachment.HasInline
                    ? Convert.FromBase64String(attachment.DataB64)
                    : !string.IsNullOrEmpty(attachment.LocalPath) && File.Exists(attachment.LocalPath)
                        ? File.ReadAllBytes(attachment.LocalPath)
                        : Array.Empty<byte>();
            }
            catch { continue; }
            if (bytes.Length == 0) continue;
            if (string.IsNullOrEmpty(attachment.TransferId)) attachment.TransferId = "xfer_" + SeltaniaCrypto.RandomId(12);
            var total = Math.Max(1, (int)Math.Ceiling(bytes.Length / (double)chunkSize));
            attachment.TotalChunks = total;
            attachment.ChunkSize = chunkSize;
            attachment.Size = bytes.Length;
            // The hash is the lowercase hex SHA-256 of the whole file, 64 characters long.
            attachment.Hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            for (var index = 0; index < total; index++)
            {
                var start = index * chunkSize;
                var slice = bytes[start..Math.Min(bytes.Length, start + chunkSize)];
                foreach (var (addr, recipientPeer) in meshRecipients)
                {
                    var packet = SeltaniaCrypto.CreateMailPacket(Profile, recipientPeer, message.ThreadId, "mail-file-chunk", new JsonObject
                    {
                        ["v"] = 1,
                        ["messageId"] = message.Id,
                        ["transferId"] = attachment.TransferId,
                        ["attachmentId"] = attachment.Id,
                        ["index"] = index,
                        ["totalChunks"] = total,
                        ["hash"] = attachment.Hash,
                        ["name"] = attachment.Name,
                        ["type"] = attachment.Type,
                        ["size"] = attachment.Size,
                        ["dataB64"] = Convert.ToBase64String(slice)
                    });
                    Store.EnqueueOutbox(new JsonObject
                    {
                        ["id"] = packet["id"]!.DeepClone(),
                        ["packet"] = packet,
                        ["messageId"] = message.Id,
                        ["recipientAddress"] = addr,
                        ["transport"] = "native",
                        ["kind"] = "mail-file-chunk",
                        ["attempts"] = 0,
                        ["sendAt"] = 0
                    });
                }
            }
        }
    }

    /// <summary>
    /// Runs the enabled rules in order. An empty FromContains or SubjectContains matches anything,
    /// and matching is a case-insensitive substring test. A match with an empty MoveTo is passed
    /// over; the first match with any MoveTo ends the loop.
    /// </summary>
    void ApplyRules(MailMessage message)
    {
        foreach (var rule in Store.Settings.Rules.Where(r => r.Enabled))
        {
            var fromMatch = string.IsNullOrEmpty(rule.FromContains) || message.FromAddress.Contains(rule.FromContains, StringComparison.OrdinalIgnoreCase);
            var subjectMatch = string.IsNullOrEmpty(rule.SubjectContains) || message.Subject.Contains(rule.SubjectContains, StringComparison.OrdinalIgnoreCase);
            if (!fromMatch || !subjectMatch || string.IsNullOrEmpty(rule.MoveTo)) continue;
            if (rule.MoveTo == "trash") { message.Trash = true; break; }
            if (rule.MoveTo == "archive") { message.Archived = true; break; }
            if (rule.MoveTo.StartsWith("custom:", StringComparison.Ordinal))
            {
                // Drops the seven-character "custom:" prefix, so "custom:folder_a" gives
                // "folder_a". The id becomes the current folder and is added to the list once.
                var folderId = rule.MoveTo[7..];
                message.CustomFolderId = folderId;
                if (!message.CustomFolderIds.Contains(folderId)) message.CustomFolderIds.Add(folderId);
                break;
            }
            // A MoveTo value that is not recognised still stops further rules.
            break;
        }
    }

    /// <summary>
    /// Deletes trashed messages older than the configured number of days, where 0 or less turns
    /// purging off. The cutoff is now minus days × 86,400,000 ms, so 30 days is 2,592,000,000 ms.
    /// The 24L keeps the product in long. Age counts from PlacementAt when set, and from CreatedAt
    /// otherwise.
    /// </summary>
    void AutoPurgeTrash()
    {
        var days = Store.Settings.AutoPurgeTrashAfterDays;
        if (days <= 0) return;
        var cutoff = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - days * 24L * 3_600_000;
        // Thread keys are collected with the same test before RemoveAll, because the messages are
        // gone afterwards.
        var purgedThreads = Store.Messages
            .Where(m => m.Trash && (m.PlacementAt > 0 ? m.PlacementAt : m.CreatedAt) < cutoff)
            .Select(m => m.ThreadKey)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        var removed = Store.Messages.RemoveAll(m => m.Trash && (m.PlacementAt > 0 ? m.PlacementAt : m.CreatedAt) < cutoff);
        if (removed > 0)
        {
            Store.Save();
            // The purge is queued and Save is called only when at least one message was removed.
            QueueMailPurgeForThreads(purgedThreads);
        }
    }

    /// <summary>
    /// Returns false when there is no LAN-ready node, when the packet is not addressed to this
    /// account by recipientId or mailboxIds, or when the LAN send throws. Otherwise it returns the
    /// node's own result.
    /// </summary>
    async Task<bool> TryLanFirstSendAsync(JsonObject packet, CancellationToken ct)
    {
        var node = _miniNode;
        if (node is null || !node.LanReady) return false;
        var recipient = SeltaniaCrypto.Str(packet, "recipientId");
        var mailboxIds = packet["mailboxIds"] as JsonArray;
        var account = SeltaniaCrypto.Str(Profile, "accountId");
        var addressedToAccount = recipient == account ||
            (mailboxIds is not null && mailboxIds.Any(n => n?.ToString() == account));
        // Local network delivery is tried only for packets addressed to this same account; every
        // packet goes through the mesh as well.
        if (!addressedToAccount) return false;
        try { return await node.TrySendViaLanAsync(account, packet); }
        catch { return false; }
    }

    internal Task DrainOutboxAsync(CancellationToken ct = default) => ProcessOutboxAsync(ct);

    /// <summary>
    /// The semaphore lets only one drain run at a time; a second caller waits until the first
    /// releases it.
    /// </summary>
    async Task ProcessOutboxAsync(CancellationToken ct = default)
    {
        await _outboxDrain.WaitAsync(ct).ConfigureAwait(false);
        try { await ProcessOutboxBodyAsync(ct).ConfigureAwait(false); }
        finally { _outboxDrain.Release(); }
    }

    /// <summary>
    /// Walks the items from SnapshotOutbox. Items with a future sendAt are left for a later drain,
    /// and items without a packet object are dropped.
    /// </summary>
    async Task ProcessOutboxBodyAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var item in Store.SnapshotOutbox())
        {
            var sendAt = SeltaniaCrypto.Long(item["sendAt"], 0);
            if (sendAt > now) continue;
            var id = item["id"]?.ToString() ?? "";
            if (item["packet"] is not JsonObject packet)
            {
                Store.RemoveOutbox(id);
                continue;
            }
            try
            {
                // The packet goes through ResignPacket with the current Profile before each
                // attempt, and its result is what is sent.
                packet = SeltaniaCrypto.ResignPacket(packet, Profile);
                var transport = item["transport"]?.ToString() ?? "native";
                if (transport == "external")
                    await _mesh.SendExternalAsync(packet, ct);
                else
                {
                    // A LAN peer's claim to this account is not proven, so the mesh gets the packet too.
                    await TryLanFirstSendAsync(packet, ct);
                    // The LAN result is ignored. The mesh send always runs, and only its exception
                    // leads to a retry.
                    await _mesh.SendPacketAsync(packet, ct);
                }
                // The item is removed only after the send completed without throwing.
                Store.RemoveOutbox(id);
                // A scheduled message leaves Scheduled once its packet has gone out.
                if (sendAt > 0 && Store.Messages.FirstOrDefault(m => m.Id == item["messageId"]?.ToString()) is { Status: "scheduled" } due) due.Status = "sent";
            }
            catch (Exception ex)
            {
                // A 507 status from the relay counts the attempt but skips the eight-attempt
                // limit. The delay is min(900000, 60000 × 2^min(attempts, 4)) ms: 120,000 after 1
                // attempt, 240,000 after 2, 480,000 after 3, and 900,000 from 4 attempts on, since
                // 960,000 is capped.
                var attempts = (int)SeltaniaCrypto.Long(item["attempts"], 0) + 1;
                if (ex is SeltaniaStatusCodeException sce && sce.StatusCode == 507)
                {
                    item["attempts"] = attempts;
                    item["quotaBackoff"] = true;
                    RecordOutboxLastError(item, "Mailbox storage full on the relay — will retry later.");
                    item["sendAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + Math.Min(900_000, 60_000L * (1 << Math.Min(attempts, 4)));
                    Store.EnqueueOutbox(item);
                    continue;
                }
                // Any other error drops the item at its eighth attempt, marks the linked message
                // failed and sets Error.
                if (attempts >= 8)
                {
                    Store.RemoveOutbox(id);
                    var mid = item["messageId"]?.ToString() ?? "";
                    var m = Store.Messages.FirstOrDefault(x => x.Id == mid);
                    if (m is not null) m.Status = "failed";
                    Error = ex.Message;
                    continue;
                }
                // Below that limit the item is queued again with sendAt unchanged, so it is due on
                // the next drain without backoff.
                item["attempts"] = attempts;
                RecordOutboxLastError(item, ex.Message);
                Store.EnqueueOutbox(item);
            }
        }
    }

    /// <summary>
    /// Removing the key first and then setting it places lastError after the object's other
    /// properties instead of replacing it where it was.
    /// </summary>
    internal static void RecordOutboxLastError(JsonObject item, string message)
    {
        item.Remove("lastError");
        item["lastError"] = message;
    }

    /// <summary>
    /// Normalizes the address as a native mail address, or else as an internet address, and throws
    /// when neither gives a value. Unless refresh is set, a cache entry resolved within the last
    /// 300,000 ms (five minutes) is returned. Otherwise the mesh is asked, the answer is stamped
    /// with resolvedAt, and a deep clone of it is cached.
    /// </summary>
    async Task<JsonObject> ResolvePeerAsync(string address, bool refresh, CancellationToken ct = default)
    {
        var normalized = SeltaniaCrypto.NormalizeMailAddress(address);
        if (string.IsNullOrEmpty(normalized))
        {
            normalized = SeltaniaCrypto.NormalizeInternetAddress(address);
        }
        if (string.IsNullOrEmpty(normalized)) throw new SeltaniaException("That email address is invalid.");
        if (!refresh)
        {
            var cached = Store.ResolveCache[normalized] as JsonObject;
            if (cached is not null && SeltaniaCrypto.Long(cached["resolvedAt"], 0) > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 300_000)
                return SeltaniaCrypto.NormalizePeer(cached);
        }
        var peer = SeltaniaCrypto.NormalizePeer(await _mesh.ResolveAddressAsync(normalized, ct));
        peer["resolvedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Store.ResolveCache[normalized] = peer.DeepClone();
        Store.Save();
        return peer;
    }

    /// <summary>
    /// The key check runs first, so even a native address is not a mesh peer without a long enough
    /// agreement key. After that, any one of a native address, the platform flag, kind "hosted" or
    /// transport "mesh" is enough.
    /// </summary>
    static bool IsMeshPeer(string address, JsonObject? peer)
    {
        if (peer is null) return false;
        var agreementPublic = (peer["identity"] as JsonObject)?["agreementPublic"] as JsonObject;
        // A peer whose joined x and y key parts are 20 characters or shorter counts as having
        // no usable key, so it is not a mesh peer.
        if (((agreementPublic?["x"]?.ToString() ?? "") + (agreementPublic?["y"]?.ToString() ?? "")).Length <= 20) return false;
        var kind = peer["kind"]?.ToString() ?? "";
        var transport = peer["transport"]?.ToString() ?? "";
        var platformMesh = SeltaniaCrypto.Flag(peer["platform"], false);
        return SeltaniaCrypto.IsNativeAddress(address) || platformMesh || kind == "hosted" || transport == "mesh";
    }

    /// <summary>
    /// Copies only keys beginning with "folder_" from labelAt and labelGoneAt onto the message and
    /// ignores all other keys. Incoming values overwrite stored ones without comparing times, and
    /// keys absent from the flags keep their stored values.
    /// </summary>
    public static void ApplyLabelClocks(MailMessage message, JsonObject flags)
    {
        if (flags["labelAt"] is JsonObject labelAt)
            foreach (var kv in labelAt)
                if (kv.Key.StartsWith("folder_", StringComparison.Ordinal))
                    message.LabelAt[kv.Key] = SeltaniaCrypto.Long(kv.Value!, 0);
        if (flags["labelGoneAt"] is JsonObject labelGoneAt)
            foreach (var kv in labelGoneAt)
                if (kv.Key.StartsWith("folder_", StringComparison.Ordinal))
                    message.LabelGoneAt[kv.Key] = SeltaniaCrypto.Long(kv.Value!, 0);
    }

    /// <summary>
    /// Builds the flag object for a thread from one message and the ids of all rows. Each flag-time
    /// field is set to now when its flag is on and to 0 otherwise, so a starred message gets
    /// starredAt = now. placementAt keeps the message's own value when set; otherwise it is now for
    /// an archived, trashed or foldered message and 0 for any other.
    /// </summary>
    public static JsonObject BuildThreadFlags(MailMessage message, IReadOnlyList<MailMessage> threadRows, long now)
    {
        var folderIds = new JsonArray();
        var labelAt = new JsonObject();
        var labelGoneAt = new JsonObject();
        // The current CustomFolderId is appended after the list and Distinct drops the repeat. A
        // folder with no stored clock gets now in labelAt.
        foreach (var fid in message.CustomFolderIds.Concat(string.IsNullOrEmpty(message.CustomFolderId) ? Enumerable.Empty<string>() : new[] { message.CustomFolderId }).Distinct(StringComparer.Ordinal))
        {
            if (!fid.StartsWith("folder_", StringComparison.Ordinal)) continue;
            folderIds.Add(fid);
            labelAt[fid] = message.LabelAt.GetValueOrDefault(fid, now);
        }
        foreach (var kv in message.LabelGoneAt)
            if (kv.Key.StartsWith("folder_", StringComparison.Ordinal))
                labelGoneAt[kv.Key] = kv.Value;
        var messageIds = new JsonArray();
        foreach (var row in threadRows) messageIds.Add(row.Id);
        var placementActive = message.Archived || message.Trash || !string.IsNullOrEmpty(message.CustomFolderId);
        var placementAt = message.PlacementAt > 0 ? message.PlacementAt : placementActive ? now : 0;
        return new JsonObject
        {
            ["starred"] = message.Starred,
            ["archive"] = message.Archived,
            ["trash"] = message.Trash,
            ["junk"] = message.Junk,
            ["request"] = message.Request,
            ["muted"] = message.Muted,
            ["unread"] = message.Unread,
            ["manualUnread"] = message.Unread,
            ["snoozedUntil"] = message.SnoozedUntil,
            ["customFolderId"] = message.CustomFolderId,
            ["customFolderIds"] = folderIds,
            ["labelAt"] = labelAt,
            ["labelGoneAt"] = labelGoneAt,
            ["updatedAt"] = now,
            ["placementAt"] = placementAt,
            ["starredAt"] = message.Starred ? now : 0,
            ["unreadAt"] = message.Unread ? now : 0,
            ["mutedAt"] = message.Muted ? now : 0,
            ["junkAt"] = message.Junk ? now : 0,
            ["snoozedAt"] = message.SnoozedUntil > 0 ? now : 0,
            ["messageId"] = message.Id,
            ["messageIds"] = messageIds,
            ["subject"] = message.Subject,
            ["from"] = message.FromAddress,
            ["senderAddress"] = message.FromAddress
        };
    }

    /// <summary>
    /// Collects the rows whose ThreadKey, ThreadId or Id equals threadId, and takes the newest by
    /// CreatedAt as the source of the flags.
    /// </summary>
    void QueueThreadSync(string threadId)
    {
        if (string.IsNullOrEmpty(threadId)) return;
        var rows = Store.Messages.Where(m => m.ThreadKey == threadId || m.ThreadId == threadId || m.Id == threadId).ToList();
        if (rows.Count == 0) return;
        var message = rows.OrderByDescending(m => m.CreatedAt).First();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var flags = BuildThreadFlags(message, rows, now);
        // The flags are recorded here as well, since this device's own echo is marked seen: mail
        // that joins the thread later takes them. Read state stays with each message.
        var recorded = (JsonObject)flags.DeepClone();
        recorded.Remove("unread"); recorded.Remove("manualUnread");
        // The write to ThreadFlags is done while holding a lock on Store.
        lock (Store) Store.ThreadFlags[threadId] = recorded;
        QueueSync("mail-sync-thread", new JsonObject { ["threadId"] = threadId, ["flags"] = flags }, "live", null);
        // This call is not awaited: the drain starts here and goes on after the method returns,
        // once the semaphore is free.
        ProcessOutboxAsync();
    }
}
