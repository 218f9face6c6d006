/*
 * Implements the session's user actions for contacts, calendar events with hosted meetings, chat
 * threads and calls. Contact and calendar edits follow one pattern: change Store, persist, queue a
 * sync message through QueueSync, then call Raise. Meeting provisioning sends the event to the
 * meetings client, maps the returned room and invites back onto the event, and saves it through
 * UpsertCalendar. Calls share ActiveCall and the _callTimers list. Starting a call sets ActiveCall
 * before signalling, ring timers end it only if it is still the same ringing call, and
 * EndCallLocally clears both and can tell the peer.
 */
using RenteMex.Calendar;
using RenteMex.Calls;
using RenteMex.Crypto;
using RenteMex.Mesh;
using RenteMex.Protocol;
using RenteMex.Vault;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace RenteMex.Session;

public sealed partial class MailSession
{
    public void UpsertContact(MailContact contact)
    {
        // Trims and lowercases in place, so the caller's object also ends up holding the
        // normalized address, and differently cased or padded forms of one mailbox map to one
        // contact.
        contact.Address = contact.Address.Trim().ToLowerInvariant();
        // Zero counts as unset and is stamped with the current Unix time in milliseconds; any
        // other value is kept as given.
        if (contact.UpdatedAt == 0) contact.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Store.UpsertContact(contact);
        // The sync payload carries Name under both name and displayName, along with every field
        // listed here, so the receiver gets the whole contact rather than only changed fields.
        QueueSync("mail-sync-contact", new JsonObject
        {
            ["contact"] = new JsonObject
            {
                ["address"] = contact.Address,
                ["name"] = contact.Name,
                ["displayName"] = contact.Name,
                ["firstName"] = contact.FirstName,
                ["lastName"] = contact.LastName,
                ["nickname"] = contact.Nickname,
                ["company"] = contact.Company,
                ["phone"] = contact.Phone,
                ["notes"] = contact.Notes,
                ["updatedAt"] = contact.UpdatedAt
            }
        });
        Raise();
    }

    public void DeleteContact(string address)
    {
        Store.DeleteContact(address);
        // The address is lowercased for the sync message, the same form UpsertContact stores.
        QueueSync("mail-sync-contact-delete", new JsonObject { ["address"] = address.ToLowerInvariant() });
        Raise();
    }

    public void UpsertCalendar(CalendarEvent ev)
    {
        // Events without an Id get an evt_ prefix plus SeltaniaCrypto.RandomId(16), so the lookup
        // below treats them as new.
        if (string.IsNullOrEmpty(ev.Id)) ev.Id = "evt_" + SeltaniaCrypto.RandomId(16);
        // Matching by Id makes an update replace the stored entry instead of adding a second one
        // for the same event.
        var existingIndex = Store.CalendarEvents.FindIndex(e => e.Id == ev.Id);
        if (existingIndex >= 0) Store.CalendarEvents[existingIndex] = ev;
        else Store.CalendarEvents.Add(ev);
        // Persists before queuing the sync and raising change notifications.
        Store.Save();
        QueueSync("mail-sync-calendar-event", new JsonObject
        {
            ["event"] = CalendarJson.ToJson(ev, Address)
        });
        Raise();
    }

    public void DeleteCalendar(string id)
    {
        // RemoveAll drops every entry with this Id and does nothing when none match; the save,
        // sync and notification still run in that case.
        Store.CalendarEvents.RemoveAll(e => e.Id == id);
        Store.Save();
        QueueSync("mail-sync-calendar-event-delete", new JsonObject { ["eventId"] = id });
        Raise();
    }

    /// <summary>
    /// Returns the first event with this Id, or null when there is none.
    /// </summary>
    public CalendarEvent? CalendarEventById(string id) => Store.CalendarEvents.FirstOrDefault(e => e.Id == id);

