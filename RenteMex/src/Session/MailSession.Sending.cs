/*
 * Sends mail and manages the mailbox settings and sync messages that go with sending. Settings
 * changes each save the store, queue a profile sync and raise a change notification. QueueSend
 * holds one pending message behind an eight-second undo timer, or hands it straight to SendAsync
 * when scheduled. SendAsync stores the message in the sent folder, then delivers it through the
 * hosted API, per-recipient mesh packets or a single gateway packet for external recipients, and
 * drains the outbox. Device pairing uses MaybeAnnounceJoin and HandleSyncJoin to decide which side
 * sends its mailbox, which QueuePairingMailboxBlob compresses, splits into chunks and queues
 * between a manifest and a completion message.
 */
using System.Net.Sockets;
using System.Net.WebSockets;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using RenteMex.Accounts;
using RenteMex.Crypto;
using RenteMex.Protocol;
using RenteMex.Vault;

namespace RenteMex.Session;

public sealed partial class MailSession
{
    /// <summary>
    /// Removes a draft locally and records a tombstone keyed by draft id, so other devices learn of
    /// the deletion through the sync message that carries the same timestamp.
    /// </summary>
    public void DeleteDraft(string id)
    {
        // SendAsync calls this with an empty replaceDraftId for new messages; that case does
        // nothing and raises no notification.
        if (string.IsNullOrEmpty(id)) return;
        long deletedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Store.Drafts.RemoveAll(d => d.Id == id);
        Store.DraftTombstones[id] = deletedAt;
        Store.Save();
        QueueSync("mail-sync-draft-delete", new JsonObject { ["draftId"] = id, ["deletedAt"] = deletedAt }, "live");
        Raise();
    }

    /// <summary>0 = never, 30 = 30 days; other values fall back to 0.</summary>
    public void SetAutoPurgeTrash(int days)
    {
        // Any value other than 0 or 30 is stored as 0, so SetAutoPurgeTrash(7) turns auto-purge
        // off rather than keeping seven days.
        Store.Settings.AutoPurgeTrashAfterDays = days == 0 || days == 30 ? days : 0;
        Store.Settings.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Store.Save();
        QueueProfileSync();
        // Purging runs right after the setting changes, so switching to 30 days clears old trash
        // at once instead of waiting for a later pass.
        AutoPurgeTrash();
        Raise();
    }

    /// <summary>Vacation / out-of-office: stores the auto-reply period, subject and body and syncs the profile.</summary>
    public void SetVacation(bool enabled, DateTimeOffset start, DateTimeOffset end, string subject, string html)
    {
        Store.Settings.Vacation.Enabled = enabled;
        Store.Settings.Vacation.StartAt = start.ToUnixTimeMilliseconds();
        Store.Settings.Vacation.EndAt = end.ToUnixTimeMilliseconds();
        // A blank subject falls back to the default text; any other subject is cleaned and capped
        // at 240 characters.
        Store.Settings.Vacation.Subject = string.IsNullOrWhiteSpace(subject) ? "Automatic reply" : SeltaniaCrypto.Clean(subject, 240);
        Store.Settings.Vacation.Html = html ?? "";
        Store.Settings.Vacation.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Settings and the vacation block share one timestamp, so a profile sync sees both as
        // changed together.
        Store.Settings.UpdatedAt = Store.Settings.Vacation.UpdatedAt;
        Store.Save();
        QueueProfileSync();
        Raise();
    }

    public void BlockSender(string address)
    {
        string sender = address.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(sender)) return;
        // Blocking also applies to mail already in the store, not only to later arrivals.
        if (!Store.Settings.BlockedSenders.Contains(sender)) Store.Settings.BlockedSenders.Add(sender);
        // move existing messages from this sender to junk
        foreach (MailMessage m in Store.Messages.Where(m => m.FromAddress.Equals(sender, StringComparison.OrdinalIgnoreCase)))
        {
            // Existing mail from the sender is flagged as both junk and trash, placed now.
            m.Junk = true; m.Trash = true; m.PlacementAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        // One save and one profile sync cover both the blocklist change and the moved messages.
        Store.Save();
        QueueProfileSync();
        Raise();
    }

    public void UnblockSender(string address)
    {
        // Every blocklist entry that matches case-insensitively is removed, so a stray duplicate
        // entry cannot keep the sender blocked.
        Store.Settings.BlockedSenders.RemoveAll(s => s.Equals(address, StringComparison.OrdinalIgnoreCase));
        Store.Save();
        QueueProfileSync();
        Raise();
    }

