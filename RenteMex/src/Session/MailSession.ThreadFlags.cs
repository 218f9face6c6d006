/*
 * Merges synced profile settings and per-thread flag packets into the local VaultStore. It also
 * handles vacation auto-replies, chunked attachment imports, message recall and read/delivery
 * receipts. Thread flags are kept in Store.ThreadFlags by thread id and applied to messages that
 * SameThread matches, with GuessThreadRows as a fallback; ApplyStoredFlags replays a stored entry
 * when a message shows up later. Archive, trash and folder placement changes only when
 * PlacementWins accepts the remote placement time, while other flags apply directly. Outgoing
 * recall and receipt packets go through Store.EnqueueOutbox and ProcessOutboxAsync, and incoming
 * ones update the matching stored message.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenteMex.Session;

using RenteMex.Crypto;
using RenteMex.Vault;

/// <summary>
/// Mail session — native mail, profile sync, outbox, and delivery receipts on top of VaultStore.
/// </summary>
public sealed partial class MailSession
{
    /// <summary>
    /// Only keys present in remote are touched, so a profile without "vacation" leaves the local
    /// vacation settings as they are.
    /// </summary>
    void MergeProfile(JsonObject remote)
    {
        if (remote is null) return;
        var remoteStamp = SeltaniaCrypto.Long(remote["settingsUpdatedAt"], 0L);
        var localStamp = Store.Settings.UpdatedAt;
        // A remote stamp of 0 skips this check, so such a profile always merges. Otherwise it must
        // be strictly newer: remote 1000 against local 1000 returns, and 1001 merges.
        if (remoteStamp > 0 && remoteStamp <= localStamp) return;
        // The remote list replaces the local one whole, lowercased, with empty entries and
        // duplicates removed.
        if (remote["blockedSenders"] is JsonArray blocked)
            Store.Settings.BlockedSenders = blocked.Select(x => (x?.ToString() ?? "").ToLowerInvariant()).Where(s => s.Length > 0).Distinct().ToList();
        if (remote.ContainsKey("approvedContactsOnly"))
            Store.Settings.ApprovedContactsOnly = SeltaniaCrypto.Flag(remote["approvedContactsOnly"]);
        // Approved and declined lists keep only entries containing '@', so bare names or empty
        // strings are dropped.
        if (remote["approvedAddresses"] is JsonArray approved)
            Store.Settings.ApprovedAddresses = approved.Select(x => (x?.ToString() ?? "").ToLowerInvariant()).Where(s => s.Contains('@')).Distinct().ToList();
        if (remote["declinedAddresses"] is JsonArray declined)
            Store.Settings.DeclinedAddresses = declined.Select(x => (x?.ToString() ?? "").ToLowerInvariant()).Where(s => s.Contains('@')).Distinct().ToList();
        // Aliases are upserted by lowercased key. Aliases missing from remote stay local, and a
        // present alias is replaced whole rather than merged field by field.
        if (remote["aliasProfiles"] is JsonObject aliases)
        {
            foreach (var kv in aliases)
            {
                if (kv.Value is not JsonObject o) continue;
                Store.Settings.AliasProfiles[kv.Key.ToLowerInvariant()] = new AliasProfile
                {
                    DisplayName = o["displayName"]?.ToString() ?? "",
                    SignatureHtml = o["signatureHtml"]?.ToString() ?? "",
                    SignatureEnabled = SeltaniaCrypto.Flag(o["signatureEnabled"], true),
                    Disposable = SeltaniaCrypto.Flag(o["disposable"]),
                    UpdatedAt = SeltaniaCrypto.Long(o["updatedAt"])
                };
            }
        }
        if (remote.ContainsKey("autoPurgeTrashAfterDays"))
            Store.Settings.AutoPurgeTrashAfterDays = (int)SeltaniaCrypto.Long(remote["autoPurgeTrashAfterDays"]);
        if (remote["vacation"] is JsonObject v)
        {
            // Vacation fields are overwritten as a whole, with the subject falling back to
            // "Automatic reply" when absent.
            Store.Settings.Vacation.Enabled = SeltaniaCrypto.Flag(v["enabled"]);
            Store.Settings.Vacation.StartAt = SeltaniaCrypto.Long(v["startAt"]);
            Store.Settings.Vacation.EndAt = SeltaniaCrypto.Long(v["endAt"]);
            Store.Settings.Vacation.Subject = v["subject"]?.ToString() ?? "Automatic reply";
            Store.Settings.Vacation.Html = v["html"]?.ToString() ?? "";
            Store.Settings.Vacation.UpdatedAt = SeltaniaCrypto.Long(v["updatedAt"]);
            // LastSent is merged per sender rather than replaced, so local throttle entries for
            // other senders survive.
            if (v["lastSent"] is JsonObject last)
                foreach (var lk in last)
                    Store.Settings.Vacation.LastSent[lk.Key] = SeltaniaCrypto.Long(lk.Value);
        }
        // An unstamped remote profile sets the local stamp to now. A later remote profile stamped
        // earlier than that is then rejected by the check above.
        Store.Settings.UpdatedAt = remoteStamp == 0 ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : remoteStamp;
    }

    /// <summary>
    /// Joins the placement and flag fields of every message in store order, so two signatures
    /// differ exactly when one of these fields changed. Request, Muted and CustomFolderIds are not
    /// part of it.
    /// </summary>
    string FlagSignature()
    {
        return string.Join("|", Store.Messages.Select(m =>
            $"{m.ThreadKey}:{m.Archived}:{m.Trash}:{m.Junk}:{m.Starred}:{m.Unread}:{m.CustomFolderId}:{m.SnoozedUntil}"));
    }

    void ApplyThreadFlags(string threadId, JsonObject flags)
    {
        if (flags is null) return;
        // The packet's own threadId is used when the caller passes none, and a packet with neither
        // is ignored.
        if (string.IsNullOrEmpty(threadId)) threadId = flags["threadId"]?.ToString() ?? "";
        if (string.IsNullOrEmpty(threadId)) return;
        // The stored copy is independent of the caller's object, and it is kept even when no rows
        // match so ApplyStoredFlags can apply it later.
        Store.ThreadFlags[threadId] = (JsonObject)flags.DeepClone();
        var rows = Store.Messages.Where(m => SameThread(m, threadId, flags)).ToList();
        // The guess is only tried when no message matches by id, message ids or subject and
        // sender.
        if (rows.Count == 0) rows = GuessThreadRows(threadId, flags);
        if (rows.Count == 0)
        {
            Store.Save();
            return;
        }
        bool arch = SeltaniaCrypto.Flag(flags["archive"]);
        bool trash = SeltaniaCrypto.Flag(flags["trash"]);
        string custom = flags["customFolderId"]?.ToString() ?? "";
        // Only ids with the "folder_" prefix are kept, compared ordinally and deduplicated.
        var customIds = flags["customFolderIds"] is JsonArray cfa
            ? cfa.Select(x => x?.ToString() ?? "").Where(s => s.StartsWith("folder_", StringComparison.Ordinal)).Distinct(StringComparer.Ordinal).ToList()
            : new List<string>();
        long updatedAt = SeltaniaCrypto.Long(flags["updatedAt"]);
        long place = SeltaniaCrypto.Long(flags["placementAt"]);
        // An explicit archive=false with trash=false means the thread is being moved back to the
        // inbox.
        bool inboxRestore = flags.ContainsKey("archive") && !arch && !trash;
        // When the packet moves the thread into archive, trash or a folder and updatedAt exceeds
        // placementAt by more than PlacementSlopMs, updatedAt becomes the placement time. For
        // example, placementAt 0 with updatedAt 5000 gives place 5000.
        if ((arch || trash || custom.Length > 0) && updatedAt > place + PlacementSlopMs) place = updatedAt;
        // An inbox restore always takes the later of the two times.
        if (inboxRestore) place = Math.Max(place, updatedAt);
        if (place == 0) place = updatedAt;
        bool changed = false;
        foreach (var local in rows)
        {
            // Only placement is gated by the timestamp comparison. The unread, star, junk,
            // request, snooze and mute flags below apply regardless.
            if (PlacementWins(place, local.PlacementAt, inboxRestore))
            {
                // A packet carrying only, say, "starred" must not reset archive, trash and folder
                // to false or empty, so placement is rewritten only when a placement key is
                // present.
                bool explicitPlacement = flags.ContainsKey("archive") || flags.ContainsKey("trash")
                    || flags.ContainsKey("placementAt") || flags.ContainsKey("customFolderId");
                if (explicitPlacement || customIds.Count > 0)
                {
                    if (local.Archived != arch || local.Trash != trash) changed = true;
                    local.Archived = arch;
                    local.Trash = trash;
                    // If the packet sets both archive and trash, this line clears Trash and the
                    // next line does nothing, so archive wins.
                    if (local.Archived) { local.Trash = false; local.Junk = false; }
                    if (local.Trash) { local.Archived = false; local.Junk = false; }
                    // The single folder is custom only when it also appears in customIds,
                    // otherwise the first listed id, otherwise empty. With custom "folder_a" and
                    // ids ["folder_b"], pick is "folder_b".
                    string pick = custom;
                    if (!customIds.Contains(pick)) pick = customIds.FirstOrDefault() ?? "";
                    // changed tracks only placement changes, so flag-only updates are saved but
                    // not raised.
                    if (local.CustomFolderId != pick || !customIds.SequenceEqual(local.CustomFolderIds)) changed = true;
                    local.CustomFolderId = pick;
                    local.CustomFolderIds = customIds;
                    ApplyLabelClocks(local, flags);
                    // PlacementAt only moves when a placement time is known, keeping a zero from
                    // wiping the local one.
                    if (place > 0) local.PlacementAt = place;
                }
            }
            if (flags.ContainsKey("unread") || flags.ContainsKey("manualUnread"))
                local.Unread = SeltaniaCrypto.Flag(flags["unread"] ?? flags["manualUnread"]);
            if (flags.ContainsKey("starred")) local.Starred = SeltaniaCrypto.Flag(flags["starred"]);
            if (flags.ContainsKey("junk"))
            {
                local.Junk = SeltaniaCrypto.Flag(flags["junk"]);
                // A junk mark clears Trash but leaves Archived as it is.
                if (local.Junk) local.Trash = false;
            }
            if (flags.ContainsKey("request")) local.Request = SeltaniaCrypto.Flag(flags["request"]);
            if (flags.ContainsKey("snoozedUntil")) local.SnoozedUntil = SeltaniaCrypto.Long(flags["snoozedUntil"]);
            if (flags.ContainsKey("muted")) local.Muted = SeltaniaCrypto.Flag(flags["muted"]);
            // Rows matched by message id or by subject and sender get linked to this thread here.
            if (string.IsNullOrEmpty(local.ThreadId)) local.ThreadId = threadId;
        }
        // The flags are mirrored under each row's own ThreadKey so later lookups by either key
        // find them.
        foreach (var local in rows)
            if (!string.IsNullOrEmpty(local.ThreadKey) && local.ThreadKey != threadId)
                Store.ThreadFlags[local.ThreadKey] = (JsonObject)flags.DeepClone();
        Store.Save();
        if (changed) Raise();
    }

    /// <summary>Whether placement from a sync packet should override this device.</summary>
    public static bool PlacementWins(long remotePlace, long localPlace, bool inboxRestore)
    {
        // A message never placed on this device always accepts remote placement.
        if (localPlace <= 0) return true;
        // A remote packet without a placement time only wins when it restores to the inbox.
        if (remotePlace <= 0) return inboxRestore;
        // Remote may be up to the slop older than local and still win. With inbox restore, remote
        // 100_000 beats local 110_000 because 115_000 ≥ 110_000, but loses to local 120_000.
        int slop = inboxRestore ? 15_000 : PlacementSlopMs;
        return remotePlace + slop >= localPlace;
    }

    /// <summary>
    /// Used when nothing matched, and only for packets that neither archive nor trash. If all
    /// archived, non-trashed messages share one ThreadKey, that group is taken. Otherwise the
    /// single group holding a message without a ThreadId is taken, and any other case returns no
    /// rows rather than touching a possibly wrong thread.
    /// </summary>
    List<MailMessage> GuessThreadRows(string threadId, JsonObject flags)
    {
        bool arch = SeltaniaCrypto.Flag(flags["archive"]);
        bool trash = SeltaniaCrypto.Flag(flags["trash"]);
        if (arch || trash) return new();
        var activeArchived = Store.Messages.Where(m => m.Archived && !m.Trash).ToList();
        if (activeArchived.Count == 0) return new();
        var groups = activeArchived.GroupBy(m => m.ThreadKey, StringComparer.Ordinal).ToList();
        if (groups.Count == 1) return groups[0].ToList();
        var unlinked = groups.Where(g => g.Any(m => string.IsNullOrEmpty(m.ThreadId))).ToList();
        if (unlinked.Count == 1) return unlinked[0].ToList();
        return new();
    }

    /// <summary>
    /// Matches by thread key, thread id or message id first, then by the packet's messageId or
    /// messageIds list. It falls back to subject plus sender, both non-empty and compared ignoring
    /// case.
    /// </summary>
    public static bool SameThread(MailMessage message, string threadId, JsonObject flags)
    {
        if (message.ThreadKey == threadId || message.ThreadId == threadId || message.Id == threadId) return true;
        var mid = flags["messageId"]?.ToString() ?? "";
        if (mid.Length > 0 && message.Id == mid) return true;
        if (flags["messageIds"] is JsonArray ids && ids.Any(x => (x?.ToString() ?? "") == message.Id)) return true;
        var subject = flags["subject"]?.ToString() ?? "";
        var from = (flags["from"] ?? flags["senderAddress"])?.ToString() ?? "";
        if (subject.Length > 0 && subject.Equals(message.Subject, StringComparison.OrdinalIgnoreCase)
            && from.Length > 0 && from.Equals(message.FromAddress, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Only the first matching stored entry is applied.
    /// </summary>
    void ApplyStoredFlags(MailMessage message)
    {
        foreach (var kv in Store.ThreadFlags)
        {
            if (SameThread(message, kv.Key, kv.Value))
            {
                if (string.IsNullOrEmpty(message.ThreadId)) message.ThreadId = kv.Key;
                ApplyThreadFlags(kv.Key, kv.Value);
                // ApplyThreadFlags writes into Store.ThreadFlags, so the loop must stop here
                // instead of advancing its enumeration.
                return;
            }
        }
    }

    /// <summary>
    /// Replies at most once per sender per 96 hours, and only to inbound mail that is not from this
    /// address or another auto-responder.
    /// </summary>
    void MaybeQueueVacationReply(MailMessage incoming)
    {
        var vac = Store.Settings.Vacation;
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Mail that lands in junk or trash (a blocked sender's, say) gets no automatic reply.
        if (!vac.Enabled || incoming.Outgoing || incoming.Junk || incoming.Trash || string.IsNullOrEmpty(incoming.FromAddress))
            return;
        // A zero start or end time leaves that side of the window open.
        if (vac.StartAt > 0 && now < vac.StartAt) return;
        if (vac.EndAt > 0 && now > vac.EndAt) return;
        if (incoming.FromAddress.Equals(Address, StringComparison.OrdinalIgnoreCase)) return;
        // Skipping subjects that look like auto-replies, and mailer-daemon or postmaster senders,
        // keeps two away messages from replying to each other.
        if (System.Text.RegularExpressions.Regex.IsMatch(incoming.Subject ?? "", "automatic reply|out of office|vacation", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            return;
        if (System.Text.RegularExpressions.Regex.IsMatch(incoming.FromAddress, "mailer-daemon|postmaster", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            return;
        long lastSent = vac.LastSent.GetValueOrDefault(incoming.FromAddress);
        // 96 hours is 345,600,000 ms. A sender with no entry reads as 0 and passes.
        if (now - lastSent < 96 * 60 * 60 * 1000L) return;
        var idHash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("vacation:" + AccountId + ":" + incoming.Id));
        // The id is derived from the account and incoming message id and cut to 32 hex characters,
        // so the same incoming mail always yields the same id.
        var msgId = "mail_" + Convert.ToHexString(idHash).ToLowerInvariant()[..Math.Min(32, idHash.Length * 2)];
        if (Store.Messages.Any(m => m.Id == msgId)) return;
        // The send time is recorded and synced before sending, so other calls and devices see the
        // throttle even if the send fails.
        vac.LastSent[incoming.FromAddress] = now;
        vac.UpdatedAt = now;
        Store.Settings.UpdatedAt = now;
        Store.Save();
        QueueProfileSync();
        try
        {
            // The send is not awaited, and a body of only whitespace falls back to a fixed away
            // text.
            _ = SendAsync(Address, [incoming.FromAddress], [], [],
                vac.Subject, string.IsNullOrWhiteSpace(vac.Html) ? "I am currently away." : vac.Html,
                incoming.ThreadId, "");
        }
        catch { }
    }

    /// <summary>
    /// Stores one base64 chunk of an attachment and tries to assemble it. It creates a placeholder
    /// inbox message or attachment when the chunk arrives before them.
    /// </summary>
    void ImportFileChunk(JsonObject payload)
    {
        var messageId = payload["messageId"]?.ToString() ?? "";
        var attachmentId = payload["attachmentId"]?.ToString() ?? "";
        var transferId = payload["transferId"]?.ToString() ?? attachmentId;
        // A missing index reads as -1 and the chunk is rejected below.
        var index = (int)SeltaniaCrypto.Long(payload["index"], -1);
        var total = (int)SeltaniaCrypto.Long(payload["totalChunks"]);
        var dataB64 = payload["dataB64"]?.ToString() ?? "";
        if (string.IsNullOrEmpty(messageId) || string.IsNullOrEmpty(attachmentId) || index < 0 || string.IsNullOrEmpty(dataB64))
            return;
        var msg = Store.Messages.FirstOrDefault(m => m.Id == messageId);
        if (msg is null)
        {
            msg = new MailMessage
            {
                Id = messageId,
                ThreadId = payload["threadId"]?.ToString() ?? "",
                Folder = "inbox",
                Unread = true,
                CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            Store.Messages.Add(msg);
        }
        // A matching transfer id also finds the attachment, since transferId falls back to
        // attachmentId.
        var att = msg.Attachments.FirstOrDefault(a => a.Id == attachmentId || a.TransferId == transferId);
        if (att is null)
        {
            att = new MailAttachment
            {
                Id = attachmentId,
                TransferId = transferId,
                Name = payload["name"]?.ToString() ?? "Attachment",
                Type = payload["type"]?.ToString() ?? "application/octet-stream",
                Size = SeltaniaCrypto.Long(payload["size"]),
                Hash = payload["hash"]?.ToString() ?? "",
                Mode = "chunked",
                ChunkSize = 20_480,
                TotalChunks = Math.Max(1, total),
                State = "receiving"
            };
            msg.Attachments.Add(att);
        }
        // A repeated index overwrites the earlier data for that chunk.
        att.Chunks[index] = dataB64;
        att.State = "receiving";
        TryAssemble(att);
        Store.Save();
    }

    static void TryAssemble(MailAttachment att)
    {
        // Without a chunk count, the size decides it: 50_000 bytes over 20_480 gives 3 chunks.
        int total = att.TotalChunks > 0 ? att.TotalChunks : (int)Math.Ceiling(att.Size / 20_480.0);
        // The cheap count check runs before checking that every index from 0 to total-1 is
        // present.
        if (total < 1 || att.Chunks.Count < total) return;
        for (int i = 0; i < total; i++)
            if (!att.Chunks.ContainsKey(i)) return;
        try
        {
            using var ms = new MemoryStream();
            for (int i = 0; i < total; i++)
                ms.Write(Convert.FromBase64String(att.Chunks[i]));
            var raw = ms.ToArray();
            if (!string.IsNullOrEmpty(att.Hash))
            {
                var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(raw)).ToLowerInvariant();
                // On a hash mismatch the state is "failed" and the chunks are kept.
                if (!sha.Equals(att.Hash, StringComparison.OrdinalIgnoreCase)) { att.State = "failed"; return; }
            }
            // Success turns the attachment into inline data and drops the chunks.
            att.DataB64 = Convert.ToBase64String(raw);
            att.Size = raw.Length;
            att.Mode = "inline";
            att.State = "received";
            att.Chunks.Clear();
        }
        catch { att.State = "failed"; }
    }

    public async Task RecallAsync(string messageId, CancellationToken ct = default)
    {
        // A missing message and an incoming message raise the same error.
        var message = Store.Messages.FirstOrDefault(m => m.Id == messageId)
            ?? throw new SeltaniaException("Only sent RenteMex can be recalled.");
        if (!message.Outgoing) throw new SeltaniaException("Only sent RenteMex can be recalled.");
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Recipients in To and Cc are deduplicated ignoring case, and any recipient whose peer
        // cannot be resolved is skipped.
        foreach (var address in message.To.Concat(message.Cc).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            JsonObject peer;
            try { peer = await ResolvePeerAsync(address, !SeltaniaCrypto.IsNativeAddress(address), ct); }
            catch { continue; }
            var recall = SeltaniaCrypto.CreateMailPacket(Profile, peer, message.ThreadId, "mail-recall", new JsonObject
            {
                ["v"] = 1,
                ["messageId"] = message.Id,
                ["threadId"] = message.ThreadId,
                ["subject"] = message.Subject,
                ["recalledAt"] = now,
                ["byAddress"] = Address
            });
            Store.EnqueueOutbox(new JsonObject
            {
                ["id"] = recall["id"]!.DeepClone(),
                ["packet"] = recall,
                ["messageId"] = message.Id,
                ["recipientAddress"] = address,
                ["transport"] = "native",
                ["kind"] = "mail-recall",
                ["attempts"] = 0,
                ["sendAt"] = 0
            });
        }
        // The local copy is blanked after the recall packets are queued, then the outbox is
        // flushed and listeners are notified.
        ApplyRecallContent(message);
        Store.Save();
        await ProcessOutboxAsync(ct);
        Raise();
    }

    /// <summary>
    /// Queues a receipt of the given kind back to the sender of an incoming message. Any failure is
    /// swallowed, and outbox processing runs without being awaited.
    /// </summary>
    async Task SendReceiptAsync(MailMessage incoming, string kind)
    {
        if (incoming.Outgoing || string.IsNullOrEmpty(incoming.FromAddress)) return;
        try
        {
            var peer = await ResolvePeerAsync(incoming.FromAddress, !SeltaniaCrypto.IsNativeAddress(incoming.FromAddress));
            var packet = SeltaniaCrypto.CreateMailPacket(Profile, peer, incoming.ThreadId, kind, new JsonObject
            {
                ["messageId"] = incoming.Id,
                ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
            Store.EnqueueOutbox(new JsonObject
            {
                ["id"] = packet["id"]!.DeepClone(),
                ["packet"] = packet,
                ["messageId"] = incoming.Id,
                ["recipientAddress"] = incoming.FromAddress,
                ["transport"] = "native",
                ["kind"] = kind,
                ["attempts"] = 0,
                ["sendAt"] = 0
            });
            _ = ProcessOutboxAsync();
        }
        catch { }
    }

    /// <summary>
    /// Applies a delivery or read receipt to an outgoing message and recomputes its overall status.
    /// </summary>
    void ImportReceipt(string kind, JsonObject payload, JsonObject packet)
    {
        var id = payload["messageId"]?.ToString() ?? "";
        var m = Store.Messages.FirstOrDefault(x => x.Id == id && x.Outgoing);
        if (m is null) return;
        // The recipient is keyed by the packet's senderName or the payload's from, lowercased.
        var who = packet["senderName"]?.ToString() ?? payload["from"]?.ToString() ?? "";
        var key = who.ToLowerInvariant();
        var state = kind == "mail-read" ? "read" : "delivered";
        if (!string.IsNullOrEmpty(key)) m.RecipientStates[key] = state;
        // Read outranks delivered across recipients, so {a: delivered, b: read} gives "read". With
        // no states the status is left unchanged.
        if (m.RecipientStates.Values.Any(v => v == "read")) m.Status = "read";
        else if (m.RecipientStates.Values.Any(v => v == "delivered")) m.Status = "delivered";
        Store.Save();
    }

    /// <summary>
    /// Recall is only applied to incoming messages, with the id taken from messageId or id.
    /// </summary>
    void ImportRecall(JsonObject payload)
    {
        var id = (payload["messageId"] ?? payload["id"])?.ToString() ?? "";
        if (string.IsNullOrEmpty(id)) return;
        var message = Store.Messages.FirstOrDefault(m => m.Id == id);
        if (message is null || message.Outgoing) return;
        ApplyRecallContent(message);
        Store.Save();
    }

    /// <summary>
    /// Both the sender's copy and the receiver's copy are blanked the same way by this method.
    /// </summary>
    static void ApplyRecallContent(MailMessage message)
    {
        message.Text = "";
        message.Html = "<p><em>This message was recalled.</em></p>";
        message.Attachments.Clear();
        message.Status = "recalled";
    }
}
