/*
 * Checks that a VaultStore saved to disk reopens with the same messages, profile, device ids and
 * outbox, and that the file opens only under its own account id. The first test points
 * XDG_DATA_HOME at a new temp folder, so the vault path is fresh. The second test turns RTF into
 * HTML paragraphs and formatting tags, and checks that DisplayHtml leaves entities as they are.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using RenteMex.Vault;
using Xunit;

namespace RenteMex.Tests;

public class VaultTests
{
    [Fact]
    public void SaveAndReopen_KeepsTheData_EncryptedAndBoundToTheAccount()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        var store = new VaultStore("qm-one");
        store.Profile["address"] = "marker-profile@seltania.com";
        store.Upsert(new MailMessage { Id = "m1", Subject = "marker-subject" });
        store.Upsert(new MailMessage { Id = "m2" });
        // Upsert matches by Id, so m1 keeps first place and takes the new subject.
        store.Upsert(new MailMessage { Id = "m1", Subject = "replaced" });
        store.EnqueueOutbox(new JsonObject { ["id"] = "o1", ["attempts"] = 0 });
        // An outbox entry with the same id replaces the first, so the reopened outbox holds one
        // entry with attempts 1.
        store.EnqueueOutbox(new JsonObject { ["id"] = "o1", ["attempts"] = 1 });
        store.Save();

        // Latin1 maps each byte to one character, so plain-text markers are searched in the raw
        // bytes.
        Assert.DoesNotContain("marker", Encoding.Latin1.GetString(File.ReadAllBytes(store.VaultPath)));
        var again = VaultStore.OpenOrCreate("qm-one");
        Assert.Equal(["m1", "m2"], again.Messages.Select(m => m.Id));
        Assert.Equal("replaced", again.Messages[0].Subject);
        Assert.Equal("marker-profile@seltania.com", again.Profile["address"]!.ToString());
        // Device ids are kept in the file, not made again on reopen.
        Assert.Equal((store.DeviceId, store.DeviceMailboxId), (again.DeviceId, again.DeviceMailboxId));
        Assert.Equal(1, (int)again.SnapshotOutbox().Single()["attempts"]!);

        // The file opens only under the account id it was written for.
        var other = new VaultStore("qm-two").VaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(other)!);
        File.Copy(store.VaultPath, other);
        // The vault copied to another account's path fails to decrypt there.
        Assert.ThrowsAny<CryptographicException>(() => VaultStore.OpenOrCreate("qm-two"));
    }

    [Fact]
    public void FromRtf_SkipsTheHeader_ReadsUnicodeAndTheCodePage()
    {
        // As a rich edit box writes it.
        var rtf = @"{\rtf1\ansi\ansicpg1252\deff0{\fonttbl{\f0\fnil Segoe UI;}}{\colortbl ;\red0\green0\blue0;}{\*\generator Riched20 10.0.22621}\viewkind4\uc1\pard\f0\fs20 Caf\'e9 \u8220\'93quoted\u8221\'94 \u8364?5\par}";
        Assert.Equal("<p>Caf&#233; \u201Cquoted\u201D \u20AC5</p>", HtmlText.FromRtf(rtf));
        // The bytes are read in the code page \ansicpg names.
        Assert.Equal("<p>\u041F\u0440\u0438 <strong>b</strong></p>", HtmlText.FromRtf(@"{\rtf1\ansi\ansicpg1251 \'cf\'f0\'e8 {\b b}\par}"));
        Assert.Equal("<p><strong>b</strong><em>i</em><u>u</u>n</p>", HtmlText.FromRtf(@"{\rtf1 \b b\b0 \i i\i0 \ul u\ul0 n\par}"));
        // Entities in mail markup stay text for the viewer.
        Assert.Equal("<p>Write &lt;b&gt; for bold</p>", HtmlText.DisplayHtml(new MailMessage { Html = "<p>Write &lt;b&gt; for bold</p>" }));
    }
}