    /// <summary>Adds a mail rule, replacing any existing rule with the same id.</summary>
    public void AddRule(MailRule rule)
    {
        // A rule without an id gets a random one, so it can be replaced or removed by id later.
        if (string.IsNullOrEmpty(rule.Id)) rule.Id = "rule_" + SeltaniaCrypto.RandomId(12);
        // Replacing removes the old rule and appends the new one, so a replaced rule moves to the
        // end of the list.
        Store.Settings.Rules.RemoveAll(r => r.Id == rule.Id);
        Store.Settings.Rules.Add(rule);
        Store.Settings.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Store.Save();
        QueueProfileSync();
        Raise();
    }

    /// <summary>Queues a send with a brief undo window (8s), or schedules it if sendAt is in the future.</summary>
    public void QueueSend(string from, IEnumerable<string> to, IEnumerable<string> cc, IEnumerable<string> bcc,
        string subject, string body, string threadId = "", string replaceDraftId = "",
        long sendAt = 0, IEnumerable<MailAttachment> attachments = null, bool askConfirm = false)
    {
        // Only one pending send exists at a time. A new send cancels the previous undo timer and
        // delivers the earlier pending message at once.
        _undo?.Cancel();
        // The earlier message is delivered without awaiting; DeliverPendingAsync takes _pending
        // before the new assignment below can replace it only if it runs first, so ordering here
        // matters.
        if (_pending != null) _ = DeliverPendingAsync();
        _pending = new PendingSend(from, to.ToList(), cc.ToList(), bcc.ToList(), subject, body, threadId,
            replaceDraftId, sendAt, (attachments ?? Array.Empty<MailAttachment>()).Select(CloneAttachment).ToList(), askConfirm);
        // A sendAt more than one minute (60000 ms) ahead counts as scheduled; SendAsync uses the
        // same threshold, so both agree on which sends get no undo window.
        if (sendAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60000)
        {
            // Scheduled sends skip the undo timer: SendAsync stores the message and queues outbox
            // entries with sendAt, and delivery waits in the outbox.
            Status = "Scheduled"; _ = DeliverPendingAsync(); return;
        }
        Status = "Sending…"; Raise();
        _undo = new CancellationTokenSource();
        CancellationToken ct = _undo.Token;
        _ = Task.Run(async () =>
        {
            // Cancelling the token makes the delay throw, and the task returns without delivering;
            // UndoSend or a newer QueueSend has then taken over the pending message.
            try { await Task.Delay(TimeSpan.FromSeconds(8), ct); } catch { return; }
            await DeliverPendingAsync();
        });
    }

    /// <summary>Cancels a pending send and restores its content as a draft.</summary>
    public void UndoSend()
    {
        _undo?.Cancel();
        // Taken and cleared in one step, so the delivery task and this undo never both get it.
        if (Interlocked.Exchange(ref _pending, null) is PendingSend p)
        {
            RestoreDraft(p);
            Status = "Send cancelled — draft restored";
        }
        Raise();
    }

    /// <summary>Puts a pending send back as its draft, under the same draft id and thread.</summary>
    private void RestoreDraft(PendingSend p) => SaveDraft(new MailDraft
    {
        Id = p.ReplaceDraftId, ThreadId = p.ThreadId,
        From = p.From, To = string.Join(", ", p.To), Cc = string.Join(", ", p.Cc),
        Bcc = string.Join(", ", p.Bcc), Subject = p.Subject, Html = p.Body,
        Attachments = p.Attachments.Select(CloneAttachment).ToList()
    });

    /// <summary>
    /// True only while a message is pending and its timer is still running; a scheduled send never
    /// creates a new timer, so a timer cancelled earlier keeps this false.
    /// </summary>
    public bool CanUndoSend => _pending != null && _undo is { IsCancellationRequested: false };

