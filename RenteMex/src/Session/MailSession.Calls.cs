/*
 * Handles the call and chat side of the mail session. Incoming call signals are routed by kind
 * into the shared ActiveCall, the Status text and CallSignal events. Outgoing signals are stamped
 * with common fields, wrapped as mail packets, queued in Store's outbox and flushed at once.
 * Outgoing call signals need ActiveCall to be set first, or they throw. Chat read marking, chat
 * sending and draft saving share the same Store, which is saved after each local change and before
 * any network work.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using RenteMex.Vault;
using RenteMex.Crypto;
using RenteMex.Calls;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenteMex;

namespace RenteMex.Session;

public sealed partial class MailSession
{
    /// <summary>
    /// Builds the body of an outgoing invite. With a ring length of 30,000 ms and now = 1,000,000,
    /// expiresAt is 1,030,000; the receiver's ImportCallSignal uses that value to drop stale
    /// invites and to size its ring timer. An empty HubAddress falls back to this session's own
    /// Address.
    /// </summary>
    private JsonObject InvitePayload(LiveCall call, long now)
    {
        return new JsonObject
        {
            ["v"] = 1,
            ["callId"] = call.Id,
            ["kind"] = call.Kind,
            ["callerName"] = DisplayName,
            ["callerAddress"] = Address,
            ["from"] = Address,
            ["createdAt"] = now,
            ["expiresAt"] = now + CallRingMs,
            ["conference"] = call.IsConference,
            ["hubAddress"] = string.IsNullOrEmpty(call.HubAddress) ? Address : call.HubAddress,
            ["platform"] = "windows",
            ["maxParticipants"] = CallHub.MaxParticipants
        };
    }

    /// <summary>Tell peers the call is over and clear local state.</summary>
    public async Task EndCallAsync(CancellationToken ct = default)
    {
        // The call is read once, so every later step works on the same call object even though
        // ActiveCall is cleared at the end.
        var call = ActiveCall;
        if (call == null) return;
        // Recipients are every leg address plus every participant, minus blanks, this session's
        // own address and "grp_" ids, deduplicated without regard to case. Only when that list is
        // empty does it fall back to call.Peer. A "grp_" peer becomes "", which the second Where
        // removes, so a group call with no legs signals nobody.
        var signalPeers = call.Legs.Select(l => l.Address)
            .Concat(call.Participants)
            .Where(a => !string.IsNullOrWhiteSpace(a) && !a.Equals(Address, StringComparison.OrdinalIgnoreCase) && !a.StartsWith("grp_", StringComparison.Ordinal))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .DefaultIfEmpty(call.Peer.StartsWith("grp_", StringComparison.Ordinal) ? "" : call.Peer)
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .ToList();
        // One shared payload is built here; each send below gets a DeepClone so every packet works
        // on its own copy.
        var payload = new JsonObject
        {
            ["v"] = 1,
            ["callId"] = call.Id,
            ["kind"] = call.Kind,
            ["from"] = Address,
            ["endedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["reason"] = "hangup"
        };
        // A failure for one address is swallowed so the remaining peers are still told. Local
        // state is cleared afterwards whatever happened.
        foreach (var address in signalPeers)
        {
            try
            {
                var peer = await ResolvePeerAsync(address, !SeltaniaCrypto.IsNativeAddress(address), ct);
                await SendCallSignalAsync(peer, address, "mail-call-end", (JsonObject)payload.DeepClone(), ct);
            }
            catch { /* best effort — other legs may already be gone */ }
        }
        ActiveCall = null;
        ClearCallTimers();
        Status = "Call ended";
        RaiseStatus();
    }

    /// <summary>
    /// Entry point for every incoming call signal; both the "mail-call-*" and the "call-*"
    /// spellings are accepted. Only an invite can create ActiveCall. Every other kind is ignored
    /// unless a call is active and its callId matches the payload's, or the payload's callId is
    /// empty. Most branches finish by raising CallSignal with the payload.
    /// </summary>
    private void ImportCallSignal(string kind, JsonObject payload)
    {
        var callId = payload["callId"]?.ToString() ?? "";
        // callerAddress is preferred over from, and the result is normalised through
        // AnyMailAddress before any comparison.
        var from = SeltaniaCrypto.AnyMailAddress(payload["callerAddress"]?.ToString() ?? payload["from"]?.ToString() ?? "");
        // End/decline often omit `from` — resolve the leg by callId so the hub drops the right branch.
        if (string.IsNullOrEmpty(from) && ActiveCall != null && ActiveCall.Id == callId)
            from = ActiveCall.Peer;
        // A signal whose sender equals this session's Address is dropped, unless it is an accept.
        var self = !string.IsNullOrEmpty(from) && from.Equals(Address, StringComparison.OrdinalIgnoreCase);
        if (self && kind is not ("mail-call-accept" or "call-accept"))
            return;

        if (kind is "mail-call-invite" or "call-invite")
        {
            // Already on a call, so the invite is answered with a fire-and-forget "busy" decline
            // and the current call is left untouched. The decline goes out only when both callId
            // and sender are known.
            if (ActiveCall != null)
            {
                if (!string.IsNullOrEmpty(callId) && !string.IsNullOrEmpty(from))
                    _ = SendCallSignalToAddressAsync(from, "mail-call-decline",
                        new JsonObject
                        {
                            ["v"] = 1,
                            ["callId"] = callId,
                            ["kind"] = payload["kind"]?.ToString() == "video" ? "video" : "voice",
                            ["from"] = Address,
                            ["reason"] = "busy",
                            ["declinedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        });
                return;
            }
            // JSON true (which ToString gives as "true"), the string "True" and "1" all count as a
            // conference; anything else starts a p2p call.
            var conference = payload["conference"]?.ToString() is "true" or "True" or "1";
            var expires = SeltaniaCrypto.Long(payload["expiresAt"], 0);
            // An expiresAt of 0 or below means no expiry. A past expiry drops the invite silently,
            // with no decline sent back.
            if (expires > 0 && expires < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) return;
            // The new incoming call is a leaf in conference mode and p2p otherwise. Its hub
            // defaults to the sender, and its participants start as the sender and this session.
            ActiveCall = new LiveCall
            {
                Id = callId,
                Peer = from,
                Kind = payload["kind"]?.ToString() == "video" ? "video" : "voice",
                Direction = "incoming",
                Status = "ringing",
                Mode = conference ? "leaf" : "p2p",
                HubAddress = payload["hubAddress"]?.ToString() ?? from,
                Participants = new List<string> { from, Address }
            };
            // Gives the caller a leg entry. Accept, offer, answer and ICE handling later reach
            // per-leg state through the same Leg call.
            ActiveCall.Leg(from);
            Status = CallAnnounce.IncomingStatus(ActiveCall!.Kind, from);
            // Rings for the time left until expiry, clamped between 1,000 ms and CallRingMs. With
            // a 30,000 ms CallRingMs, 12,000 ms left rings for 12,000 ms, 300 ms left rings for
            // 1,000 ms, and no expiry rings for the full 30,000 ms. The Min with int.MaxValue
            // keeps the int cast in range.
            var ringMs = expires <= 0
                ? CallRingMs
                : Math.Clamp(expires - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 1000L, CallRingMs);
            StartIncomingRingTimer(ActiveCall!, (int)Math.Min(ringMs, int.MaxValue));
            RaiseStatus();
            CallSignal?.Invoke(this, new CallSignalEventArgs(kind, payload));
            return;
        }

        if (ActiveCall == null) return;
        if (!string.IsNullOrEmpty(callId) && ActiveCall.Id != callId) return;

        if (kind is "mail-call-end" or "call-end" or "mail-call-decline" or "call-decline")
        {
            // A reason is read only for declines; a null reason gives the plain "Call ended" text.
            var reason = kind.Contains("decline", StringComparison.Ordinal) ? payload["reason"]?.ToString() : null;
            // A hub removes only the sender's leg and participant entry, then reports
            // "call-leave". The call itself ends only when no legs remain; otherwise the status
            // shows the remaining count, such as "2 still on the call".
            if (ActiveCall.IsHub && !string.IsNullOrEmpty(from))
            {
                // Remove only this remote leg — keep the shared local branch until last leg leaves,
                // so one caller hanging up cannot tear down the other callee's audio.
                ActiveCall.Legs.RemoveAll(l => l.Address.Equals(from, StringComparison.OrdinalIgnoreCase));
                ActiveCall.Participants.RemoveAll(a => a.Equals(from, StringComparison.OrdinalIgnoreCase));
                CallSignal?.Invoke(this, new CallSignalEventArgs("call-leave", payload));
                if (ActiveCall.Legs.Count == 0)
                {
                    ActiveCall = null;
                    Status = reason == null ? "Call ended" : CallAnnounce.DeclineCopy(reason);
                }
                else
                {
                    Status = $"{ActiveCall.Legs.Count} still on the call";
                }
                RaiseStatus();
                return;
            }
            // Outside hub mode, or when the sender is unknown, any end or decline tears the whole
            // call down.
            ActiveCall = null;
            ClearCallTimers();
            Status = reason == null ? "Call ended" : CallAnnounce.DeclineCopy(reason);
            RaiseStatus();
            return;
        }

        if (kind is "mail-call-accept" or "call-accept")
        {
            // Repeated accepts are ignored once the sender's leg is already connecting or
            // connected. Without a sender, the check falls back to the call-level status.
            if (!string.IsNullOrEmpty(from))
            {
                var legAccept = ActiveCall.Leg(from);
                if (legAccept.Status is "connecting" or "connected") return;
                legAccept.Status = "connecting";
            }
            else if (ActiveCall.Status is "connecting" or "connected")
            {
                return;
            }
            ActiveCall.Status = "connecting";
            ClearCallTimers();
            Status = ActiveCall.IsHub ? from + " joined — this PC is mixing the call" : "Connecting to " + ActiveCall.Peer + "…";
            // "peer" is added so CallSignal handlers can tell which leg the signal belongs to;
            // offers, answers and ICE candidates do the same.
            payload["peer"] = from;
            RaiseStatus();
            CallSignal?.Invoke(this, new CallSignalEventArgs(kind, payload));
            return;
        }

        if (kind is "mail-call-stats" or "call-stats")
        {
            HandleCallStats(from, payload);
            return;
        }

        if (kind is "mail-call-offer" or "call-offer")
        {
            // The offer is stored on the call and on the sender's leg. In hub mode the call-level
            // slot keeps only the latest offer from any leg.
            if (payload["description"] is JsonObject offer)
            {
                ActiveCall.PendingOffer = offer;
                if (!string.IsNullOrEmpty(from)) ActiveCall.Leg(from).PendingOffer = offer;
            }
            payload["peer"] = from;
            CallSignal?.Invoke(this, new CallSignalEventArgs(kind, payload));
            return;
        }

        if (kind is "mail-call-answer" or "call-answer")
        {
            if (payload["description"] is JsonObject answer)
            {
                ActiveCall.PendingAnswer = answer;
                if (!string.IsNullOrEmpty(from)) ActiveCall.Leg(from).PendingAnswer = answer;
            }
            // An answer marks both the call and the sender's leg connected, whatever their status
            // was. A hub shows the leg count, for example "Hosting video conference (2)".
            ActiveCall.Status = "connected";
            if (!string.IsNullOrEmpty(from)) ActiveCall.Leg(from).Status = "connected";
            Status = ActiveCall.IsHub
                ? $"Hosting {ActiveCall.Kind} conference ({ActiveCall.Legs.Count})"
                : "In " + ActiveCall.Kind + " call with " + ActiveCall.Peer;
            payload["peer"] = from;
            RaiseStatus();
            CallSignal?.Invoke(this, new CallSignalEventArgs(kind, payload));
            return;
        }

        if (kind is "mail-call-ice" or "call-ice")
        {
            // Candidates accumulate in both the call-level list and the leg's list. A candidate
            // that is not an object is not stored, but the event is still raised.
            if (payload["candidate"] is JsonObject cand)
            {
                ActiveCall.PendingIce.Add(cand);
                if (!string.IsNullOrEmpty(from)) ActiveCall.Leg(from).PendingIce.Add(cand);
            }
            payload["peer"] = from;
            CallSignal?.Invoke(this, new CallSignalEventArgs(kind, payload));
        }
    }

    /// <summary>
    /// Hub election uses only two entries: this session's stats and the sender's reported stats.
    /// Missing or unparsable remote fields default to 0 kbps uplink, 80 ms RTT, 40 % CPU and
    /// canHost false.
    /// </summary>
    private void HandleCallStats(string from, JsonObject payload)
    {
        if (ActiveCall == null || string.IsNullOrEmpty(from)) return;
        var stats = new List<CallStats>
        {
            LocalCallStats(),
            new CallStats
            {
                Address = from,
                Platform = payload["platform"]?.ToString() ?? "",
                UplinkKbps = double.TryParse(payload["uplinkKbps"]?.ToString(), out var up) ? up : 0,
                RttMs = double.TryParse(payload["rttMs"]?.ToString(), out var rt) ? rt : 80,
                CpuPercent = double.TryParse(payload["cpuPercent"]?.ToString(), out var cpu) ? cpu : 40,
                CanHost = payload["canHost"]?.ToString() is "true" or "True" or "1"
            }
        };
        // CallHub.CanHandoff decides from the stats and the participant count whether a move is
        // allowed at all. An empty result from Elect, or an unchanged hub, leaves everything as it
        // was.
        if (!CallHub.CanHandoff(stats, ActiveCall.Participants.Count)) return;
        var next = CallHub.Elect(stats, ActiveCall.HubAddress);
        if (string.IsNullOrEmpty(next) || next.Equals(ActiveCall.HubAddress, StringComparison.OrdinalIgnoreCase)) return;
        ActiveCall.HubAddress = next;
        // This session becomes "hub" only when it is the one elected; otherwise it is "leaf". A
        // "call-hub" event then carries the new hub and the reporting peer.
        ActiveCall.Mode = next.Equals(Address, StringComparison.OrdinalIgnoreCase) ? "hub" : "leaf";
        Status = ActiveCall.IsHub ? "This PC took over mixing the conference" : "Call quality moved to " + next;
        RaiseStatus();
        CallSignal?.Invoke(this, new CallSignalEventArgs("call-hub", new JsonObject
        {
            ["hubAddress"] = next,
            ["peer"] = from
        }));
    }

    /// <summary>
    /// All values are fixed except CPU, which is 55 with fewer than 4 processors and 28 otherwise.
    /// Math.Min(90, …) never lowers either value.
    /// </summary>
    public CallStats LocalCallStats() => new()
    {
        Address = Address,
        Platform = "windows",
        UplinkKbps = 8000,
        RttMs = 28,
        CpuPercent = Math.Min(90, Environment.ProcessorCount < 4 ? 55 : 28),
        CanHost = true
    };

    /// <summary>
    /// Offer, answer and ICE sends wrap their object under "description" or "candidate". A null
    /// peerAddress is resolved by SendCallKindToAsync.
    /// </summary>
    public Task SendCallOfferAsync(JsonObject description, string? peerAddress = null, CancellationToken ct = default) =>
        SendCallKindToAsync(peerAddress, "mail-call-offer", new JsonObject { ["description"] = description }, ct);

    public Task SendCallAnswerAsync(JsonObject description, string? peerAddress = null, CancellationToken ct = default) =>
        SendCallKindToAsync(peerAddress, "mail-call-answer", new JsonObject { ["description"] = description }, ct);

    public Task SendCallIceAsync(JsonObject candidate, string? peerAddress = null, CancellationToken ct = default) =>
        SendCallKindToAsync(peerAddress, "mail-call-ice", new JsonObject { ["candidate"] = candidate }, ct);

    /// <summary>
    /// Throws when there is no live call. Local status switches to connecting and timers are
    /// cleared before the send, so an exception from the send reaches the caller after that change.
    /// </summary>
    public async Task SendCallAcceptAsync(CancellationToken ct = default)
    {
        var call = ActiveCall ?? throw new SeltaniaException("No live call.");
        call.Status = "connecting";
        ClearCallTimers();
        Status = "Connecting to " + call.Peer + "…";
        RaiseStatus();
        await SendActiveCallKindAsync("mail-call-accept", new JsonObject { ["acceptedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }, ct);
    }

    /// <summary>
    /// An empty or whitespace reason becomes "declined". Send failures are swallowed, and the call
    /// is cleared locally either way.
    /// </summary>
    public async Task SendCallDeclineAsync(string reason = "declined", CancellationToken ct = default)
    {
        if (ActiveCall == null) return;
        var extra = new JsonObject
        {
            ["declinedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["reason"] = string.IsNullOrWhiteSpace(reason) ? "declined" : reason
        };
        try { await SendActiveCallKindAsync("mail-call-decline", extra, ct); }
        catch { /* peer may be offline */ }
        ActiveCall = null;
        ClearCallTimers();
        Status = "Call declined";
        RaiseStatus();
    }

    public Task SendCallStatsAsync(JsonObject extra, CancellationToken ct = default) =>
        SendActiveCallKindAsync("mail-call-stats", extra, ct);

    private async Task SendCallKindToAsync(string? peerAddress, string kind, JsonObject extra, CancellationToken ct)
    {
        var call = ActiveCall ?? throw new SeltaniaException("No live call.");
        var target = peerAddress;
        // The target falls back from the explicit address to call.Peer and then to the first leg.
        // Each step skips blanks and "grp_" ids, and "No call peer." is thrown when none fits.
        if (string.IsNullOrWhiteSpace(target) || target.StartsWith("grp_", StringComparison.Ordinal))
            target = call.Peer;
        if (string.IsNullOrWhiteSpace(target) || target.StartsWith("grp_", StringComparison.Ordinal))
            target = call.Legs.FirstOrDefault()?.Address ?? "";
        if (string.IsNullOrWhiteSpace(target) || target.StartsWith("grp_", StringComparison.Ordinal))
            throw new SeltaniaException("No call peer.");

        // These common fields are written into the caller's extra object in place, overwriting any
        // of the same names.
        extra["v"] = 1;
        extra["callId"] = call.Id;
        extra["targetId"] = target;
        extra["kind"] = call.Kind;
        extra["from"] = Address;
        extra["platform"] = "windows";
        extra["hub"] = call.IsHub;
        var peer = await ResolvePeerAsync(target, !SeltaniaCrypto.IsNativeAddress(target), ct);
        await SendCallSignalAsync(peer, target, kind, extra, ct);
    }

    /// <summary>
    /// Targets the active call's peer; with no active call it passes null, and SendCallKindToAsync
    /// then throws "No live call.".
    /// </summary>
    private Task SendActiveCallKindAsync(string kind, JsonObject extra, CancellationToken ct) =>
        SendCallKindToAsync(ActiveCall?.Peer, kind, extra, ct);

    private async Task SendCallSignalAsync(JsonObject peer, string address, string kind, JsonObject payload, CancellationToken ct = default)
    {
        // The signal rides on the chat thread id derived from the address.
        var packet = SeltaniaCrypto.CreateMailPacket(Profile, peer, SeltaniaCrypto.ChatThreadIdForPeer(address), kind, payload);
        // The packet id is DeepCloned because the packet already owns that node. attempts and
        // sendAt start at 0, and the outbox is processed straight away.
        Store.EnqueueOutbox(new JsonObject
        {
            ["id"] = packet["id"]!.DeepClone(),
            ["packet"] = packet,
            ["recipientAddress"] = address,
            ["transport"] = "native",
            ["kind"] = kind,
            ["attempts"] = 0,
            ["sendAt"] = 0
        });
        await ProcessOutboxAsync(ct);
    }

    // ---- Device link + chat send/receipts ------------------------------------

    public string DeviceLinkUrl() => "https://mail.example/#add-phone=" + Uri.EscapeDataString(Address);

    public void MarkChatRead(string peerAddress)
    {
        // A thread matches by peer address without regard to case, or by the thread id derived
        // from the address.
        var thread = Store.ChatThreads.FirstOrDefault(t =>
            t.PeerAddress.Equals(peerAddress, StringComparison.OrdinalIgnoreCase) ||
            t.Id == SeltaniaCrypto.ChatThreadIdForPeer(peerAddress));
        // Nothing happens for an unknown or already-read thread, so repeated calls send no extra
        // read receipts. The receipt is sent fire-and-forget only after the save.
        if (thread == null || thread.Unread == 0) return;
        thread.Unread = 0;
        Store.Save();
        RaiseStatus();
        _ = SendChatReceiptAsync(thread, "mail-chat-read");
    }

    /// <summary>
    /// Unread counts from threads still marked as requests are left out of the total.
    /// </summary>
    public int ChatUnreadTotal => Store.ChatThreads.Where(t => !t.Request).Sum(t => t.Unread);

    public Task SendChatAsync(string peerAddress, string text, CancellationToken ct = default)
    {
        return SendChatAsync(peerAddress, text, null, ct);
    }

    /// <summary>Send a chat message (text, attachments, or both).</summary>
    public async Task SendChatAsync(string peerAddress, string text, IEnumerable<MailAttachment>? attachments, CancellationToken ct = default)
    {
        // Needs non-blank text or at least one attachment.
        if (string.IsNullOrWhiteSpace(text) && (attachments == null || !attachments.Any()))
            throw new SeltaniaException("Write a message.");
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var thread = EnsureChatThread(peerAddress);
        // Writing to a real peer approves that address and clears the request flag on the thread.
        if (!thread.SelfNote && !string.IsNullOrWhiteSpace(thread.PeerAddress) && thread.PeerAddress != "self")
        {
            ApproveAddresses([thread.PeerAddress]);
            thread.Request = false;
        }
        var files = PrepareAttachments(attachments);
        // With blank text the preview names the file: "Attachment: a.pdf" for one file, "3
        // attachments" for three.
        var preview = string.IsNullOrWhiteSpace(text)
            ? (files.Count == 1 ? "Attachment: " + files[0].Name : files.Count + " attachments")
            : text.Trim();
        var message = new ChatMessage
        {
            Id = "chatmsg_" + SeltaniaCrypto.RandomId(16),
            ThreadId = thread.Id,
            Text = preview,
            Outgoing = true,
            SenderName = DisplayName,
            CreatedAt = now,
            Status = "sent",
            Attachments = files
        };
        // The message is stored as "sent" and queued for sync before any delivery. Self-notes stop
        // here.
        Store.ChatMessages.Add(message);
        thread.LastPreview = message.Text;
        thread.UpdatedAt = now;
        Store.Save();
        QueueChatSync(thread, message);
        if (thread.SelfNote) { Raise(); return; }

        // A direct thread sends to its peer; a group sends to every member except this session.
        var recipients = !thread.IsGroup
            ? new List<string> { thread.PeerAddress }
            : thread.Members.Select(m => m.Address).Where(a => !a.Equals(Address, StringComparison.OrdinalIgnoreCase)).ToList();

        foreach (var address in recipients)
        {
            JsonObject recipientPeer;
            // A peer that cannot be resolved aborts the loop with an exception; entries already
            // queued for earlier recipients stay in the outbox.
            try { recipientPeer = await ResolvePeerAsync(address, !SeltaniaCrypto.IsNativeAddress(address), ct); }
            catch (Exception ex) when (IsUnavailablePeer(ex)) { throw new SeltaniaException(address + " is not on SELTANIA. Messages only deliver on the SELTANIA network."); }
            var chatBody = new JsonObject
            {
                ["v"] = 2,
                ["id"] = message.Id,
                ["threadId"] = thread.Id,
                ["groupId"] = thread.GroupId,
                ["members"] = JsonSerializer.SerializeToNode(thread.Members, JsonSerializerOptions.Web),
                ["text"] = message.Text,
                ["senderAddress"] = Address,
                ["senderName"] = DisplayName,
                ["createdAt"] = now,
                ["attachments"] = AttachmentArray(files)
            };
            var packet = SeltaniaCrypto.CreateMailPacket(Profile, recipientPeer, thread.Id, "mail-chat-message", new JsonObject { ["message"] = chatBody });
            Store.EnqueueOutbox(new JsonObject
            {
                ["id"] = packet["id"]!.DeepClone(),
                ["packet"] = packet,
                ["messageId"] = message.Id,
                ["recipientAddress"] = address,
                ["transport"] = "native",
                ["kind"] = "mail-chat-message",
                ["sendAt"] = 0,
                ["attempts"] = 0
            });
            // File chunks for this recipient are queued after the message entry.
            EnqueueChatFileChunks(message, address, recipientPeer, thread.Id);
        }
        // One outbox pass covers every recipient. If Error is set afterwards and the message still
        // exists, that error is thrown.
        await ProcessOutboxAsync(ct);
        var updated = Store.ChatMessages.FirstOrDefault(m => m.Id == message.Id);
        if (Error != null && updated != null) throw new SeltaniaException(Error);
        Raise();
    }

    // ---- Drafts --------------------------------------------------------------

    public void SaveDraft(MailDraft draft)
    {
        // A new draft gets an id, and every save gets a fresh UpdatedAt. The origin device is set
        // only once.
        if (string.IsNullOrEmpty(draft.Id)) draft.Id = "draft_" + SeltaniaCrypto.RandomId(16);
        draft.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (string.IsNullOrEmpty(draft.OriginDeviceId)) draft.OriginDeviceId = Store.DeviceId;
        // Dropping the tombstone makes a draft whose id was deleted before live again.
        Store.DraftTombstones.Remove(draft.Id);
        var index = Store.Drafts.FindIndex(d => d.Id == draft.Id);
        // Upserts by id, replacing in place so the list order is kept. Then the store is saved and
        // the draft is synced on the "live" channel.
        if (index >= 0) Store.Drafts[index] = draft; else Store.Drafts.Add(draft);
        Store.Save();
        QueueSync("mail-sync-draft", new JsonObject { ["draft"] = DraftJson(draft) }, "live", null);
        Raise();
    }
}
