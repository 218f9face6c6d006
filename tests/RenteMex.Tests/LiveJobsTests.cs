/*
 * Runs chat, calls, calendar, second-device pairing and their rule checks through real MailSession
 * objects. The accounts come from a StubFixture and exchange packets through it. Most steps send
 * from one session and then poll the other with StubFixture.Until until the effect arrives, so
 * each assertion follows the order in which messages can actually reach a peer. Status lines are
 * captured from StatusChanged by StatusLog. The Debug* entry points inject packets and call
 * signals directly wherever a timing or an out-of-order arrival has to be forced.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using RenteMex;
using RenteMex.Calendar;
using RenteMex.Crypto;
using RenteMex.Session;
using RenteMex.Vault;
using Xunit;

namespace RenteMex.Tests;

/// <summary>The live jobs (chat, calls, calendar, a second device), run as the app runs them against the stand-in.</summary>
public class LiveJobsTests
{
    [Fact]
    public async Task Chat_DirectBothWays_NotesToSelf_GroupOfThree_AndAnAttachment()
    {
        using var fx = new StubFixture();
        var hub = fx.Hub();
        var a = await fx.CreateMeshAsync(hub, "alice");
        var b = await fx.CreateMeshAsync(hub, "bruno");
        var c = await fx.CreateMeshAsync(hub, "carol");

        // The first direct message creates a thread on both sides, and at B that thread is found
        // by A's address.
        await a.SendChatAsync(b.Address, "Hi Bruno");
        var sent = a.Store.ChatMessages.Single(m => m.Text == "Hi Bruno");
        await StubFixture.Until(() => b.Store.ChatMessages.Any(m => m.Text == "Hi Bruno"), "the chat at B");
        var bThread = b.Store.ChatThreads.Single(t => t.PeerAddress == a.Address);
        // B holds exactly one message, incoming, with one unread.
        Assert.Equal((1, false), (bThread.Unread, Assert.Single(b.Store.ChatMessages).Outgoing));
        // A's sent message object itself is updated: delivered once B takes it in, then read after
        // B marks the chat read.
        await StubFixture.Until(() => sent.Status == "delivered", "the delivered state");
        b.MarkChatRead(a.Address);
        await StubFixture.Until(() => sent.Status == "read", "the read state");
        await b.SendChatAsync(a.Address, "Hi Alice");
        // B's reply must land in the same thread id that A's first message used.
        await StubFixture.Until(() => a.Store.ChatMessages.Any(m => m.Text == "Hi Alice" && !m.Outgoing && m.ThreadId == sent.ThreadId), "the reply in A's thread");

        // "self" addresses the user's own notes thread, which has the fixed id chat_self and never
        // counts as unread.
        await a.SendChatAsync("self", "Buy milk");
        var note = a.Store.ChatThreads.Single(t => t.SelfNote);
        Assert.Equal(("chat_self", "Buy milk", 0), (note.Id, note.LastPreview, note.Unread));

        // The creator is listed first, followed by the invitees in the order given.
        var group = await a.CreateGroupAsync("Trio", [b.Address, c.Address]);
        Assert.Equal([a.Address, b.Address, c.Address], group.Members.Select(m => m.Address));
        await a.SendChatAsync(group.Id, "Hello both");
        foreach (var s in new[] { b, c })
            await StubFixture.Until(() => s.Store.ChatThreads.Any(t => t.Id == group.Id && t.IsGroup && t.LastPreview == "Hello both"), "the group message at " + s.Address);
        // A reply from a member who did not create the group reaches both other members.
        await c.SendChatAsync(group.Id, "Hi all");
        foreach (var s in new[] { a, b })
            await StubFixture.Until(() => s.Store.ChatMessages.Any(m => m.ThreadId == group.Id && m.Text == "Hi all" && !m.Outgoing), "C's group reply at " + s.Address);

        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "photo.bin");
        // 50,000 random bytes make a file that can't be mistaken for the 3,000 zero bytes of
        // note.txt.
        var bytes = new byte[50_000];
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        File.WriteAllBytes(Path.Combine(dir, "note.txt"), new byte[3000]);
        var file = MailSession.AttachmentFromFile(path);
        // Two attachments travel in one message, and C must get both intact together with the
        // text.
        await a.SendChatAsync(c.Address, "two files", [MailSession.AttachmentFromFile(Path.Combine(dir, "note.txt")), file]);
        await StubFixture.Until(() => c.Store.ChatMessages.Any(m => m.Attachments.Any(x => x.Name == "photo.bin" && x.State == "received")), "the chat file at C");
        var twoFiles = c.Store.ChatMessages.Single(m => m.Attachments.Any(x => x.Name == "photo.bin"));
        var got = twoFiles.Attachments.Single(x => x.Name == "photo.bin");
        // C's hash must equal the one computed from the file at A, and the base64 data must decode
        // back to all 50,000 bytes.
        Assert.Equal((file.Hash, bytes.Length), (got.Hash, Convert.FromBase64String(got.DataB64).Length));
        Assert.Equal(("two files", 3000), (twoFiles.Text, Convert.FromBase64String(twoFiles.Attachments.Single(x => x.Name == "note.txt").DataB64).Length));
    }

    /// <summary>Every status line the session raises, as the app's footer shows them.</summary>
    static Func<string[]> StatusLog(MailSession s)
    {
        // The list is locked on add and on read, because StatusChanged can be raised while the
        // test is reading.
        var log = new List<string>();
        s.StatusChanged += (_, _) => { lock (log) log.Add(s.Status); };
        // Lines containing " · " are dropped, leaving the single-phrase lines that the call checks
        // compare. Each call of the returned function takes a fresh snapshot.
        return () => { lock (log) return log.Where(x => !x.Contains(" · ")).ToArray(); };
    }

    [Fact]
    public async Task Call_RingsAcceptsExchangesSignalsAndEnds_AndAnUnknownAddressIsUnavailable()
    {
        using var fx = new StubFixture();
        var hub = fx.Hub();
        var a = await fx.CreateMeshAsync(hub, "alice");
        var b = await fx.CreateMeshAsync(hub, "bruno");
        var seen = new List<string>();
        // Each side records the kinds of call signal it receives, so the exact sequence can be
        // compared at the end.
        b.CallSignal += (_, e) => { lock (seen) seen.Add(e.Kind); };
        var aSeen = new List<string>();
        a.CallSignal += (_, e) => { lock (aSeen) aSeen.Add(e.Kind); };

        var aLog = StatusLog(a);
        var bLog = StatusLog(b);
        // StartCallAsync returns A's live call object, and later signals update that same object.
        var call = await a.StartCallAsync(b.Address, "voice");
        Assert.Equal(("outgoing", "ringing"), (call.Direction, call.Status));
        await StubFixture.Until(() => b.ActiveCall?.Id == call.Id, "the ring at B");
        Assert.Equal(("incoming", "ringing", a.Address), (b.ActiveCall!.Direction, b.ActiveCall.Status, b.ActiveCall.Peer));
        // Accepting moves A's call to connecting, and only after that is the SDP offer sent.
        await b.SendCallAcceptAsync();
        await StubFixture.Until(() => call.Status == "connecting", "the accept at A");
        await a.SendCallOfferAsync(new JsonObject { ["type"] = "offer", ["sdp"] = "v=0 a" });
        await StubFixture.Until(() => b.ActiveCall.PendingOffer?["sdp"]?.ToString() == "v=0 a", "the offer at B");
        await b.SendCallAnswerAsync(new JsonObject { ["type"] = "answer", ["sdp"] = "v=0 b" });
        await b.SendCallIceAsync(new JsonObject { ["candidate"] = "candidate:1 udp" });
        // The wait covers both the answer, which makes the status connected, and one queued ICE
        // candidate.
        await StubFixture.Until(() => call.Status == "connected" && call.PendingIce.Count == 1, "the answer and ice at A");
        Assert.Equal("v=0 b", call.PendingAnswer?["sdp"]?.ToString());
        await b.EndCallAsync();
        await StubFixture.Until(() => aLog().LastOrDefault() == "Call ended", "the end at A");
        // The whole status sequence is compared, so any extra or reordered line fails.
        Assert.Equal(["Calling…", "Connecting to " + b.Address + "…", "In voice call with " + b.Address, "Call ended"], aLog());
        Assert.Equal(["Incoming voice call from " + a.Address, "Connecting to " + a.Address + "…", "Call ended"], bLog());
        // B sees only invite and offer, and A sees accept, answer and ice, so no signal comes back
        // to its own sender.
        Assert.Equal(["mail-call-invite", "mail-call-offer"], seen);
        Assert.Equal(["mail-call-accept", "mail-call-answer", "mail-call-ice"], aSeen);

        var none = await Assert.ThrowsAsync<SeltaniaException>(() => a.StartCallAsync("nobody@seltania.com", "voice"));
        // An unknown callee is refused with Unavailable, which is also the last status shown, and
        // no active call is left.
        Assert.Equal(("Unavailable", "Unavailable", null), (none.Message, aLog().Last(), a.ActiveCall));
    }

    [Fact]
    public async Task Call_UnansweredRingTimesOutAtItsExpiry_AndEndsTheCallersSide()
    {
        using var fx = new StubFixture();
        var hub = fx.Hub();
        var a = await fx.CreateMeshAsync(hub, "alice");
        var b = await fx.CreateMeshAsync(hub, "bruno");
        var aLog = StatusLog(a);
        var bLog = StatusLog(b);
        // A's side of call_late is set up by hand, so the test decides when and with which expiry
        // the invite reaches B.
        var call = a.DebugBeginOutgoingCall(b.Address, "call_late");
        // The invite reaches B late, with one second of its ring left: B rings only that long.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // expiresAt is one second from now, so B rings for about that long.
        b.DebugImportCallSignal("mail-call-invite", new JsonObject { ["callId"] = call.Id, ["kind"] = "video", ["callerAddress"] = a.Address, ["expiresAt"] = now + 1000 });
        Assert.Equal("ringing", b.ActiveCall?.Status);
        await StubFixture.Until(() => bLog().Contains("No answer."), "B's ring timeout", 5);
        // B's timeout also ends A's side, without A doing anything.
        await StubFixture.Until(() => aLog().Contains("Call ended"), "the missed end at A");
        Assert.Equal((null, null), (a.ActiveCall, b.ActiveCall));
    }

    [Fact]
    public async Task Calendar_SeriesScopes_MeetingRoom_InviteAndRsvpByMail_IcsAndReminders()
    {
        using var fx = new StubFixture();
        var hub = fx.Hub();
        var a = await fx.CreateMeshAsync(hub, "alice");
        var b = await fx.CreateMeshAsync(hub, "bruno");
        static long Ms(string iso) => DateTimeOffset.Parse(iso).ToUnixTimeMilliseconds();
        // Days lists January 2030 occurrences as day number plus title, for example "7Standup", so
        // a split series shows up as a title change on a given day.
        string[] Days(MailSession s) => CalendarMath.OccurrencesBetween(s.Store.CalendarEvents, new DateTime(2030, 1, 1), new DateTime(2030, 2, 1))
            .Select(o => o.Start.Day + o.Event.Title).ToArray();

        // "This and following" from Jan 21, as the app's editor does it: the series ends before it and a renamed tail starts there.
        var series = new CalendarEvent { Title = "Standup", Timezone = "UTC", StartMs = Ms("2030-01-07T09:00:00Z"), EndMs = Ms("2030-01-07T09:15:00Z"), Recurrence = "weekly" };
        a.UpsertCalendar(series);
        // An until of 08:59 on Jan 21 ends the series a minute before that day's 09:00 occurrence.
        series.RecurrenceUntil = "2030-01-21T08:59:00.000Z";
        a.UpsertCalendar(series);
        var tail = new CalendarEvent { Title = "Sync", Timezone = "UTC", StartMs = Ms("2030-01-21T09:00:00Z"), EndMs = Ms("2030-01-21T09:15:00Z"), Recurrence = "weekly" };
        a.UpsertCalendar(tail);
        Assert.Equal(["7Standup", "14Standup", "21Sync", "28Sync"], Days(a));
        // Deleting "this" occurrence (Jan 28) of the tail: the tail ends before it and nothing follows within the month.
        tail.RecurrenceUntil = "2030-01-28T08:59:00.000Z";
        a.UpsertCalendar(tail);
        Assert.Equal(["7Standup", "14Standup", "21Sync"], Days(a));

        // Export as the app writes the file, import elsewhere as the app reads one.
        foreach (var ev in Ics.Parse(Ics.Build(a.Store.CalendarEvents, $"{a.Address} calendar"), "personal")) b.UpsertCalendar(ev);
        Assert.Equal(["7Standup", "14Standup", "21Sync"], Days(b));
        // Deleting the tail removes Jan 21 at A.
        a.DeleteCalendar(tail.Id);
        Assert.Equal(["7Standup", "14Standup"], Days(a));

        var review = new CalendarEvent { Title = "Review", Timezone = "UTC", StartMs = Ms("2030-02-01T10:00:00Z"), EndMs = Ms("2030-02-01T11:00:00Z"),
            Organizer = a.Address, Attendees = [new CalendarAttendee { Email = b.Address, Name = "Bruno" }] };
        // Passing false creates the meeting room, which the fixture keeps in Rooms under the
        // event's room id, and marks the invitation sent. Passing true below marks it updated.
        await a.ProvisionCalendarMeetingAsync(review, false);
        var room = fx.State.Rooms[review.Meeting!.RoomId];
        // The event's MeetingUrl is the room's joinUrl, and the only invite listed goes to B.
        Assert.Equal(("scheduled", room["joinUrl"]!.ToString(), "sent", b.Address), (room["status"]!.ToString(), review.MeetingUrl, review.InvitationState, Assert.Single(review.Meeting.Invites).Email));
        await a.ProvisionCalendarMeetingAsync(review, true);
        Assert.Equal("updated", review.InvitationState);

        // The built file is turned into a REQUEST carrying organizer and attendee lines, the form
        // an invitation mail carries.
        var ics = Ics.Build([review]).Replace("METHOD:PUBLISH", "METHOD:REQUEST")
            .Replace("END:VEVENT", $"ORGANIZER:mailto:{a.Address}\r\nATTENDEE;CN=Bruno:mailto:{b.Address}\r\nEND:VEVENT");
        await a.SendAsync(a.Address, [b.Address], [], [], "Invitation: Review", "Join us.", calendarInvitation: new CalendarInvitation { Ics = ics, Method = "REQUEST" });
        await StubFixture.Until(() => b.Store.CalendarEvents.Any(e => e.Title == "Review"), "the invitation in B's calendar");
        var invited = b.Store.CalendarEvents.Single(e => e.Title == "Review");
        // B's copy keeps A as organizer and the meeting link, with the invitation received and the
        // RSVP at needs-action.
        Assert.Equal((a.Address, "received", "needs-action", review.MeetingUrl), (invited.Organizer, invited.InvitationState, invited.RsvpStatus, invited.MeetingUrl));
        await b.RsvpCalendarAsync(invited, "accepted");
        // B's RSVP travels back by mail and updates B's attendee entry in A's event. The reply
        // mail at A has the subject Accepted: Review and method REPLY.
        await StubFixture.Until(() => a.CalendarEventById(review.Id)!.Attendees.Any(x => x.Email == b.Address && x.Status == "accepted"), "B's acceptance at A");
        Assert.Equal("REPLY", a.Store.Messages.Single(m => m.Subject == "Accepted: Review").CalendarInvitation?.Method);

        await a.CancelCalendarMeetingAsync(review);
        // Cancelling marks the room cancelled, clears the event's Meeting and sets its invitation
        // state to cancelled.
        Assert.Equal(("cancelled", null, "cancelled"), (room["status"]!.ToString(), review.Meeting, review.InvitationState));

        // The event starts in 10 minutes with a 15-minute lead, so its reminder is already due.
        var soon = new CalendarEvent { Title = "Call mum", Timezone = "UTC", StartMs = DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeMilliseconds(), ReminderMinutes = 15 };
        a.UpsertCalendar(soon);
        var fired = new HashSet<string>();
        // The shared fired set makes a reminder come back only once: the second call with the same
        // set returns nothing.
        Assert.Equal("Call mum", Assert.Single(CalendarReminders.Due(a.Store.CalendarEvents, DateTimeOffset.UtcNow, fired, 1800000L)).Occurrence.Event.Title);
        Assert.Empty(CalendarReminders.Due(a.Store.CalendarEvents, DateTimeOffset.UtcNow, fired, 1800000L));
    }

    [Fact]
    public async Task SecondDevice_JoinsWithTheMailboxBlob_ThenChangesSyncBothWays()
    {
        using var fx = new StubFixture();
        var hub = fx.Hub();
        var words = StubFixture.NewWords();
        var a1 = await fx.CreateMeshAsync(hub, "alice", words);
        var b = await fx.CreateMeshAsync(hub, "bruno");
        // The link carries the URL-encoded address, with %40 for @, after #add-phone=.
        Assert.Equal("https://mail.example/#add-phone=alice%40seltania.com", a1.DeviceLinkUrl());
        await b.SendAsync(b.Address, [a1.Address], [], [], "Minutes", "See attached notes.");
        await b.SendChatAsync(a1.Address, "Ping");
        // A folder, a contact and a calendar event are created on device 1, so the pairing blob
        // must carry each kind of data.
        a1.CreateFolder("Projects");
        a1.UpsertContact(new MailContact { Address = "zoe@example.org", Name = "Zoe", Company = "Zed Ltd", Phone = "+1 555 0100", Notes = "Met at the expo" });
        a1.UpsertCalendar(new CalendarEvent { Title = "Dentist", Timezone = "UTC", StartMs = DateTimeOffset.UtcNow.AddDays(3).ToUnixTimeMilliseconds() });
        await StubFixture.Until(() => a1.Store.Messages.Any(m => m.Subject == "Minutes") && a1.Store.ChatMessages.Any(m => m.Text == "Ping"), "B's mail and chat at device 1");
        // Reading B's chat on device 1 is why device 2 must show Unread 0 for it below.
        a1.MarkChatRead(b.Address);

        // The relay no longer holds that history (as after its retention window), so only the pairing blob can bring it.
        lock (fx.State.Gate) fx.State.Packets.Clear();
        // Both devices live in this process and the data folder is process-wide: device 1 must not save
        // (into the new folder) while device 2 opens its fresh vault there.
        MailboxHub hub2;
        lock (a1.Store)
        {
            fx.NewDataDir();
            hub2 = fx.Hub();
            // Recovery runs as a thread-pool task and is waited on synchronously, because await
            // cannot appear inside a lock block.
            Task.Run(() => hub2.RecoverMeshAsync(words)).GetAwaiter().GetResult();
        }
        var a2 = hub2.Active!;
        // A different device mailbox id shows that device 2 is a separate device of the same
        // account.
        Assert.NotEqual(a1.Store.DeviceMailboxId, a2.Store.DeviceMailboxId);
        await StubFixture.Until(() => a2.Store.Messages.Any(m => m.Subject == "Minutes") && a2.Store.Folders.Any(f => f.Name == "Projects")
            && a2.Store.Contacts.Any(c => c.Name == "Zoe") && a2.Store.CalendarEvents.Any(e => e.Title == "Dentist")
            && a2.Store.ChatMessages.Any(m => m.Text == "Ping" && !m.Outgoing), "the mailbox at device 2");
        var zoe = a2.Store.Contacts.Single(c => c.Name == "Zoe");
        Assert.Equal(("Zed Ltd", "+1 555 0100", "Met at the expo", 0), (zoe.Company, zoe.Phone, zoe.Notes, a2.Store.ChatThreads.Single(t => t.PeerAddress == b.Address).Unread));

        // After pairing, a contact added on device 1 and an event deleted on device 2 must each
        // reach the other device.
        a1.UpsertContact(new MailContact { Address = "max@example.org", Name = "Max" });
        a2.DeleteCalendar(a2.Store.CalendarEvents.Single(e => e.Title == "Dentist").Id);
        await StubFixture.Until(() => a2.Store.Contacts.Any(c => c.Name == "Max") && a1.Store.CalendarEvents.Count == 0, "the later changes on both devices");
    }

    [Fact]
    public async Task PairingRules_OnlyAMaillessDeviceIsPairing_TwoMaillessDevicesExchangeNothing_AndAChunkWaitsForItsHeader()
    {
        using var fx = new StubFixture();
        var a = await fx.CreateMeshAsync(fx.Hub(), "alice");
        // Sync wraps a body as a device-sync packet from the account to its own public profile,
        // the form the account's other devices send.
        JsonObject Sync(string kind, JsonObject body) => SeltaniaCrypto.CreateMailPacket(a.Profile, SeltaniaCrypto.PublicMailProfile(a.Profile), "device-sync", kind, body);
        // Sent counts the SentKinds entries that start with the kind followed by "@".
        int Sent(MailSession s, string kind) => s.SentKinds.Count(k => k.StartsWith(kind + "@"));
        // Another device without mail asks for a snapshot: this one has none either, so it neither asks back nor uploads.
        await StubFixture.Until(() => Sent(a, "mail-sync-join") > 0, "the start's own join");
        // LastJoinedAt is set to now, so the step below can place the last join exactly 16 seconds
        // back.
        a.Store.LastJoinedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var joins = Sent(a, "mail-sync-join");
        a.DebugImportPacket(Sync("mail-sync-join", new() { ["v"] = 1, ["requestSnapshot"] = true, ["device"] = new JsonObject { ["id"] = "dev_other", ["mailboxId"] = "devbox_other" }, ["state"] = new JsonObject { ["messages"] = 0 } }), []);
        Assert.Equal((joins, 0), (Sent(a, "mail-sync-join"), Sent(a, "mail-sync-blob-manifest")));

        // With mail but no labels the device is not pairing: a sync 16 s after its last join announces none.
        a.StopPump();
        // A second MailSession over the same record and store acts as a fresh start, with the
        // first session's pump stopped.
        var again = new MailSession(a.Record, a.Store);
        // One message is added and no labels, which makes the store hold mail but no labels.
        a.Store.Messages.Add(new MailMessage { Id = "mail_hello", Subject = "Hello" });
        a.Store.LastJoinedAt -= 16_000;
        await again.SyncAsync();
        again.StopPump();
        Assert.Equal(0, Sent(again, "mail-sync-join"));

        // A transfer chunk that comes before its header waits for it, then opens with the header's encoding.
        var packed = new MemoryStream();
        // DeflateStream writes raw deflate without a zlib header, which matches the deflate-raw
        // encoding the manifest names later. leaveOpen keeps packed readable after the deflate
        // stream is disposed.
        using (var deflate = new DeflateStream(packed, CompressionLevel.Optimal, true)) deflate.Write(Encoding.UTF8.GetBytes(a.BuildPairingMailboxArchive().ToJsonString()));
        // Chunk and manifest share the blobId pblob_early and a total of one chunk, so they pair
        // up whatever order they arrive in.
        JsonObject Blob(string key, string value) => new() { ["v"] = 1, ["blobId"] = "pblob_early", ["totalChunks"] = 1, ["index"] = 0, [key] = value };
        a.DebugImportPacket(Sync("mail-sync-blob-chunk", Blob("data", SeltaniaCrypto.Base64UrlEncode(packed.ToArray()))), []);
        // A chunk on its own must not produce an open failure while it waits for its header.
        Assert.DoesNotContain("could not open", a.Status);
        a.DebugImportPacket(Sync("mail-sync-blob-manifest", Blob("encoding", "deflate-raw")), []);
        Assert.StartsWith("Imported mailbox", a.Status);
    }

    [Fact]
    public async Task ChatRules_RefuseEmptyText_SmallGroups_AndAddressesOffTheNetwork()
    {
        using var fx = new StubFixture();
        var hub = fx.Hub();
        var a = await fx.CreateMeshAsync(hub, "alice");
        var b = await fx.CreateMeshAsync(hub, "bruno");
        // Text that is only whitespace counts as empty.
        Assert.Equal("Write a message.", (await Assert.ThrowsAsync<SeltaniaException>(() => a.SendChatAsync(b.Address, "  "))).Message);
        Assert.Equal("A group needs you plus at least two SELTANIA contacts.",
            (await Assert.ThrowsAsync<SeltaniaException>(() => a.CreateGroupAsync("Duo", [b.Address, a.Address, "BRUNO@seltania.com"]))).Message);
        // A member who is not on the network makes the whole group fail, and no group thread is
        // left behind.
        await Assert.ThrowsAnyAsync<SeltaniaException>(() => a.CreateGroupAsync("Ghosts", [b.Address, "nobody@seltania.com"]));
        Assert.DoesNotContain(a.Store.ChatThreads, t => t.IsGroup);
        Assert.Equal("nobody@seltania.com is not on SELTANIA. Messages only deliver on the SELTANIA network.",
            (await Assert.ThrowsAsync<SeltaniaException>(() => a.SendChatAsync("nobody@seltania.com", "Hello?"))).Message);
        // A lookup that is cancelled is reported as such, not as an address off the network.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => a.SendChatAsync("dora@seltania.com", "Hello?", null, new CancellationToken(true)));

        // A blocked sender's chat is dropped whole, also without "approved contacts only"; B's mail sent after it marks that A has taken it in.
        a.BlockSender(b.Address);
        await b.SendChatAsync(a.Address, "Let me in");
        await b.SendAsync(b.Address, [a.Address], [], [], "After the chat", "Hello.");
        await StubFixture.Until(() => a.Store.Messages.Any(m => m.Subject == "After the chat"), "B's mail after the chat");
        // Neither a thread nor a message exists for the blocked sender.
        Assert.DoesNotContain(a.Store.ChatThreads, t => t.PeerAddress == b.Address);
        Assert.DoesNotContain(a.Store.ChatMessages, m => m.Text == "Let me in");
    }

    [Fact]
    public async Task CallRules_BusyWhileInACall_DeclineReachesTheCaller_AndExpiredInvitesDoNotRing()
    {
        using var fx = new StubFixture();
        var hub = fx.Hub();
        var a = await fx.CreateMeshAsync(hub, "alice");
        var b = await fx.CreateMeshAsync(hub, "bruno");
        var c = await fx.CreateMeshAsync(hub, "carol");
        var aLog = StatusLog(a);
        var cLog = StatusLog(c);
        // Accepting with no call in progress is refused.
        Assert.Equal("No live call.", (await Assert.ThrowsAsync<SeltaniaException>(() => b.SendCallAcceptAsync())).Message);
        // A start that is cancelled leaves no call behind.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => a.StartCallAsync(b.Address, "voice", new CancellationToken(true)));
        Assert.Null(a.ActiveCall);
        var call = await a.StartCallAsync(b.Address, "voice");
        // Only one call at a time: starting another one while the first is still ringing is
        // refused.
        Assert.Equal("Finish the current call first.", (await Assert.ThrowsAsync<SeltaniaException>(() => a.StartCallAsync(c.Address, "voice"))).Message);
        await StubFixture.Until(() => b.ActiveCall?.Id == call.Id, "the ring at B");

        // B is already ringing from A, so C's call is declined as Busy while B's ring from A stays
        // in place.
        await c.StartCallAsync(b.Address, "video");
        await StubFixture.Until(() => cLog().LastOrDefault() == "Busy", "the busy decline at C");
        Assert.Equal((null, call.Id), (c.ActiveCall, b.ActiveCall?.Id));

        // B's own decline also reaches A as Busy and clears both sides.
        await b.SendCallDeclineAsync();
        await StubFixture.Until(() => aLog().LastOrDefault() == "Busy", "the decline at A");
        Assert.Equal((null, null), (a.ActiveCall, b.ActiveCall));

        // An invite that expired a millisecond ago does not ring.
        b.DebugImportCallSignal("mail-call-invite", new JsonObject { ["callId"] = "call_old", ["callerAddress"] = c.Address, ["expiresAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1 });
        Assert.Null(b.ActiveCall);
    }

    [Fact]
    public async Task InvitationRules_ALateOlderVersionDoesNotRollBack_AndOnlyTheOrganizerUpdatesOrCancels()
    {
        using var fx = new StubFixture();
        var b = await fx.CreateMeshAsync(fx.Hub(), "bruno");
        // Invite builds a mail with a minimal calendar whose UID and organizer ann stay fixed, so
        // only the sender, method, SEQUENCE and title vary.
        MailMessage Invite(string from, string method, int sequence, string title) => new()
        {
            FromAddress = from,
            CalendarInvitation = new CalendarInvitation { Method = method, Ics = $"BEGIN:VCALENDAR\r\nMETHOD:{method}\r\nBEGIN:VEVENT\r\nUID:plan-1@example.org\r\n" +
                $"SEQUENCE:{sequence}\r\nDTSTART:20300301T100000Z\r\nSUMMARY:{title}\r\nORGANIZER:mailto:ann@example.org\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n" }
        };
        Assert.True(b.ApplyInboundCalendarInvitation(Invite("ann@example.org", "REQUEST", 2, "Plan (moved)")));
        // The SEQUENCE 1 version arriving late is older than the stored 2 and leaves the moved
        // title in place.
        b.ApplyInboundCalendarInvitation(Invite("ann@example.org", "REQUEST", 1, "Plan"));
        Assert.Equal("Plan (moved)", Assert.Single(b.Store.CalendarEvents).Title);
        // Requests and cancels from anyone but the event's organizer are refused, whatever their
        // sequence.
        Assert.False(b.ApplyInboundCalendarInvitation(Invite("mallory@example.org", "REQUEST", 3, "Plan (hijacked)")));
        Assert.False(b.ApplyInboundCalendarInvitation(Invite("mallory@example.org", "CANCEL", 3, "Plan")));
        Assert.Equal("Plan (moved)", Assert.Single(b.Store.CalendarEvents).Title);
        // The organizer's CANCEL removes the event.
        Assert.True(b.ApplyInboundCalendarInvitation(Invite("ann@example.org", "CANCEL", 3, "Plan")));
        Assert.Empty(b.Store.CalendarEvents);
    }
}