    /// <summary>
    /// Reached from the undo timer, from a newer QueueSend and from the scheduled branch; whichever
    /// caller exchanges _pending first is the only one that sends.
    /// </summary>
    private async Task DeliverPendingAsync()
    {
        // _pending is taken and cleared in one step before sending, so UndoSend cannot restore a
        // message that is already on its way.
        if (Interlocked.Exchange(ref _pending, null) is not PendingSend p) return;
        try
        {
            // The pending send's fields are passed through unchanged, including SendAt, so a
            // scheduled message keeps its time in the outbox entries.
            await SendAsync(p.From, p.To, p.Cc, p.Bcc, p.Subject, p.Body, p.ThreadId, p.ReplaceDraftId, p.SendAt, attachments: p.Attachments, askConfirm: p.AskConfirm);
            Status = "Sent"; Error = null;
        }
        // A send that fails is kept as its draft, as UndoSend puts a message back.
        catch (Exception ex) { Error = ex.Message; Status = ""; RestoreDraft(p); }
        Raise();
    }

    public async Task SendAsync(
        string from,
        IEnumerable<string> to,
        IEnumerable<string> cc,
        IEnumerable<string> bcc,
        string subject,
        string body,
        string threadId = "",
        string replaceDraftId = "",
        long sendAt = 0,
        CancellationToken ct = default,
        IEnumerable<MailAttachment> attachments = null,
        CalendarInvitation calendarInvitation = null,
        bool askConfirm = false)
    {
         // Cc is normalized with the To list passed in and Bcc with To plus Cc; visibleAddresses
         // ends up holding all three lists, so the delivery loop below also reaches Bcc
         // recipients.
         List<string> toAddresses = NormalizeRecipients(to, null);
         List<string> ccAddresses = NormalizeRecipients(cc, toAddresses);
         List<string> visibleAddresses = toAddresses.Concat(ccAddresses).ToList();
         List<string> bccAddresses = NormalizeRecipients(bcc, visibleAddresses);
        visibleAddresses.AddRange(bccAddresses);
        // Both checks run before anything is stored, so a missing recipient or empty body leaves
        // the store and drafts untouched.
        if (toAddresses.Count == 0) throw new SeltaniaException("Add a recipient.");
        if (string.IsNullOrWhiteSpace(body)) throw new SeltaniaException("Write a message.");
         string html = HtmlText.AsHtml(body);
         string text = HtmlText.DecodeAndStrip(html);
         // If the HTML form strips to nothing, the plain text is taken from the raw body instead.
         if (string.IsNullOrWhiteSpace(text)) text = HtmlText.DecodeAndStrip(body);
         string senderAddress = string.IsNullOrWhiteSpace(from) ? Address : from.Trim().ToLowerInvariant();
        // A from address that is not one of the account's sending addresses is replaced by the
        // account's own address rather than rejected.
        if (!FromAddresses.Contains(senderAddress, StringComparer.OrdinalIgnoreCase)) senderAddress = Address;

        long queuedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        bool scheduled = sendAt > queuedAt + 60000;
         // A reply keeps its thread; a new message starts a thread with a random id.
         string actualThread = string.IsNullOrEmpty(threadId) ? "thread_" + SeltaniaCrypto.RandomId(24) : threadId;
         string messageId = "mail_" + SeltaniaCrypto.RandomId(24);
         string sentFromName = SendAsDisplayName(senderAddress);

         bool sentAsAlias =
           !senderAddress.Equals(Address, StringComparison.OrdinalIgnoreCase);
        MailMessage message = new MailMessage
        {
            Id = messageId, ThreadId = actualThread, FromAddress = senderAddress, FromName = sentFromName,
            To = toAddresses, Cc = ccAddresses, Bcc = bccAddresses,
            Subject = SeltaniaCrypto.Clean(subject, 240), Text = text, Html = html, Outgoing = true,
            Folder = "sent", Status = scheduled ? "scheduled" : "queued", CreatedAt = scheduled ? sendAt : queuedAt,
            Attachments = PrepareAttachments(attachments), CalendarInvitation = calendarInvitation
        };
        // The draft is deleted before the message is stored, so the compose content lives on as
        // the sent message.
        DeleteDraft(replaceDraftId);
        lock (Store) Store.Upsert(message);
        // approve all recipients as known correspondents
        ApproveAddresses(toAddresses.Concat(ccAddresses).Concat(bccAddresses));

        JsonObject payload = MessageJson(message, sentAsAlias);
        // Hosted accounts send through the hosted API only when there are no attachments; with
        // attachments they fall through to mesh and gateway delivery like other accounts.
        if (Record.Kind == AccountKind.Hosted)
        {
            string token = CredentialStore.LoadToken(AccountId) ?? throw new SeltaniaException("Hosted session expired. Add the account again.");
            if (message.Attachments.Count <= 0)
            {
                await _hosted.SendAsync(token, toAddresses, ccAddresses, bccAddresses, subject, text, html, threadId, ct);
                message.Status = "sent";
                QueueSync("mail-sync-message", new JsonObject { ["message"] = payload }, "bulk");
                Store.Save();
                // The message already counts as sent at this point, so an outbox failure here is
                // ignored.
                try { await ProcessOutboxAsync(ct); } catch { }
                Raise();
                return;
            }
        }

        // Native mesh target or external target.
         var meshRecipients =
           new List<(string Address, JsonObject Device)>();
         var external = new List<string>();
        foreach (string recipientAddress in visibleAddresses)
        {
             JsonObject? resolved = null;
            // A lookup that throws counts as no result, so that recipient goes to external
            // delivery.
            try { resolved = await ResolvePeerAsync(recipientAddress, false, ct); } catch { }
            if (IsMeshPeer(recipientAddress, resolved) && resolved != null) meshRecipients.Add((recipientAddress, resolved));
            else external.Add(recipientAddress);
        }

        foreach ((string Address, JsonObject Device) recipient in meshRecipients)
        {
             // Each mesh recipient gets its own packet, built from a per-recipient copy of the
             // payload and addressed to that recipient's device.
             JsonObject packet = SeltaniaCrypto.CreateMailPacket(Profile, recipient.Device, actualThread, "mail-message", new JsonObject { ["message"] = OutboundCopy(payload, recipient.Address) });
            Store.EnqueueOutbox(new JsonObject
            {
                ["id"] = packet["id"]!.DeepClone(), ["packet"] = packet, ["messageId"] = messageId,
                ["recipientAddress"] = recipient.Address, ["transport"] = "native", ["sendAt"] = scheduled ? sendAt : 0,
                ["attempts"] = 0
            });
        }

        if (external.Count > 0)
        {
             JsonObject policy = await _mesh.PolicyAsync(ct);
             bool enabled = SeltaniaCrypto.Flag(policy["externalGatewayEnabled"]);
             bool available = SeltaniaCrypto.Flag(policy["externalGatewayAvailable"]);
            // External delivery needs the gateway both enabled and available in the policy;
            // otherwise the send fails with an error, even when mesh entries were already queued
            // above.
            if (!enabled || !available) throw new SeltaniaException("Internet delivery is temporarily unavailable.");
             // When the policy names no gateway address, the built-in gateway address is used.
             string gatewayAddress = string.IsNullOrWhiteSpace(policy["gatewayAddress"]?.ToString()) ? "gateway@relay.example" : policy["gatewayAddress"].ToString();
            JsonObject gateway = await ResolvePeerAsync(gatewayAddress, true, ct);
             // The confirmation step uses only the first external recipient.
             if (askConfirm) await AttachGotConfirmAsync(payload, message, external[0], ct);
             // All external recipients share one packet sent to the gateway, unlike the
             // one-packet-per-recipient mesh path.
             JsonObject externalPacket = SeltaniaCrypto.CreateMailPacket(Profile, gateway, actualThread, "mail-external-submit", new JsonObject { ["message"] = ExternalMessage(payload, external) });
            Store.EnqueueOutbox(new JsonObject
            {
                ["id"] = externalPacket["id"]!.DeepClone(), ["packet"] = externalPacket, ["messageId"] = messageId,
                ["transport"] = "external", ["sendAt"] = scheduled ? sendAt : 0, ["attempts"] = 0
            });
        }

        QueueSync("mail-sync-message", new JsonObject { ["message"] = payload }, "bulk");
        // Attachment chunks go only to mesh recipients; external recipients receive the
        // attachments through the gateway packet.
        EnqueueAttachmentChunks(message, meshRecipients);
        await ProcessOutboxAsync(ct);
        MailMessage delivered = Store.Messages.FirstOrDefault(m => m.Id == messageId);
        // The status is read back from the store after the outbox runs, so a delivery failure
        // recorded there surfaces to the caller as an exception with the recorded error.
        if (delivered?.Status == "failed") throw new SeltaniaException(Error ?? "Mail was not accepted.");
        // A receipt pushed back while the outbox ran has already moved the status on; it stays.
        if (message.Status is "queued" or "scheduled") message.Status = delivered?.Status == "failed" ? "failed" : scheduled ? "scheduled" : "sent";
        // A message still queued or scheduled is marked sent or scheduled here.
        Store.Save();
        Raise();
    }

