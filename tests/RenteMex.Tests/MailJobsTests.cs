/*
 * Runs a mail session's thread organising, deletion and recall, drafts with undo and scheduled
 * sends, and attachment transfer end to end, with each test building its own StubFixture and
 * disposing it at the end. Most tests start from Pair, which links two mesh sessions on one hub,
 * sends the given subjects from A and returns only once B shows them all. Thread finds a thread
 * key by subject and Counts checks named folder counts. Delivery is asynchronous, so each step
 * that crosses sessions waits with StubFixture.Until, which names what it waits for.
 */
using RenteMex.Session;
using RenteMex.Vault;
using Xunit;

namespace RenteMex.Tests;

/// <summary>Organising threads, drafts and scheduled mail, and attachments, run as the app runs them against the stand-in.</summary>
public class MailJobsTests
{
    /// <summary>A and B on the stand-in; A has sent B each subject, and B holds them all.</summary>
    static async Task<(MailSession A, MailSession B)> Pair(StubFixture fx, params string[] subjects)
    {
        var hub = fx.Hub();
        var a = await fx.CreateMeshAsync(hub, "alice");
        var b = await fx.CreateMeshAsync(hub, "bruno");
        // A null MiniNode counts as not ready, so the sends below start only once B's node reports
        // CloudReady.
        await StubFixture.Until(() => b.MiniNode?.CloudReady == true, "B's /mesh socket");
        foreach (var s in subjects) await a.SendAsync(a.Address, [b.Address], [], [], s, "About " + s + ".");
        // With no subjects, All is true at once and this wait passes immediately.
        await StubFixture.Until(() => subjects.All(s => b.VisibleMessages.Any(m => m.Subject == s)), "the mail at B");
        return (a, b);
    }

    /// <summary>
    /// Takes whichever matching message comes first in the store and throws if none has that
    /// subject.
    /// </summary>
    static string Thread(MailSession s, string subject) => s.Store.Messages.First(m => m.Subject == subject).ThreadKey;

    /// <summary>Asserts "folder=n ..." against the session's folder counts.</summary>
    static void Counts(MailSession s, string counts)
    {
        var all = s.FolderCounts();
        // Builds the expected string's folder names back up with the actual counts, so only the
        // named folders are compared. For example, "inbox=1 unread=1" against inbox=1, unread=0
        // becomes "inbox=1 unread=0", and the failure shows both strings. A folder missing from
        // the counts gives the default value.
        Assert.Equal(counts, string.Join(" ", counts.Split(' ').Select(c => c.Split('=')[0]).Select(f => f + "=" + all.GetValueOrDefault(f))));
    }

    [Fact]
    public async Task OrganiseThreads_PlacementLabelsAndFlags_FolderCountsFollow()
    {
        using var fx = new StubFixture();
        var (a, b) = await Pair(fx, "Lunch?");
        var t = Thread(b, "Lunch?");
        // New mail lands in the inbox unread, and MarkThreadRead with unread: true turns that
        // back.
        Counts(b, "inbox=1 unread=1");
        b.MarkThreadRead(t);
        Counts(b, "unread=0");
        b.MarkThreadRead(t, unread: true);
        Counts(b, "unread=1");
        // Star and mute are set before the reply arrives, so the check below shows that a later
        // message takes them on.
        b.ToggleStar(t);
        b.MuteThread(t);
        // A reply that arrives later takes the thread's flags too.
        await a.SendAsync(a.Address, [b.Address], [], [], "Re: Lunch?", "Noon.", threadId: t);
        await StubFixture.Until(() => b.Conversation(t)!.Messages.Count == 2, "the reply at B");
        // Starred counts threads, not messages: both messages are starred, but the count stays 1.
        Counts(b, "starred=1");
        Assert.True(b.Conversation(t)!.Messages.All(m => m.Muted && m.Starred));

        foreach (var place in new[] { "archive", "trash", "junk" })
        {
            // Each move takes the thread out of the inbox and into just that place, and setting
            // Folder then shows it as the only visible conversation.
            b.MoveThreads([t], place);
            Counts(b, place + "=1 inbox=0");
            b.Folder = place;
            Assert.Equal(t, Assert.Single(b.VisibleConversations).ThreadId);
        }
        // One move back to the inbox clears all three places at once.
        b.MoveThreads([t], "inbox");
        Counts(b, "inbox=1 archive=0 trash=0 junk=0");

        b.CreateFolder("Trips");
        var folder = Assert.Single(b.Store.Folders);
        b.RenameFolder(folder.Id, "Travel");
        Assert.Equal("Travel", Assert.Single(b.Store.Folders).Name);
        // Custom folders are counted under "custom:" plus their Id, so the rename above leaves
        // this key unchanged.
        var key = "custom:" + folder.Id;
        b.MoveThreads([t], "junk");
        b.MoveThreads([t], key);
        Counts(b, key + "=1 inbox=0 junk=0");
        // Toggling the label of the folder the thread sits in sends it back to the inbox. The
        // second toggle labels it again, and removing the folder still leaves the thread in the
        // inbox.
        b.ToggleLabel(t, folder.Id);
        Counts(b, key + "=0 inbox=1");
        b.ToggleLabel(t, folder.Id);
        b.RemoveFolder(folder.Id);
        Counts(b, key + "=0 inbox=1");
        Assert.Empty(b.Store.Folders);

        // While snoozed, the thread counts under snoozed and not under inbox until UnsnoozeThread.
        b.SnoozeThread(t, TimeSpan.FromHours(3));
        Counts(b, "snoozed=1 inbox=0");
        b.UnsnoozeThread(t);
        Counts(b, "snoozed=0 inbox=1");
    }