    /// <summary>Create or update the meeting room for an event and return the event with meeting links filled in.</summary>
    public async Task<CalendarEvent> ProvisionCalendarMeetingAsync(CalendarEvent ev, bool updateExisting, CancellationToken ct = default)
    {
        // The result is discarded. A profile whose crypto entry is missing or not an object throws
        // here, before any request is built.
        _ = SeltaniaCrypto.IdentityFromCrypto(Profile["crypto"]!.AsObject());
        // Owner name falls back from SendAsDisplayName for the event's identity, to the session
        // DisplayName, to Address.
        var ownerName = SendAsDisplayName(ev.IdentityAddress) ?? DisplayName ?? Address;
        // An empty roomId is sent when the event has no meeting yet. Each setting falls back to a
        // default when there is no prior meeting: lobby on, auto-admit off, guest chat,
        // microphone, camera and screen share allowed, and at most 4 participants.
        var body = new JsonObject
        {
            ["roomId"] = ev.Meeting?.RoomId ?? "",
            ["eventId"] = ev.Id,
            ["title"] = ev.Title,
            ["ownerName"] = ownerName,
            ["ownerAddress"] = string.IsNullOrEmpty(ev.IdentityAddress) ? Address : ev.IdentityAddress,
            ["startsAt"] = ev.StartMs,
            ["endsAt"] = ev.EndMs,
            ["timezone"] = ev.Timezone,
            ["settings"] = new JsonObject
            {
                ["lobby"] = ev.Meeting?.Settings.Lobby ?? true,
                ["autoAdmitVerified"] = ev.Meeting?.Settings.AutoAdmitVerified ?? false,
                ["allowGuestScreenShare"] = ev.Meeting?.Settings.AllowGuestScreenShare ?? true,
                ["allowGuestChat"] = ev.Meeting?.Settings.AllowGuestChat ?? true,
                ["allowGuestMicrophone"] = ev.Meeting?.Settings.AllowGuestMicrophone ?? true,
                ["allowGuestCamera"] = ev.Meeting?.Settings.AllowGuestCamera ?? true,
                ["startMuted"] = ev.Meeting?.Settings.StartMuted ?? false,
                ["startCameraOff"] = ev.Meeting?.Settings.StartCameraOff ?? false,
                ["maxParticipants"] = ev.Meeting?.Settings.MaxParticipants ?? 4
            },
            ["attendees"] = new JsonArray(ev.Attendees
                .Select(a => (JsonNode)new JsonObject
                {
                    // Attendees without a role are sent as required, and a null name becomes an
                    // empty string.
                    ["email"] = a.Email,
                    ["name"] = a.Name ?? "",
                    ["role"] = string.IsNullOrEmpty(a.Role) ? "required" : a.Role
                })
                .ToArray())
        };

        // updateExisting picks UpdateRoomAsync over CreateRoomAsync; both receive the same Profile
        // and body.
        JsonObject resp = updateExisting
            ? await _meetings.UpdateRoomAsync(Profile, body, ct)
            : await _meetings.CreateRoomAsync(Profile, body, ct);

        // A response without a room object is treated as failure, using the server's error text
        // when present; the event is left unchanged.
        if (resp["room"] is not JsonObject room)
            throw new SeltaniaException(resp["error"]?.ToString() ?? "The SELTANIA meeting could not be prepared.");

        var invites = new List<CalendarInvite>();
        foreach (var attendee in ev.Attendees)
        {
            // Room invites are matched to attendees by emailHash, computed locally by
            // HashMeetingEmailAsync.
            var emailHash = await HashMeetingEmailAsync(attendee.Email);
            var invite = room["invites"] is JsonArray roomInvites
                ? roomInvites.OfType<JsonObject>().FirstOrDefault(x => SeltaniaCrypto.Str(x, "emailHash") == emailHash)
                : null;
            // Attendees with no matching invite, or all attendees when the room has no invites
            // array, are left out of Invites.
            if (invite == null) continue;
            invites.Add(new CalendarInvite
            {
                Email = attendee.Email,
                EmailHash = emailHash,
                Id = SeltaniaCrypto.Str(invite, "id"),
                Status = SeltaniaCrypto.Str(invite, "status") is { Length: > 0 } invState ? invState : attendee.Status,
                UpdatedAt = SeltaniaCrypto.Long(invite["updatedAt"], 0)
            });
        }

        // prior keeps the old meeting so its MeetingKey and CreatedAt survive an update.
        var prior = ev.Meeting;
        // The initializer is evaluated before the assignment, so the ev.Meeting reads inside it
        // still see the prior meeting, and its settings carry over unchanged. A first meeting gets
        // a MeetingKey of 32 random bytes in base64url, 43 characters, generated locally rather
        // than taken from the room.
        ev.Meeting = new CalendarMeeting
        {
            Provider = "seltania",
            RoomId = SeltaniaCrypto.Str(room, "roomId"),
            HostToken = SeltaniaCrypto.Str(room, "hostToken"),
            GuestToken = SeltaniaCrypto.Str(room, "guestToken"),
            MeetingKey = prior?.MeetingKey ?? SeltaniaCrypto.Base64UrlEncode(RandomNumberGenerator.GetBytes(32)),
            JoinUrl = SeltaniaCrypto.Str(room, "joinUrl"),
            HostUrl = SeltaniaCrypto.Str(room, "hostUrl"),
            Settings = new CalendarMeetingSettings
            {
                Lobby = ev.Meeting?.Settings.Lobby ?? true,
                AutoAdmitVerified = ev.Meeting?.Settings.AutoAdmitVerified ?? false,
                AllowGuestScreenShare = ev.Meeting?.Settings.AllowGuestScreenShare ?? true,
                AllowGuestChat = ev.Meeting?.Settings.AllowGuestChat ?? true,
                AllowGuestMicrophone = ev.Meeting?.Settings.AllowGuestMicrophone ?? true,
                AllowGuestCamera = ev.Meeting?.Settings.AllowGuestCamera ?? true,
                StartMuted = ev.Meeting?.Settings.StartMuted ?? false,
                StartCameraOff = ev.Meeting?.Settings.StartCameraOff ?? false,
                MaxParticipants = ev.Meeting?.Settings.MaxParticipants ?? 4
            },
            Invites = invites,
            Status = SeltaniaCrypto.Str(room, "status") is { Length: > 0 } meetingStatus ? meetingStatus : "scheduled",
            CreatedAt = prior?.CreatedAt ?? SeltaniaCrypto.Long(room["createdAt"], 0),
            UpdatedAt = SeltaniaCrypto.Long(room["updatedAt"], 0)
        };
        // MeetingUrl mirrors the join URL so readers of the event need not open Meeting.
        ev.MeetingUrl = ev.Meeting.JoinUrl;
        // First provisioning marks the invitation as sent; provisioning an event that already had
        // a meeting marks it as updated.
        ev.InvitationState = prior == null ? "sent" : "updated";
        ev.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // UpsertCalendar saves the event, queues the calendar sync with the new meeting and raises
        // change notifications; the same instance is then returned.
        UpsertCalendar(ev);
        return ev;
    }