    public async Task ChangeHostedPasswordAsync(string currentPassword, string newPassword,
        CancellationToken ct = default)
    {
        // Only hosted accounts can change their password this way, and only while a stored session
        // token exists.
        if (Record.Kind != AccountKind.Hosted) throw new SeltaniaException("Password change is for hosted accounts.");
         string token = CredentialStore.LoadToken(AccountId) ?? throw new SeltaniaException("Hosted session expired.");
        await _hosted.ChangePasswordAsync(token, currentPassword, newPassword, ct);
    }

    // Imports a hosted folder (e.g. spam). Returns the number of new messages.
    private async Task<int> ImportHostedFolderAsync(string folder, CancellationToken ct)
    {
         string token = CredentialStore.LoadToken(AccountId);
        // Without a stored token nothing is imported and 0 is returned, the same result as a
        // folder with no new mail.
        if (string.IsNullOrEmpty(token)) return 0;
        JsonObject page = await _hosted.MessagesAsync(token, folder, ct);
         JsonArray? messages = page["messages"] as JsonArray;
        if (messages == null) return 0;
        int added = 0;
        foreach (JsonObject json in messages.OfType<JsonObject>())
        {
             string id = json["id"]?.ToString() ?? "";
            // Entries without an id, or with an id already in the store, are skipped, so importing
            // the same folder twice adds nothing the second time.
            if (!string.IsNullOrEmpty(id) && !Store.Messages.Any(m => m.Id == id))
            {
                MailMessage local = FromRemote(json, folder);
                Store.Messages.Add(local); ApplyStoredFlags(local); ApplyInboundCalendarInvitation(local); added++;
            }
        }
        if (added > 0)
        {
            // Thread flags are applied again to all stored threads so that new messages pick up
            // flags already set on their threads; the store is saved only when something was
            // added.
            foreach (var kv in Store.ThreadFlags.ToList()) ApplyThreadFlags(kv.Key, kv.Value);
            Store.Save();
        }
        return added;
    }
    private void MaybeAnnounceJoin()
    {
         long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
         // A device without mail is pairing, which relaxes the throttle and sets the "pairing"
         // flag.
         bool empty = Store.Messages.Count == 0;
        // At most one announcement every 15 seconds; a device that already has mail waits 12
        // minutes (720000 ms). For example, 10 minutes after the last join an empty device
        // announces again and a device with mail does not.
        if (Store.LastJoinedAt > 0 && now - Store.LastJoinedAt < 15000) return;
        if (!empty && Store.LastJoinedAt > 0 && now - Store.LastJoinedAt < 720000) return;
        QueueSync("mail-sync-join", new JsonObject
        {
            ["device"] = new JsonObject
            {
                ["id"] = Store.DeviceId, ["mailboxId"] = Store.DeviceMailboxId,
                ["label"] = "SELTANIA Windows", ["createdAt"] = Store.DeviceCreatedAt, ["lastSeenAt"] = now
            },
            ["requestSnapshot"] = true, ["protocol"] = 2,
            ["state"] = new JsonObject
            {
                ["messages"] = Store.Messages.Count, ["drafts"] = Store.Drafts.Count,
                ["folders"] = Store.Folders.Count, ["contacts"] = Store.Contacts.Count,
                ["appVersion"] = "0.8.0", ["discardBefore"] = 0, ["pairing"] = empty
            }
        }, "live");
        // The time is recorded only when an announcement is actually queued, so throttled calls do
        // not push the next one further out.
        Store.LastJoinedAt = now;
        Store.Save();
    }