    [Fact]
    public async Task DeleteForGood_PurgesTheRelayCopies_AndRecallReachesTheRecipient()
    {
        using var fx = new StubFixture();
        var (a, b) = await Pair(fx, "One", "Two", "Three");
        // Counts the relay's packets for a thread under the same Gate lock that guards Packets.
        int Relayed(string thread) { lock (fx.State.Gate) return fx.State.Packets.Count(p => p.ThreadId == thread); }
        var (one, two) = (Thread(b, "One"), Thread(b, "Two"));
        Assert.True(Relayed(one) > 0);

        // Two threads go to trash and one comes back, so EmptyTrash deletes exactly one thread and
        // returns 1.
        b.MoveThreads([one, two], "trash");
        b.MoveThreads([two], "inbox");
        Counts(b, "trash=1 inbox=2");
        Assert.Equal(1, b.EmptyTrash());
        Counts(b, "trash=0 inbox=2");
        Assert.Null(b.Conversation(one));
        // The local delete is immediate, but the relay copies go later, so the test waits for them
        // to reach zero.
        await StubFixture.Until(() => Relayed(one) == 0, "the relay purge of the emptied thread");
        b.PermanentlyDeleteThread(two);
        Assert.Null(b.Conversation(two));
        await StubFixture.Until(() => Relayed(two) == 0, "the relay purge of the deleted thread");

        var sent = a.Store.Messages.First(m => m.Subject == "Three");
        // Recall runs on the sender's own copy. A's status is already set when the await returns,
        // while B's copy changes later and its Html also mentions the recall.
        await a.RecallAsync(sent.Id);
        Assert.Equal("recalled", sent.Status);
        await StubFixture.Until(() => b.Store.Messages.First(m => m.Id == sent.Id).Status == "recalled", "the recall at B");
        Assert.Contains("recalled", b.Store.Messages.First(m => m.Id == sent.Id).Html);
    }

