/*
 * Drives the account and mail flows end to end through a StubFixture. Each test builds its own
 * fixture, gets MailboxHub instances from it, and creates or signs in accounts. It then checks
 * both the sessions' local stores and the fixture's State: the registry, capsules, relayed packets
 * and external submissions. Several tests open a second hub on the same fixture to act as another
 * device or a later start. Order matters there: the first hub's accounts must exist, or be
 * removed, before the second hub recovers or restores them. Waits for asynchronous delivery mostly
 * poll with StubFixture.Until.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace RenteMex.Tests;

/// <summary>The account and mail jobs, run as the app runs them (MailboxHub, then the session) against the stand-in.</summary>
public class AccountJobsTests
{
    [Fact]
    public async Task CreateMesh_RegistersWithCapsule_AndRefusesATakenName()
    {
        using var fx = new StubFixture();
        var hub = fx.Hub();
        var alice = await fx.CreateMeshAsync(hub, "alice");
        // Creating an account makes it the hub's active session, so later calls on the hub act on
        // alice.
        Assert.Same(alice, hub.Active);
        Assert.Equal("alice@seltania.com", alice.Address);
        // The registry lookup by address must give back the same account id, which is how senders
        // reach alice by address.
        Assert.Equal(alice.AccountId, fx.State.Resolve(alice.Address)?.AccountId);
        Assert.True(fx.State.Capsules.ContainsKey(alice.AccountId));
        // The name check ignores case: "Alice" collides with "alice" even through a fresh hub that
        // holds no sessions of its own.
        var taken = await Assert.ThrowsAnyAsync<SeltaniaException>(() => fx.CreateMeshAsync(fx.Hub(), "Alice"));
        Assert.Equal("That address is not available.", taken.Message);
    }

    [Fact]
    public async Task RecoverMesh_OnAFreshVaultFromTheWords_AndNotFromWrongWords()
    {
        using var fx = new StubFixture();
        // The same words serve for creating and later recovering, because recovery finds the
        // account from the words alone.
        var words = StubFixture.NewWords();
        var first = fx.Hub();
        var original = await fx.CreateMeshAsync(first, "carol", words);
        // Removing the account here leaves no vault, token or registry entry, as on a new device;
        // switching the process-wide data folder instead could race the session's last save.
        first.Remove(original.AccountId);
        Assert.False(File.Exists(original.Store.VaultPath));
        var hub = fx.Hub();
        // Recovery on a hub with no local trace of carol must bring back the same account id and
        // address.
        await hub.RecoverMeshAsync(words);
        Assert.Equal((original.AccountId, "carol@seltania.com"), (hub.Active!.AccountId, hub.Active.Address));
        // Freshly generated words match no capsule, and the exact error text is part of the check.
        var wrong = await Assert.ThrowsAnyAsync<SeltaniaException>(() => fx.Hub().RecoverMeshAsync(StubFixture.NewWords()));
        Assert.Equal("No recovery capsule for those words.", wrong.Message);
    }

    [Fact]
    public async Task HostedSignIn_ImportsInboxAndSent_AndRefusesAWrongPassword()
    {
        using var fx = new StubFixture();
        var hub = fx.Hub();
        // The wrong password is refused with a fixed message before any account has been added to
        // this hub.
        var wrong = await Assert.ThrowsAnyAsync<SeltaniaException>(() => hub.AddHostedAsync("hosted.example", "ana", "not-it"));
        Assert.Equal("Wrong address or password.", wrong.Message);
        // ana-demo-pass is the password that hosted.example accepts for ana here, and signing in
        // imports that mailbox's existing mail.
        await hub.AddHostedAsync("hosted.example", "ana", "ana-demo-pass");
        var ana = hub.Active!;
        Assert.Equal("ana@hosted.example", ana.Address);
        Assert.Contains(ana.Store.Messages, m => m.Folder == "inbox" && m.Subject == "Welcome to hosted.example" && m.FromAddress == "ben@hosted.example");
        // Sent mail is imported as well, flagged Outgoing, with its reply subject kept.
        Assert.Contains(ana.Store.Messages, m => m.Folder == "sent" && m.Outgoing && m.Subject == "Re: Welcome to hosted.example");
    }

    [Fact]
    public async Task MeshMail_ReachesBBySyncAndByPush_AndReceiptsUpdateA()
    {
        using var fx = new StubFixture();
        var hub = fx.Hub();
        var a = await fx.CreateMeshAsync(hub, "alice");
        var b = await fx.CreateMeshAsync(hub, "bruno");
        // Stamp looks up the packet relayed to B for A's thread of that subject and returns its At
        // value. It reads Packets under State.Gate, the same lock the other reads of Packets in
        // these tests take.
        long Stamp(string subject)
        {
            var thread = a.Store.Messages.First(m => m.Subject == subject).ThreadId;
            lock (fx.State.Gate) return fx.State.Packets.First(p => p.ThreadId == thread && p.Boxes.Contains(b.AccountId)).At;
        }
        // With B's pump stopped, only explicit syncs and B's /mesh socket can bring mail to B; the
        // two halves of this test exercise one each.
        b.StopPump();
        await a.SendAsync(a.Address, [b.Address], [], [], "Lunch?", "Noon at the square.");
        var sent = a.Store.Messages.Single(m => m.Subject == "Lunch?");
        Assert.Equal("sent", sent.Folder);
        // A sync still running from the stopped pump makes a second call return at once, so B syncs until it has it.
        for (var i = 0; i < 50 && !b.Store.Messages.Any(m => m.Subject == "Lunch?"); i++) { await b.SyncAsync(); await Task.Delay(100); }
        // The inbox is selected first so that VisibleConversations lists B's received thread.
        b.Folder = "inbox";
        var thread = Assert.Single(b.VisibleConversations);
        Assert.Equal(("Lunch?", a.Address, "Noon at the square."), (thread.Latest.Subject, thread.Latest.FromAddress, thread.Latest.Text.Trim()));
        // Receipts flow back to A and change the status of A's sent copy, first to delivered and
        // then, after B marks the thread read, to read.
        await StubFixture.Until(() => a.Store.Messages.First(m => m.Id == sent.Id).Status == "delivered", "the delivered receipt");
        b.MarkThreadRead(thread.ThreadId);
        await StubFixture.Until(() => a.Store.Messages.First(m => m.Id == sent.Id).Status == "read", "the read receipt");

        // The pump is stopped, so only B's /mesh socket (opened by the sync) can bring the next one.
        await StubFixture.Until(() => b.MiniNode?.CloudReady == true, "B's /mesh socket");
        await a.SendAsync(a.Address, [b.Address], [], [], "Pushed", "Straight to the socket.");
        await StubFixture.Until(() => b.Store.Messages.Any(m => m.Subject == "Pushed"), "the pushed mail");
        // B's received-kinds log must have no "sealed@" entry stamped with this packet's relay
        // time.
        Assert.DoesNotContain("sealed@" + Stamp("Pushed"), b.ReceivedKinds);
        // The same packet relayed over the LAN afterwards is not taken in a second time.
        var pushed = a.Store.Messages.First(m => m.Subject == "Pushed").ThreadId;
        JsonObject relayed;
        // The packet is deep-cloned under the gate, so the copy fed to the LAN path is detached
        // from the one the fixture stores.
        lock (fx.State.Gate) relayed = (JsonObject)fx.State.Packets.First(p => p.ThreadId == pushed && p.Boxes.Contains(b.AccountId)).Packet.DeepClone();
        b.MiniNode!.OnLanPacket(relayed);
        // ReceivedFromLan staying at 0 shows that the duplicate was recognised and dropped.
        Assert.Equal(0, b.MiniNode!.ReceivedFromLan);
    }

    [Fact]
    public async Task ReplyStaysInTheThread_AndInternetMailGoesThroughTheGateway()
    {
        using var fx = new StubFixture();
        var hub = fx.Hub();
        var a = await fx.CreateMeshAsync(hub, "alice");
        var b = await fx.CreateMeshAsync(hub, "bruno");
        await a.SendAsync(a.Address, [b.Address], [], [], "Plans", "Shall we meet?");
        await StubFixture.Until(() => b.Store.Messages.Any(m => m.Subject == "Plans"), "the mail at B");
        var threadId = b.Store.Messages.First(m => m.Subject == "Plans").ThreadId;
        // Passing B's threadId as the last argument puts the reply into the existing thread, where
        // A finds it through Conversation(threadId).
        await b.SendAsync(b.Address, [a.Address], [], [], "Re: Plans", "Yes, at noon.", threadId);
        await StubFixture.Until(() => a.Conversation(threadId)?.Messages.Any(m => m.Subject == "Re: Plans" && !m.Outgoing) == true, "the reply in A's thread");

        // An address outside the mesh domain goes to the gateway. The fixture records exactly one
        // external submission carrying A's account id, while A's copy still lands in sent.
        await a.SendAsync(a.Address, ["friend@example.org"], [], [], "Hello", "From the mesh.");
        Assert.Equal("sent", a.Store.Messages.Single(m => m.Subject == "Hello").Folder);
        Assert.Equal(a.AccountId, Assert.Single(fx.State.ExternalSubmissions)["senderAccountId"]?.ToString());
    }

    [Fact]
    public async Task NewHub_RestoresTheAccountsFromRegistryAndVaults()
    {
        using var fx = new StubFixture();
        var first = fx.Hub();
        await fx.CreateMeshAsync(first, "alice");
        await first.AddHostedAsync("hosted.example", "ana", "ana-demo-pass");
        // Every pump is stopped before the second hub opens, so the first hub's sessions are not
        // running while the restored ones load the same data.
        foreach (var s in first.Sessions.Values) s.StopPump();
        var hub = fx.Hub();
        // RestoreUnlocked rebuilds both the mesh session and the hosted session from the registry
        // and vaults the first hub left behind.
        hub.RestoreUnlocked();
        // The addresses are sorted before comparing, so the order of Sessions.Values does not
        // matter.
        Assert.Equal(["alice@seltania.com", "ana@hosted.example"], hub.Sessions.Values.Select(s => s.Address).Order());
        Assert.NotNull(hub.Active);
        // The hosted token comes back from the credential store.
        await hub.Sessions.Values.Single(s => s.Address == "ana@hosted.example").ChangeHostedPasswordAsync("ana-demo-pass", "ana-new-pass");
    }
}
