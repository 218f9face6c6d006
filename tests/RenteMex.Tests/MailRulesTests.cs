/*
 * Tests the session's folder logic, the relay-cursor helpers and address normalisation on
 * in-memory vaults, with no messages exchanged. Session builds a MailSession over a VaultStore
 * that holds a profile address and the given messages. M makes one message per thread name, and a
 * lambda sets its flags. Each test either reads FolderCounts, UnreadCount and VisibleConversations
 * after setting Folder, or calls static helpers directly.
 */
using System.Text.Json.Nodes;
using RenteMex.Crypto;
using RenteMex.Session;
using RenteMex.Vault;
using Xunit;

namespace RenteMex.Tests;

/// <summary>Folder placement, relay cursor and address rules.</summary>
public class MailRulesTests
{
    static MailSession Session(params MailMessage[] messages)
    {
        // The store is built and never saved, and it uses the same account id as the AccountRecord
        // below.
        var store = new VaultStore("qm-rules");
        store.Profile["address"] = "me@seltania.com";
        store.Messages.AddRange(messages);
        return new MailSession(new AccountRecord { AccountId = "qm-rules", ControlUrl = "http://127.0.0.1:9" }, store);
    }

    static MailMessage M(string thread, Action<MailMessage>? set = null)
    {
        // Id and ThreadId both come from the thread name, so each name passed once gives a unique
        // message. CreatedAt is fixed at 1000.
        var m = new MailMessage { Id = "mail_" + thread, ThreadId = thread, CreatedAt = 1000 };
        set?.Invoke(m);
        return m;
    }

    [Fact]
    public void FolderCounts_FollowTheMessagesOwnFlags()
    {
        // An hour ahead, so the snooze is still running and the message is kept out of the inbox.
        var future = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds();
        var s = Session(
            M("inbox", m => m.Unread = true),
            M("trashed", m => { m.Trash = true; m.Archived = true; }),
            M("junk", m => m.Junk = true),
            M("request", m => m.Request = true),
            M("sentArchived", m => { m.Outgoing = true; m.Archived = true; m.Status = "sent"; }),
            M("labelled", m => m.CustomFolderId = "folder_a"),
            M("snoozed", m => m.SnoozedUntil = future));
        var c = s.FolderCounts();
        // Only the plain unread message counts in inbox, so each other flag takes a message out of
        // it. Two messages carry Archived, yet archive is 1. The archived outgoing one still
        // counts in sent. No message is starred.
        Assert.Equal((1, 1, 1, 1, 1, 1, 1, 1, 0), (c["inbox"], c["unread"], c["trash"], c["junk"], c["archive"],
            c["sent"], c["snoozed"], c["custom:folder_a"], c["starred"]));
        // The folder name is plural, while the message flag is Request.
        s.Folder = "requests";
        Assert.Equal("request", Assert.Single(s.VisibleConversations).ThreadId);
    }

    [Fact]
    public void FolderCounts_JudgeTheWholeThreadAsTheListDoes_AndUnreadCountFollows()
    {
        // Thread "started" holds an outgoing sent message and a later unread reply, so one thread
        // counts in both sent and inbox.
        var s = Session(
            M("started", m => { m.Outgoing = true; m.Status = "sent"; }),
            new MailMessage { Id = "mail_reply", ThreadId = "started", CreatedAt = 2000, Unread = true },
            M("junk", m => { m.Junk = true; m.Unread = true; }),
            M("request", m => { m.Request = true; m.Unread = true; }),
            M("trashedElsewhere", m => m.Unread = true));
        // Placement time 5000 is newer than the message's CreatedAt of 1000, so this flag moves
        // the thread to trash.
        s.Store.ThreadFlags["trashedElsewhere"] = new JsonObject { ["trash"] = true, ["placementAt"] = 5000 };
        var c = s.FolderCounts();
        // Unread is 1. The unread junk, request and trashed messages do not add to it, and
        // UnreadCount agrees with the folder count.
        Assert.Equal((1, 1, 1, 1, 1), (c["inbox"], c["unread"], c["sent"], c["trash"], s.UnreadCount));
        s.Folder = "inbox";
        Assert.Equal("started", Assert.Single(s.VisibleConversations).ThreadId);
    }