    [Fact]
    public async Task Drafts_SaveReopenDelete_UndoWithinTheWindow_AndAScheduledSendGoesWhenDue()
    {
        using var fx = new StubFixture();
        var (a, b) = await Pair(fx);
        a.SaveDraft(new MailDraft { From = a.Address, To = b.Address, Subject = "Plan", Html = "<p>Draft one</p>" });
        var draft = Assert.Single(a.VisibleDrafts);
        draft.Html = "<p>Draft two</p>";
        // Saving the same draft again after editing updates it in place, so the drafts count stays
        // 1.
        a.SaveDraft(draft);
        Assert.Equal(("Plan", "<p>Draft two</p>", 1), (a.VisibleDrafts[0].Subject, a.VisibleDrafts[0].Html, a.FolderCounts()["drafts"]));
        a.DeleteDraft(draft.Id);
        Assert.Empty(a.VisibleDrafts);
        // Deleting a draft leaves a tombstone under its Id.
        Assert.True(a.Store.DraftTombstones.ContainsKey(draft.Id));

        // Undo puts a reply sent from its draft back as that same draft, in its thread.
        a.SaveDraft(new MailDraft { From = a.Address, To = b.Address, Subject = "Oops", Html = "Not yet.", ThreadId = "thread_oops" });
        var oops = a.VisibleDrafts[0];
        // replaceDraftId ties the send to the draft, so UndoSend restores it with the same Id,
        // recipient and ThreadId.
        a.QueueSend(a.Address, [b.Address], [], [], "Oops", "Not yet.", threadId: oops.ThreadId, replaceDraftId: oops.Id);
        Assert.True(a.CanUndoSend);
        a.UndoSend();
        Assert.False(a.CanUndoSend);
        Assert.Equal(("Oops", b.Address, oops.Id, "thread_oops"), (Assert.Single(a.VisibleDrafts).Subject, a.VisibleDrafts[0].To, a.VisibleDrafts[0].Id, a.VisibleDrafts[0].ThreadId));
        Assert.DoesNotContain(a.Store.Messages, m => m.Subject == "Oops");

        // One hour ahead in Unix milliseconds, so the mail goes to Scheduled rather than out.
        var later = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds();
        // Reuses the restored draft's Id, so this send takes the draft away and leaves its
        // tombstone.
        a.QueueSend(a.Address, [b.Address], [], [], "Later", "At nine.", replaceDraftId: oops.Id, sendAt: later);
        await StubFixture.Until(() => a.Status == "Sent", "the scheduled mail queued");
        Assert.Equal((0, 1, 0), (a.VisibleDrafts.Count, a.FolderCounts()["scheduled"], a.FolderCounts()["sent"]));
        Assert.True(a.Store.DraftTombstones.ContainsKey(oops.Id));
        // The test later rewrites sendAt on these items and relies on DrainOutboxAsync reading
        // those same entries.
        var due = a.Store.SnapshotOutbox().Where(i => RenteMex.Crypto.SeltaniaCrypto.Long(i["sendAt"]) == later).ToList();
        Assert.NotEmpty(due);
        // The pump drains the outbox; the test drains it at once, before and after moving the due time up to now.
        await a.DrainOutboxAsync();
        Assert.DoesNotContain(b.Store.Messages, m => m.Subject == "Later");
        // One millisecond in the past makes the items due for the next drain.
        foreach (var item in due) item["sendAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1;
        await a.DrainOutboxAsync();
        await StubFixture.Until(() => b.Store.Messages.Any(m => m.Subject == "Later"), "the scheduled mail at B, now due");
        // B's CreatedAt keeps the scheduled time, not the moment the drain sent the mail.
        Assert.Equal(later, b.VisibleMessages.Single(m => m.Subject == "Later").CreatedAt);
        await StubFixture.Until(() => a.FolderCounts()["scheduled"] == 0 && a.FolderCounts()["sent"] == 1, "the mail leaving Scheduled");

        // A second send inside the undo window sends the first at once; a send that fails stays a draft.
        a.QueueSend(a.Address, [b.Address], [], [], "Kayak one", "Paddles.");
        a.QueueSend(a.Address, [], [], [], "Kayak two", "To whom?");
        a.QueueSend(a.Address, [b.Address], [], [], "Kayak three", "Undone.");
        a.UndoSend();
        await StubFixture.Until(() => b.VisibleMessages.Any(m => m.Subject == "Kayak one"), "the first kayak mail at B");
        Assert.Equal(["Kayak three", "Kayak two"], a.VisibleDrafts.Select(d => d.Subject).Order());
    }

    [Fact]
    public async Task Attachments_FromFile_ArriveWhole_InlineAndChunked_HashChecked()
    {
        using var fx = new StubFixture();
        var (a, b) = await Pair(fx);
        var dir = Directory.CreateTempSubdirectory("rentemex-att-").FullName;
        var files = new[] { ("note.txt", 5_000), ("photo.png", 70_000) }.Select(f =>
        {
            var path = Path.Combine(dir, f.Item1);
            File.WriteAllBytes(path, System.Security.Cryptography.RandomNumberGenerator.GetBytes(f.Item2));
            return MailSession.AttachmentFromFile(path);
        }).ToList();
        // 5,000 bytes goes inline and 70,000 goes chunked, so the switch point lies between the
        // two sizes.
        Assert.Equal(["inline", "chunked"], files.Select(f => f.Mode));
        await a.SendAsync(a.Address, [b.Address], [], [], "Files", "Both attached.", attachments: files);
        MailAttachment[] Got() => b.Store.Messages.FirstOrDefault(m => m.Subject == "Files")?.Attachments.ToArray() ?? [];
        // A chunked file counts as whole at B once HasInline is true for it.
        await StubFixture.Until(() => Got().Length == 2 && Got().All(x => x.HasInline), "both files whole at B");
        // Zip pairs files by position, so this relies on B keeping the order they were sent in.
        foreach (var (sent, got) in files.Zip(Got()))
        {
            var bytes = Convert.FromBase64String(got.DataB64);
            Assert.Equal(sent.Name, got.Name);
            Assert.Equal(File.ReadAllBytes(sent.LocalPath), bytes);
            // The sent Hash is the lowercase hex SHA-256 of the bytes B received.
            Assert.Equal(sent.Hash, Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)));
        }
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task LabelNames_AndAttachmentFiles_AreRefusedWithTheUsersMessage()
    {
        using var fx = new StubFixture();
        var a = await fx.CreateMeshAsync(fx.Hub(), "alice");
        Assert.Equal("Name the label.", Assert.Throws<SeltaniaException>(() => a.CreateFolder(" \t ")).Message);
        // The padded name is still refused as a system folder name.
        Assert.Equal("That name is already a system folder.", Assert.Throws<SeltaniaException>(() => a.CreateFolder(" junk email ")).Message);
        a.CreateFolder("Work");
        // Renaming to a system folder name also throws, and the label keeps its old name.
        Assert.Throws<SeltaniaException>(() => a.RenameFolder(a.Store.Folders[0].Id, "Deleted Items"));
        Assert.Equal("Work", Assert.Single(a.Store.Folders).Name);

        var big = Path.Combine(fx.NewDataDir(), "big.bin");
        // SetLength makes the file one byte over 25 × 1024 × 1024 bytes without writing any data.
        using (var f = File.Create(big)) f.SetLength(25 * 1024 * 1024 + 1);
        Assert.Equal("Files over 25 MB stay on this device — attach something smaller.", Assert.Throws<SeltaniaException>(() => MailSession.AttachmentFromFile(big)).Message);
        Assert.Equal("That file is gone.", Assert.Throws<SeltaniaException>(() => MailSession.AttachmentFromFile(big + ".gone")).Message);
    }