    /// <summary>
    /// Turns a text blob chunk back into bytes, the reverse of the base64url step in
    /// QueuePairingMailboxBlob.
    /// </summary>
    private static byte[] DecodeBlobBytes(string packed)
    {
        // Base64url first, then accept classic base64 from clients that kept '+' and '/'.
        try { return SeltaniaCrypto.Base64UrlDecode(packed); }
        catch { return SeltaniaCrypto.Base64Decode(packed); }
    }

    /// <summary>
    /// An encoding containing "raw" means raw deflate and any other non-identity label means gzip;
    /// if that fails the other format is tried, and if both fail the bytes are returned unchanged.
    /// </summary>
    private static byte[] InflateIfNeeded(byte[] bytes, string encoding)
    {
        if (encoding is "identity" or "" || bytes.Length == 0) return bytes;
        try { return Inflate(bytes, encoding.Contains("raw", StringComparison.OrdinalIgnoreCase)); }
        catch
        {
            // Tolerant fallback for peers mislabeling format
            try { return Inflate(bytes, !encoding.Contains("raw", StringComparison.OrdinalIgnoreCase)); }
            catch { return bytes; }
        }
    }

    private static byte[] Inflate(byte[] bytes, bool raw)
    {
        // DeflateStream reads raw deflate data and GZipStream reads the gzip wrapper around it,
        // which is why the raw flag picks the stream.
        using (var input = new MemoryStream(bytes))
        using (Stream decompressor = raw
                   ? new DeflateStream(input, CompressionMode.Decompress)
                   : new GZipStream(input, CompressionMode.Decompress))
        using (var output = new MemoryStream())
        {
            decompressor.CopyTo(output);
            return output.ToArray();
        }
    }