    public async Task CancelCalendarMeetingAsync(CalendarEvent ev, CancellationToken ct = default)
    {
        // Without a room there is nothing to cancel on the server, so the event is left as is and
        // not saved.
        if (string.IsNullOrEmpty(ev.Meeting?.RoomId)) return;
        var body = new JsonObject
        {
            ["roomId"] = ev.Meeting.RoomId,
            ["attendees"] = new JsonArray(ev.Attendees
                .Select(a => (JsonNode)new JsonObject
                {
                    // Attendees are sent with the same defaults as in provisioning.
                    ["email"] = a.Email,
                    ["name"] = a.Name ?? "",
                    ["role"] = string.IsNullOrEmpty(a.Role) ? "required" : a.Role
                })
                .ToArray())
        };
        // If the cancel request throws, the exception propagates before anything local changes, so
        // the event keeps its meeting.
        await _meetings.CancelRoomAsync(Profile, body, ct);
        // Once the server call returns, the meeting is removed locally and the event is stored as
        // cancelled through UpsertCalendar.
        ev.Meeting = null;
        ev.MeetingUrl = "";
        ev.InvitationState = "cancelled";
        ev.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        UpsertCalendar(ev);
    }

    private static async Task<string> HashMeetingEmailAsync(string email)
    {
        // Trimming and lowercasing make the hash ignore case and surrounding spaces; a null email
        // hashes as the empty string.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes((email ?? "").Trim().ToLowerInvariant()));
        // Keeps the first 18 of the 32 SHA-256 bytes; 18 bytes encode to exactly 24 base64url
        // characters with no padding.
        return SeltaniaCrypto.Base64UrlEncode(bytes[..18]);
    }