    [Fact]
    public async Task RecallIsForSentMailOnly_AndASendUnderAMinuteAheadIsNotHeldBack()
    {
        using var fx = new StubFixture();
        var (a, b) = await Pair(fx, "Hi");
        var incoming = b.Store.Messages.Single(m => m.Subject == "Hi");
        // A received message and an unknown id are both refused with the same message.
        foreach (var (who, id) in new[] { (b, incoming.Id), (a, "mail_unknown") })
            Assert.Equal("Only sent RenteMex can be recalled.", (await Assert.ThrowsAsync<SeltaniaException>(() => who.RecallAsync(id))).Message);
        Assert.NotEqual("recalled", incoming.Status);

        await a.SendAsync(a.Address, [b.Address], [], [], "Soon", "In half a minute.", sendAt: DateTimeOffset.UtcNow.AddSeconds(30).ToUnixTimeMilliseconds());
        // A send time 30 seconds ahead is sent at once, so Sent holds Hi and Soon and Scheduled
        // stays empty.
        Counts(a, "scheduled=0 sent=2");
        await StubFixture.Until(() => b.Store.Messages.Any(m => m.Subject == "Soon"), "the mail at B at once");
    }

    [Fact]
    public async Task ChunkedAttachment_IsAssembledOnlyWhenAllChunksMatchItsHash()
    {
        using var fx = new StubFixture();
        var (a, b) = await Pair(fx);
        var data = System.Security.Cryptography.RandomNumberGenerator.GetBytes(30_000);
        // Imports chunk packets straight into B, built by A for B's public profile, with two
        // chunks in total. Chunk 0 is bytes 0 to 20,479 and chunk 1 is the last 9,520 bytes of the
        // 30,000. The hash is taken over hashed, which can differ from the data sent.
        MailAttachment Send(string messageId, byte[] hashed, params int[] chunks)
        {
            foreach (var i in chunks)
                b.DebugImportPacket(RenteMex.Crypto.SeltaniaCrypto.CreateMailPacket(a.Profile, RenteMex.Crypto.SeltaniaCrypto.PublicMailProfile(b.Profile), "thread_x", "mail-file-chunk", new()
                {
                    ["v"] = 1, ["messageId"] = messageId, ["transferId"] = "xfer_" + messageId, ["attachmentId"] = "att_" + messageId, ["index"] = i, ["totalChunks"] = 2,
                    ["hash"] = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(hashed)), ["name"] = "f.bin", ["size"] = data.Length,
                    ["dataB64"] = Convert.ToBase64String(data[(i * 20480)..Math.Min(data.Length, (i + 1) * 20480)]),
                }), []);
            // Reads the message right after import, so the test relies on import storing it at
            // once.
            return b.Store.Messages.Single(m => m.Id == messageId).Attachments.Single();
        }
        // Chunk 1 alone leaves the attachment receiving with no data. Both chunks checked against
        // the hash of data[1..] fail, and the data stays empty.
        foreach (var (kept, state) in new[] { (Send("mail_half", data, 1), "receiving"), (Send("mail_bad", data[1..], 0, 1), "failed") })
            Assert.Equal((state, ""), (kept.State, kept.DataB64));
        // The chunks arrive out of order, 1 then 0, and still assemble into the original bytes.
        var whole = Send("mail_good", data, 1, 0);
        Assert.Equal("received", whole.State);
        Assert.Equal(data, Convert.FromBase64String(whole.DataB64));
    }
}