    /// <summary>
    /// Accepts a single contact object (one with an "address" key), an object whose values are
    /// contacts, or an array of contacts; entries that yield no address are skipped.
    /// </summary>
    private void ImportContactsNode(JsonNode node)
    {
        if (node is JsonObject o)
        {
            if (o["address"] != null) { var c = ContactFromSync(o); if (!string.IsNullOrEmpty(c.Address)) Store.UpsertContact(c); return; }
            foreach (var kv in o) if (kv.Value is JsonObject m) { var c = ContactFromSync(m); if (!string.IsNullOrEmpty(c.Address)) Store.UpsertContact(c); }
        }
        else if (node is JsonArray a)
            foreach (var m in a.OfType<JsonObject>()) { var c = ContactFromSync(m); if (!string.IsNullOrEmpty(c.Address)) Store.UpsertContact(c); }
    }

    /// <summary>Adds message senders/recipients and chat peers to the contacts.</summary>
    private int SeedContactsFromMailbox()
    {
        int added = 0;
        void Add(string address, string name)
        {
            address = address.Trim().ToLowerInvariant();
            // Addresses are trimmed and lowercased. Empty addresses, the account's own address,
            // duplicates of existing contacts and deleted contacts are not added.
            if (address.Length == 0 || address == Address.ToLowerInvariant() || Store.Contacts.Any(c => c.Address == address) || Store.DeletedContacts.Contains(address)) return;
            // The contact id is derived from the lowercased address, so one address always maps to
            // the same id.
            Store.Contacts.Add(new MailContact { Id = "contact_" + address, Address = address, DisplayName = SeltaniaCrypto.Clean(name, 160) });
            added++;
        }
        foreach (MailMessage m in Store.Messages)
        {
            // Only From, To and Cc addresses are used; Bcc lists are not seeded as contacts.
            Add(m.FromAddress, m.FromName);
            foreach (string r in m.To) Add(r, "");
            foreach (string r in m.Cc) Add(r, "");
        }
        foreach (ChatThread t in Store.ChatThreads) Add(t.PeerAddress, t.PeerName);
        // The store is saved only when at least one contact was added, and the count is returned
        // to the caller.
        if (added > 0) Store.Save();
        return added;
    }

    /// <summary>Another device joins: records it as a peer and, when it requests a snapshot, sends the mailbox as a pairing blob.
    /// If the local mailbox is empty or much smaller than the remote one, this device announces its own join instead.</summary>
    private void HandleSyncJoin(JsonObject payload)
    {
         JsonObject? device = payload["device"] as JsonObject;
        if (device == null) return;
         string deviceId = device["id"]?.ToString() ?? "";
        // Announcements without an id, and this device's own announcements echoed back, are
        // ignored.
        if (deviceId.Length == 0 || deviceId == Store.DeviceId) return;
        // The device is recorded as a peer even when it asks for no snapshot.
        _peers[deviceId] = device;
        if (!SeltaniaCrypto.Flag(payload["requestSnapshot"])) return;
         // A missing state or message count reads as 0 remote messages.
         int remoteCount = (int)SeltaniaCrypto.Long((payload["state"] as JsonObject)?["messages"]);
         int localCount = Store.Messages.Count;
        // Two devices without mail have nothing to exchange.
        if (localCount == 0 && remoteCount == 0) return;
        // This device yields when it holds less than half the remote count. With 100 remote
        // messages, 40 local ones fall below 50 and this device announces its own join; 60 local
        // ones lead to sending the mailbox.
        if (localCount == 0 || (remoteCount > 0 && localCount < Math.Max(1, remoteCount / 2)))
        {
            // LastJoinedAt is reset so MaybeAnnounceJoin's throttle cannot suppress this
            // announcement.
            Store.LastJoinedAt = 0; MaybeAnnounceJoin(); return;
        }
        // force bypasses the 45-second per-mailbox limit, since the other device asked for a
        // snapshot.
        QueuePairingMailboxBlob(device, force: true);
    }