    public ChatThread EnsureNotesToSelf()
    {
        // A thread counts as the self-note if it is flagged SelfNote or has the fixed id
        // chat_self, so repeated calls reuse one thread.
        var note = Store.ChatThreads.FirstOrDefault(t => t.SelfNote || t.Id == "chat_self");
        if (note != null) return note;
        note = new ChatThread
        {
            Id = "chat_self",
            Kind = "self",
            PeerAddress = "self",
            PeerName = "Notes to self",
            SelfNote = true,
            UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        // The thread is added and saved only on first use; later calls return the stored one.
        Store.ChatThreads.Add(note);
        Store.Save();
        return note;
    }

    public async Task<ChatThread> CreateGroupAsync(string title, IEnumerable<string> memberAddresses, CancellationToken ct = default)
    {
        // The creator is always the first member and the only admin.
        var members = new List<ChatMember>
        {
            new() { Address = Address, Name = DisplayName, Role = "admin" }
        };
        foreach (var raw in memberAddresses)
        {
            // Each entry is normalized by AnyMailAddress. Empty results, the user's own address
            // and duplicates, compared case-insensitively, are skipped.
            var address = SeltaniaCrypto.AnyMailAddress(raw);
            if (string.IsNullOrEmpty(address) || address.Equals(Address, StringComparison.OrdinalIgnoreCase)) continue;
            if (members.Any(m => m.Address.Equals(address, StringComparison.OrdinalIgnoreCase))) continue;
            // Awaited only for its effect, with the result unused; native addresses skip the
            // refresh. A resolve failure throws out of the method before anything is stored.
            await ResolvePeerAsync(address, !SeltaniaCrypto.IsNativeAddress(address), ct);
            members.Add(new ChatMember { Address = address, Name = address.Split('@')[0], Role = "member" });
        }
        // The limits count the creator. Two distinct other addresses give 3 members and pass, one
        // gives 2 and throws, and the upper bound of 15 includes the creator.
        if (members.Count < 3) throw new SeltaniaException("A group needs you plus at least two SELTANIA contacts.");
        if (members.Count > 15) throw new SeltaniaException("Groups support up to 15 people.");

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Id and GroupId get the same generated value, so lookups by either one find the group.
        var id = "grp_" + SeltaniaCrypto.RandomId(18);
        var group = new ChatThread
        {
            Id = id,
            Kind = "group",
            GroupId = id,
            PeerName = string.IsNullOrWhiteSpace(title) ? "Group" : title.Trim(),
            Members = members,
            LastPreview = "Group created",
            UpdatedAt = now
        };
        Store.ChatThreads.Add(group);
        // The thread's first message records the creation, marked as outgoing from the creator.
        Store.ChatMessages.Add(new ChatMessage
        {
            Id = "chatmsg_" + SeltaniaCrypto.RandomId(16),
            ThreadId = id,
            Text = $"{DisplayName} created “{group.PeerName}”",
            Outgoing = true,
            SenderName = DisplayName,
            CreatedAt = now
        });
        // Thread and message are saved together before listeners are notified.
        Store.Save();
        Raise();
        return group;
    }

    public ChatThread EnsureChatThread(string peerAddress)
    {
        // Both "self" and the id chat_self lead to the notes thread.
        if (peerAddress.Equals("self", StringComparison.OrdinalIgnoreCase) || peerAddress == "chat_self")
            return EnsureNotesToSelf();
        // An existing thread can be opened by its Id or GroupId before the argument is treated as
        // an address.
        var byId = Store.ChatThreads.FirstOrDefault(t => t.Id == peerAddress || t.GroupId == peerAddress);
        if (byId != null) return byId;
        var address = SeltaniaCrypto.AnyMailAddress(peerAddress);
        if (string.IsNullOrEmpty(address)) throw new SeltaniaException("Enter a SELTANIA address.");
        // The thread Id is derived from the normalized address; a thread stored under another Id
        // for the same peer address is also accepted.
        var id = SeltaniaCrypto.ChatThreadIdForPeer(address);
        var thread = Store.ChatThreads.FirstOrDefault(t => t.Id == id)
            ?? Store.ChatThreads.FirstOrDefault(t => t.PeerAddress.Equals(address, StringComparison.OrdinalIgnoreCase));
        if (thread == null)
        {
            thread = new ChatThread
            {
                Id = id,
                PeerAddress = address,
                PeerName = address.Split('@')[0],
                UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            Store.ChatThreads.Add(thread);
            Store.Save();
        }
        else if (thread.Id != id)
        {
            // A thread found by peer address under a different Id is moved to the derived Id. Its
            // messages are relinked first so the history stays attached after the rename.
            foreach (var m in Store.ChatMessages.Where(m => m.ThreadId == thread.Id))
                m.ThreadId = id;
            thread.Id = id;
            thread.PeerAddress = address;
            Store.Save();
        }
        return thread;
    }

    /// <summary>
    /// At most one call is held; StartCallAsync refuses to start while it is set, and
    /// EndCallLocally clears it.
    /// </summary>
    public LiveCall? ActiveCall { get; private set; }
    public event EventHandler<CallSignalEventArgs>? CallSignal;

    /// <summary>Start a direct or group call via the native mesh mini-node.</summary>
    public async Task<LiveCall> StartCallAsync(string peerAddress, string kind, CancellationToken ct = default)
    {
        if (ActiveCall != null) throw new SeltaniaException("Finish the current call first.");
        // A group thread Id or GroupId leads to a conference call instead of a direct one.
        var group = Store.ChatThreads.FirstOrDefault(t => t.IsGroup && (t.Id == peerAddress || t.GroupId == peerAddress));
        if (group != null) return await StartConferenceAsync(group, kind, ct);
        var address = SeltaniaCrypto.AnyMailAddress(peerAddress);
        if (string.IsNullOrEmpty(address)) throw new SeltaniaException("Pick a SELTANIA conversation first.");
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var call = new LiveCall
        {
            Id = "call_" + SeltaniaCrypto.RandomId(18),
            Peer = address,
            Kind = kind == "video" ? "video" : "voice",
            Direction = "outgoing",
            Status = "ringing",
            Mode = "p2p",
            Participants = [Address, address]
        };
        call.Leg(address);
        // ActiveCall is set before any await, so a second start is refused while this one is still
        // connecting.
        ActiveCall = call;
        try
        {
            // Mesh setup and a short wait for cloud presence come before the peer is resolved with
            // a forced refresh and invited.
            EnsureMeshOverlay();
            await WaitForMeshPresenceAsync(ct);
            var peer = await ResolvePeerAsync(address, refresh: true, ct);
            await SendCallSignalAsync(peer, address, "mail-call-invite", InvitePayload(call, now), ct);
        }
        catch (Exception ex)
        {
            // Any failure clears the half-started call and its timers, so a later call can start.
            ActiveCall = null;
            ClearCallTimers();
            // A cancelled start is passed on as it is, with the half-started call cleared too.
            if (ex is OperationCanceledException) throw;
            // Unresolvable peers get the message from CallAnnounce.UnavailableCopy instead of the
            // raw exception text; the same text goes to Status and to the thrown exception.
            var unavailable = IsUnavailablePeer(ex);
            Status = unavailable ? CallAnnounce.UnavailableCopy() : ex.Message;
            RaiseStatus();
            throw new SeltaniaException(unavailable ? CallAnnounce.UnavailableCopy() : ex.Message);
        }
        // If ActiveCall was cleared or replaced while the invite was sent, the calling status and
        // ring timer are skipped and the call is returned as is.
        if (!ReferenceEquals(ActiveCall, call)) return call;
        Status = CallAnnounce.OutgoingCalling();
        // The ring timer ends the call as missed after CallRingMs if it is still ringing.
        StartOutgoingRingTimer(call);
        RaiseStatus();
        return call;
    }

    private async Task WaitForMeshPresenceAsync(CancellationToken ct)
    {
        // Reads the field once so the loop keeps checking the same node.
        var node = _miniNode;
        // Returns at once when there is no mini-node or it is already cloud-ready.
        if (node is null || node.CloudReady) return;

        // Polls every 50 ms for up to 3000 ms and returns normally when the deadline passes
        // without readiness, so the caller carries on. Cancellation ends the wait by Task.Delay
        // throwing OperationCanceledException.
        var deadline = DateTime.UtcNow.AddMilliseconds(3000);
        while (!node.CloudReady && DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
            await Task.Delay(50, ct).ConfigureAwait(false);
    }

    /// <summary>True when the peer could not be resolved (recipient has no SELTANIA mailbox).</summary>
    internal static bool IsUnavailablePeer(Exception ex)
    {
        // Status codes 400 and 404 count as unavailable.
        if (ex is SeltaniaStatusCodeException sc && sc.StatusCode is 400 or 404) return true;
        // The remaining checks match message text case-insensitively. For example, "Invalid
        // address" matches, while "invalid token" does not because it lacks "address".
        var message = ex.Message ?? "";
        if (message.Contains("not found", StringComparison.OrdinalIgnoreCase)) return true;
        if (message.Contains("not on SELTANIA", StringComparison.OrdinalIgnoreCase)) return true;
        if (message.Contains("invalid", StringComparison.OrdinalIgnoreCase) &&
            message.Contains("address", StringComparison.OrdinalIgnoreCase)) return true;
        if (message.Contains("identity is missing", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private void StartIncomingRingTimer(LiveCall call, int ms)
    {
        // One-shot timer. Without a SynchronizingObject, Elapsed runs on a thread-pool thread
        // rather than the caller's.
        var timer = new System.Timers.Timer(ms) { AutoReset = false };
        timer.Elapsed += (_, _) =>
        {
            timer.Dispose();
            var active = ActiveCall;
            // A stale timer does nothing: it ends the call only if that same call is still active
            // and still ringing, so an answered or replaced call is not cut off.
            if (active is null || !ReferenceEquals(active, call) || call.Status != "ringing") return;
            // An unanswered call ends as missed, and the peer is told.
            EndCallLocally(CallAnnounce.NoAnswer(), notifyPeer: true, reason: "missed");
        };
        // Tracked so ClearCallTimers can dispose it if the call ends before it fires.
        _callTimers.Add(timer);
        timer.Start();
    }

    private void StartOutgoingRingTimer(LiveCall call)
    {
        // Works like the incoming timer but always uses CallRingMs.
        var timer = new System.Timers.Timer(CallRingMs) { AutoReset = false };
        timer.Elapsed += (_, _) =>
        {
            timer.Dispose();
            var active = ActiveCall;
            if (active is null || !ReferenceEquals(active, call) || call.Status != "ringing") return;
            EndCallLocally(CallAnnounce.NoAnswer(), notifyPeer: true, reason: "missed");
        };
        _callTimers.Add(timer);
        timer.Start();
    }

    internal void EndCallLocally(string statusCopy, bool notifyPeer, string? reason = null)
    {
        // ActiveCall is cleared and the timers are disposed before the peer is told, so a timer
        // firing now finds no active call.
        var call = ActiveCall;
        ActiveCall = null;
        ClearCallTimers();
        // Conference calls send no end signal here; direct calls send one only when notifyPeer is
        // set.
        if (notifyPeer && call != null && !call.IsConference)
        {
            // Best-effort teardown so the other device closes its call UI immediately.
            var endPayload = new JsonObject
            {
                ["v"] = 1,
                ["callId"] = call.Id,
                ["kind"] = call.Kind,
                ["from"] = Address,
                ["endedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            // reason is added only when given, such as missed from the ring timers.
            if (!string.IsNullOrEmpty(reason)) endPayload["reason"] = reason;
            // The send is not awaited, and SendCallSignalToAddressAsync swallows its own errors,
            // so ending a call never waits on or fails because of the network.
            _ = SendCallSignalToAddressAsync(call.Peer, "mail-call-end", endPayload);
        }
        Status = statusCopy;
        RaiseStatus();
    }

    internal void ClearCallTimers()
    {
        // Disposal errors are ignored so every timer in the list is handled; timers that already
        // disposed themselves on firing are disposed again.
        foreach (var t in _callTimers)
        {
            try { t.Dispose(); } catch { }
        }
        _callTimers.Clear();
    }

    private async Task SendCallSignalToAddressAsync(string address, string kind, JsonObject payload)
    {
        try
        {
            // Non-native addresses are resolved with a refresh. Any failure is swallowed, so
            // callers cannot tell whether the signal arrived.
            var peer = await ResolvePeerAsync(address, refresh: !SeltaniaCrypto.IsNativeAddress(address));
            await SendCallSignalAsync(peer, address, kind, payload);
        }
        catch { /* peer may be offline */ }
    }

    private async Task<LiveCall> StartConferenceAsync(ChatThread group, string kind, CancellationToken ct)
    {
        // Members are normalized, empties and the caller removed, and duplicates collapsed
        // case-insensitively. The list is then capped at CallHub.MaxParticipants - 1 so the host
        // also fits within the limit.
        var members = group.Members
            .Select(m => SeltaniaCrypto.AnyMailAddress(m.Address))
            .Where(a => !string.IsNullOrEmpty(a) && !a.Equals(Address, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(CallHub.MaxParticipants - 1)
            .ToList();
        // A group whose only member is the caller has no one to ring.
        if (members.Count == 0) throw new SeltaniaException("No one to call in that group.");
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Peer holds the group Id, and the host's own Address serves as both the hub and the first
        // participant.
        var call = new LiveCall
        {
            Id = "call_" + SeltaniaCrypto.RandomId(18),
            Peer = group.Id,
            Kind = kind == "video" ? "video" : "voice",
            Direction = "outgoing",
            Status = "ringing",
            Mode = "hub",
            HubAddress = Address,
            Participants = members.Prepend(Address).ToList()
        };
        foreach (var m in members) call.Leg(m);
        // Set before inviting, as in the direct call path.
        ActiveCall = call;
        // Invites go out one after another. A member whose resolve or send fails, including
        // through cancellation of ct, is skipped so the rest are still rung.
        foreach (var member in members)
        {
            try
            {
                var peer = await ResolvePeerAsync(member, refresh: !SeltaniaCrypto.IsNativeAddress(member), ct);
                await SendCallSignalAsync(peer, member, "mail-call-invite", InvitePayload(call, now), ct);
            }
            catch { /* member may be offline */ }
        }
        // The count includes members whose invite failed.
        Status = $"Conference ringing {members.Count} people from this PC…";
        RaiseStatus();
        return call;
    }
}