    [Fact]
    public void ThreadFlags_PlaceOnlyWhenNewerThanTheMessage()
    {
        // For t1 the flag time 5000 is later than the message's 1000, so the flag moves it to
        // archive. For t2 the flag time 100 is earlier than 100000, so the flag is ignored and t2
        // stays in the inbox.
        var s = Session(M("t1", m => m.PlacementAt = 1000), M("t2", m => m.PlacementAt = 100_000));
        s.Store.ThreadFlags["t1"] = new JsonObject { ["archive"] = true, ["placementAt"] = 5000 };
        s.Store.ThreadFlags["t2"] = new JsonObject { ["archive"] = true, ["placementAt"] = 100 };
        s.Folder = "archive";
        Assert.Equal("t1", Assert.Single(s.VisibleConversations).ThreadId);
        s.Folder = "inbox";
        Assert.Equal("t2", Assert.Single(s.VisibleConversations).ThreadId);
    }

    [Fact]
    public void Cursor_AdvancesOnlyByRelayTime()
    {
        // The cursor never moves back: 5000 stays 5000, 3000 rises to 4000, and a negative relay
        // time leaves 0.
        Assert.Equal(5000, MailSession.PacketsSince(5000, 4000));
        Assert.Equal(4000, MailSession.PacketsSince(3000, 4000));
        Assert.Equal(0, MailSession.PacketsSince(0, -5));
        var packets = new JsonArray(
            new JsonObject { ["relayReceivedAt"] = 70, ["receivedAt"] = 900, ["createdAt"] = 9999 },
            new JsonObject { ["received_at"] = "80" },
            new JsonObject { ["createdAt"] = 9999 });
        // The first packet gives 70, not 900 or 9999. The string "80" under received_at is parsed.
        // The packet with only createdAt adds nothing, so the maximum is 80.
        Assert.Equal(80, MailSession.MaxRelayReceivedAt(packets));
        Assert.Equal(70, MailSession.PacketRelayReceivedAt(packets[0]!.AsObject()));
    }

    [Fact]
    public void Addresses_NormaliseToNativeOrInternetForm()
    {
        // The address is trimmed and lower-cased, a bare name gets the native domain, and any
        // other domain yields "".
        Assert.Equal("bob@seltania.com", SeltaniaCrypto.NormalizeMailAddress(" Bob@Seltania.COM "));
        Assert.Equal("bob@seltania.com", SeltaniaCrypto.NormalizeMailAddress("bob"));
        Assert.Equal("", SeltaniaCrypto.NormalizeMailAddress("bob@example.org"));
        Assert.Equal("ann@example.org", SeltaniaCrypto.NormalizeInternetAddress(" Ann@Example.ORG"));
        // Without an @ the address is rejected as "".
        Assert.Equal("", SeltaniaCrypto.NormalizeInternetAddress("ann at example"));
        // Only the angle-bracket part is kept, lower-cased.
        Assert.Equal("ann@example.org", SeltaniaCrypto.AnyMailAddress("Ann Lee  <Ann@Example.org>"));
        // Peer thread ids ignore case but differ between peers.
        Assert.Equal(SeltaniaCrypto.ChatThreadIdForPeer("bob@seltania.com"), SeltaniaCrypto.ChatThreadIdForPeer("BOB@Seltania.com"));
        Assert.NotEqual(SeltaniaCrypto.ChatThreadIdForPeer("bob@seltania.com"), SeltaniaCrypto.ChatThreadIdForPeer("ann@seltania.com"));
        // The standard-alphabet characters + and / are rejected by the URL-safe decoder.
        Assert.ThrowsAny<FormatException>(() => SeltaniaCrypto.Base64UrlDecode("ab+/"));
    }
}