    private void QueuePairingMailboxBlob(JsonObject device, bool force)
    {
        string mailboxId = device["mailboxId"]?.ToString() ?? "";
        // A device without a mailbox id, or one sharing this device's mailbox id, is not sent a
        // blob.
        if (string.IsNullOrEmpty(mailboxId) || mailboxId == Store.DeviceMailboxId) return;
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (!force && _blobSentAt.TryGetValue(mailboxId, out long previous) && now - previous < 45000) return;
        _blobSentAt[mailboxId] = now;

        string[] recipients = [mailboxId];
        JsonObject archive = BuildPairingMailboxArchive();
        byte[] raw = Encoding.UTF8.GetBytes(archive.ToJsonString());
        byte[] packed = DeflateRaw(raw);
        string encoding = "deflate-raw";
        // If compression does not shrink the archive, the raw bytes are sent and labelled
        // identity, which InflateIfNeeded passes through unchanged.
        if (packed.Length >= raw.Length) { packed = raw; encoding = "identity"; }
        string encoded = SeltaniaCrypto.Base64UrlEncode(packed);
        List<string> parts = [];
        // The encoded text is cut into pieces of PairingBlobChunkChars characters; a text 2.5
        // times that size gives three parts, the last one half-length.
        for (int offset = 0; offset < encoded.Length; offset += PairingBlobChunkChars)
            parts.Add(encoded.Substring(offset, Math.Min(PairingBlobChunkChars, encoded.Length - offset)));

        string blobId = "pblob_" + SeltaniaCrypto.RandomId(18);
        JsonNode counts = archive["counts"]?.DeepClone();
        // The manifest goes out first on the live channel so the receiver knows the blob id, chunk
        // count and encoding before the bulk chunks arrive.
        QueueSync("mail-sync-blob-manifest", new JsonObject
        {
            ["blobId"] = blobId, ["totalChunks"] = parts.Count, ["encoding"] = encoding,
            ["rawBytes"] = raw.Length, ["packedBytes"] = packed.Length, ["counts"] = counts,
            ["sourceDevice"] = SourceDeviceJson(), ["protocol"] = 2, ["createdAt"] = now
        }, "live", recipients);
        for (int index = 0; index < parts.Count; index++)
            QueueSync("mail-sync-blob-chunk", new JsonObject
            {
                ["blobId"] = blobId, ["index"] = index, ["totalChunks"] = parts.Count, ["data"] = parts[index]
            }, "bulk", recipients);
        // The completion message repeats the blob id and counts so the receiver can match it to
        // the chunks.
        QueueSync("mail-sync-complete", new JsonObject
        {
            ["snapshotAt"] = now, ["sourceDevice"] = SourceDeviceJson(), ["protocol"] = 2,
            ["counts"] = counts?.DeepClone(), ["blobId"] = blobId, ["transfer"] = "pairing-blob"
        }, "bulk", recipients);
        // Sizes under 1024 packed bytes still show as 1 KB because of Math.Max.
        Status = $"Sending mailbox file… {parts.Count} part{(parts.Count == 1 ? "" : "s")} ({Math.Max(1, packed.Length / 1024)} KB)";
        RaiseStatus();
        _ = ProcessOutboxAsync();
    }

    /// <summary>
    /// Builds a new object with a fresh lastSeenAt on each call, so the manifest and completion
    /// messages each carry their own copy.
    /// </summary>
    private JsonObject SourceDeviceJson() => new()
    {
        ["id"] = Store.DeviceId, ["mailboxId"] = Store.DeviceMailboxId, ["label"] = "SELTANIA Windows",
        ["createdAt"] = Store.DeviceCreatedAt, ["lastSeenAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
    };

}
