/*
 * Runs the account features end to end. Each test starts a StubFixture, which gives a local server
 * and a fresh data folder, and creates accounts through a MailboxHub. Mail sent between sessions
 * arrives through background pumps, so the tests poll with StubFixture.Until before checking
 * results. Send, Arrived, Got and In wrap sending, waiting for an inbound copy, fetching it and
 * checking folder placement. Release signs a manifest with a test RSA key, and Serve returns it
 * over HTTP to check how DesktopReleaseChannel verifies and compares releases.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using RenteMex.Accounts;
using RenteMex.Drive;
using RenteMex.Platform;
using RenteMex.Session;
using RenteMex.Updates;
using RenteMex.Vault;
using Xunit;

namespace RenteMex.Tests;

/// <summary>Settings, aliases, contacts, backup, updates and the account shell, run as the app runs them against the stand-in.</summary>
public class SettingsJobsTests
{
    /// <summary>
    /// Cc and Bcc are empty, and the body is built from the subject.
    /// </summary>
    static async Task Send(MailSession from, string to, string subject, string sender = "")
        => await from.SendAsync(sender, [to], [], [], subject, "Body of " + subject);

    /// <summary>
    /// Matches only inbound copies, so the sender's own outgoing copy with the same subject never
    /// ends the wait.
    /// </summary>
    static Task Arrived(MailSession s, string subject) => StubFixture.Until(() => s.Store.Messages.Any(m => m.Subject == subject && !m.Outgoing), subject);

    /// <summary>
    /// First throws if nothing matches, so this is called only after Arrived.
    /// </summary>
    static MailMessage Got(MailSession s, string subject) => s.Store.Messages.First(m => m.Subject == subject && !m.Outgoing);

    static bool In(MailSession s, string folder, string subject)
    {
        // This leaves the session's Folder changed. Each call in an && chain sets its own folder
        // before reading.
        s.Folder = folder;
        return s.VisibleConversations.Any(c => c.Messages.Any(m => m.Subject == subject));
    }

    [Fact]
    public async Task Vacation_AnswersASenderOnceInThePeriod()
    {
        using var fx = new StubFixture();
        var hub = fx.Hub();
        var a = await fx.CreateMeshAsync(hub, "alice");
        var b = await fx.CreateMeshAsync(hub, "bruno");
        // The period began an hour ago and ends tomorrow, so both messages arrive inside it.
        a.SetVacation(true, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(1), "Away", "Back Monday.");
        await Send(b, a.Address, "First");
        await Send(b, a.Address, "Second");
        // B's copy turns "delivered" only after A's import (and its vacation check) is done.
        await StubFixture.Until(() => b.Store.Messages.Any(m => m.Subject == "Second" && m.Status == "delivered"), "A's receipt");
        // B waits for the automatic reply, whose subject is the "Away" passed to SetVacation.
        await Arrived(b, "Away");
        // Two messages came in, but A sent one reply: LastSent records B's address, which stops a
        // second answer.
        Assert.Single(a.Store.Messages, m => m.Outgoing && m.Subject == "Away");
        Assert.Single(b.Store.Messages, m => m.Subject == "Away");
        Assert.Contains(b.Address, a.Store.Settings.Vacation.LastSent.Keys);
    }

    [Fact]
    public async Task Vacation_StaysQuietAfterThePeriodAndToAutoReplies_AnOpenPeriodAnswers()
    {
        using var fx = new StubFixture();
        var hub = fx.Hub();
        var a = await fx.CreateMeshAsync(hub, "alice");
        var b = await fx.CreateMeshAsync(hub, "bruno");
        async Task Delivered(string subject)
        {
            await Send(b, a.Address, subject);
            await StubFixture.Until(() => b.Store.Messages.Any(m => m.Subject == subject && m.Status == "delivered"), subject + " delivered");
        }
        // The period ended yesterday, so this delivery draws no reply.
        a.SetVacation(true, DateTimeOffset.UtcNow.AddDays(-3), DateTimeOffset.UtcNow.AddDays(-1), "", "");
        await Delivered("After the period");
        // As the app saves "no period": both ends at the epoch.
        a.SetVacation(true, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch, "", "");
        // With the open period in force, this subject draws no answer. The check further on that A
        // has no outgoing mail covers it.
        await Delivered("Out of office until Monday");
        // Mail from a blocked sender gets no vacation reply either.
        a.BlockSender(b.Address);
        await Delivered("Blocked");
        a.UnblockSender(b.Address);
        Assert.DoesNotContain(a.Store.Messages, m => m.Outgoing);
        // Plain mail under the open period is answered, and with an empty subject the reply is
        // titled "Automatic reply".
        await Delivered("Plain");
        Assert.Equal("Automatic reply", Assert.Single(a.Store.Messages, m => m.Outgoing).Subject);
        a.SetAutoPurgeTrash(7);
        // A value of 7 is stored as 0.
        Assert.Equal(0, a.Store.Settings.AutoPurgeTrashAfterDays);
    }

    [Fact]
    public async Task RulesBlockedSendersAndScreening_PlaceInboundMail_AndOldTrashIsPurged()
    {
        using var fx = new StubFixture();
        var hub = fx.Hub();
        var a = await fx.CreateMeshAsync(hub, "alice");
        var (b, c, d) = (await fx.CreateMeshAsync(hub, "bruno"), await fx.CreateMeshAsync(hub, "carol"), await fx.CreateMeshAsync(hub, "dave"));
        // Mail titled "Ruled" from bruno matches both rules, and the archive rule, added first,
        // places it.
        a.AddRule(new MailRule { FromContains = "bruno@", MoveTo = "archive" });
        a.AddRule(new MailRule { SubjectContains = "Ruled", MoveTo = "trash" });
        // The spaces and capitals are normalised, so this block still matches carol's address.
        a.BlockSender(" Carol@Seltania.com ");
        await Send(b, a.Address, "Ruled");
        await Send(c, a.Address, "Blocked");
        await Arrived(a, "Ruled");
        await Arrived(a, "Blocked");
        // The first matching rule decides.
        Assert.True(In(a, "archive", "Ruled") && !In(a, "inbox", "Ruled") && !In(a, "trash", "Ruled"));
        // Blocked mail is put in trash and also marked Junk.
        Assert.True(In(a, "trash", "Blocked") && Got(a, "Blocked").Junk);

        // Approved contacts only: whoever A wrote to gets through (past 500 others), a stranger waits in requests.
        a.Store.Settings.ApprovedContactsOnly = true;
        // 500 unrelated approved addresses make screening find Dave among a long list.
        a.Store.Settings.ApprovedAddresses.AddRange(Enumerable.Range(0, 500).Select(i => $"old{i}@seltania.com"));
        // Writing to Dave is what lets his reply through the screen.
        await Send(a, d.Address, "Hi Dave");
        await Send(d, a.Address, "From Dave");
        await Send(b, a.Address, "Stranger");
        await Arrived(a, "From Dave");
        await Arrived(a, "Stranger");
        Assert.True(In(a, "inbox", "From Dave") && !In(a, "requests", "From Dave"));
        // Bruno is not approved, so his mail waits in requests and his archive rule does not place
        // it.
        Assert.True(In(a, "requests", "Stranger") && !In(a, "archive", "Stranger"));

        // 30-day auto-purge removes trash older than the cutoff and keeps newer trash, such as old
        // mail a block has just moved there.
        Got(a, "From Dave").CreatedAt = DateTimeOffset.UtcNow.AddDays(-31).ToUnixTimeMilliseconds();
        a.BlockSender(d.Address);
        // Only Ruled is moved to trash here, then its placement time is set 31 days back so it
        // falls before a 30-day cutoff.
        a.MoveThread(Got(a, "Ruled").ThreadKey, "trash");
        Got(a, "Ruled").PlacementAt = DateTimeOffset.UtcNow.AddDays(-31).ToUnixTimeMilliseconds();
        // Setting the purge runs it at once: the checks below follow with no waiting.
        a.SetAutoPurgeTrash(30);
        Assert.Equal(30, a.Store.Settings.AutoPurgeTrashAfterDays);
        Assert.DoesNotContain(a.Store.Messages, m => m.Subject == "Ruled");
        // Blocked was trashed when it arrived, which is recent, so the purge keeps it.
        Assert.Contains(a.Store.Messages, m => m.Subject == "Blocked");
        Assert.Contains(a.Store.Messages, m => m.Subject == "From Dave");
    }

    [Fact]
    public async Task Aliases_ClaimNameSendAndReceive_ThenRelease()
    {
        using var fx = new StubFixture();
        var hub = fx.Hub();
        var a = await fx.CreateMeshAsync(hub, "alice");
        var b = await fx.CreateMeshAsync(hub, "bruno");
        // The name is trimmed, lower-cased and given the native domain.
        await a.ClaimAliasAsync(" Ally ");
        Assert.Equal(["ally@seltania.com"], a.Store.Aliases.Select(x => x.Address));
        await a.SetAliasDisplayNameAsync("ally@seltania.com", "Ally Desk");
        // The display name is read back from the server, not only from the local store.
        await a.RefreshAliasesAsync();
        Assert.Equal("Ally Desk", a.Store.Aliases.Single().DisplayName);

        await Send(a, b.Address, "From the alias", "ally@seltania.com");
        await Arrived(b, "From the alias");
        var got = Got(b, "From the alias");
        // The recipient sees the alias address and its display name, not alice's own.
        Assert.Equal(("ally@seltania.com", "Ally Desk"), (got.FromAddress, got.FromName));
        // The reply goes to the alias in the same thread.
        await b.SendAsync(b.Address, [got.FromAddress], [], [], "Re: From the alias", "Got it.", got.ThreadId);
        await Arrived(a, "Re: From the alias");
        // A records the alias the reply arrived under.
        Assert.Equal("ally@seltania.com", Got(a, "Re: From the alias").ReceivedAs);

        var taken = await Assert.ThrowsAnyAsync<SeltaniaException>(() => b.ClaimAliasAsync("ally"));
        Assert.Equal("That address is taken.", taken.Message);
        await a.ReleaseAliasAsync("ally@seltania.com");
        Assert.Empty(a.Store.Aliases);
        // After release the server no longer resolves the alias to any account.
        Assert.Null(fx.State.Resolve("ally@seltania.com"));
    }

    [Fact]
    public async Task Contacts_AddEditDelete_SeedFromMail_AndTemplates()
    {
        using var fx = new StubFixture();
        var hub = fx.Hub();
        var a = await fx.CreateMeshAsync(hub, "alice");
        var b = await fx.CreateMeshAsync(hub, "bruno");
        a.UpsertContact(new MailContact { Address = " Zed@Example.org ", Name = "Zed" });
        // The address is normalised before matching, so this replaces the first entry's name and
        // adds a company instead of adding a second contact.
        a.UpsertContact(new MailContact { Address = "zed@example.org", Name = "Zed Zulu", Company = "Zulu Ltd" });
        var zed = Assert.Single(a.Store.Contacts);
        Assert.Equal(("zed@example.org", "Zed Zulu", "Zulu Ltd"), (zed.Address, zed.Name, zed.Company));
        // Deletion matches the address regardless of case.
        a.DeleteContact("ZED@example.org");
        Assert.Empty(a.Store.Contacts);

        await Send(b, a.Address, "Hello Alice");
        // Incoming mail seeds the sender as a contact, named by the display name given at account
        // creation.
        await StubFixture.Until(() => a.Store.Contacts.Any(x => x.Address == b.Address), "the seeded contact");
        Assert.Equal("bruno", a.Store.Contacts.Single(x => x.Address == b.Address).Name);
        Assert.Equal([b.Address], a.Store.Contacts.Select(x => x.Address));
        // A deleted contact stays deleted: the seeding that adds B's next Cc would bring B back.
        a.DeleteContact(b.Address);
        // yan on Cc is seeded from this message, and B is not added back.
        await b.SendAsync(b.Address, [a.Address], ["yan@example.org"], [], "Again", "Still here.");
        await StubFixture.Until(() => a.Store.Contacts.Any(x => x.Address == "yan@example.org"), "the next seeding");
        Assert.DoesNotContain(a.Store.Contacts, x => x.Address == b.Address);

        a.SaveTemplate(new MailTemplate { Name = "Thanks", Subject = "Thank you", Html = "<p>Thanks!</p>" });
        var template = Assert.Single(a.Store.Settings.Templates);
        // A new template gets an id with the "tpl_" prefix.
        Assert.StartsWith("tpl_", template.Id);
        // Saving with an existing id replaces that template in place.
        a.SaveTemplate(new MailTemplate { Id = template.Id, Name = "Thanks v2", Subject = "Thank you" });
        Assert.Equal("Thanks v2", Assert.Single(a.Store.Settings.Templates).Name);
    }

    [Fact]
    public async Task BackupExport_WritesTheEncryptedVaultAndManifest_AndHostedPasswordChanges()
    {
        using var fx = new StubFixture();
        var hub = fx.Hub();
        var a = await fx.CreateMeshAsync(hub, "alice");
        var path = DriveBackup.Export(a);
        var blob = File.ReadAllBytes(path);
        // The account id does not appear in the exported bytes as plain text.
        Assert.DoesNotContain(a.AccountId, Encoding.UTF8.GetString(blob));
        // The export opens with FileProtection.Unprotect given "vault:" plus the account id, and
        // it holds the vault's profile.
        var copy = JsonNode.Parse(FileProtection.Unprotect(blob, Encoding.UTF8.GetBytes("vault:" + a.AccountId)))!;
        Assert.Equal(a.Address, copy["profile"]?["address"]?.ToString());
        // The manifest is written beside the backup, and exactly one must match.
        var manifest = JsonNode.Parse(File.ReadAllText(Directory.GetFiles(Path.GetDirectoryName(path)!, "*-manifest.json").Single()))!;
        Assert.Equal((a.AccountId, a.Address, "mail-suite"), (manifest["accountId"]?.ToString(), manifest["address"]?.ToString(), manifest["namespace"]?.ToString()));

        await hub.AddHostedAsync("hosted.example", "ana", "ana-demo-pass");
        var ana = hub.Active!;
        var wrong = await Assert.ThrowsAnyAsync<SeltaniaException>(() => ana.ChangeHostedPasswordAsync("not-it", "x"));
        Assert.Equal("The current password is wrong.", wrong.Message);
        await ana.ChangeHostedPasswordAsync("ana-demo-pass", "ana-new-pass");
        // Once changed, the old password no longer signs in.
        var old = await Assert.ThrowsAnyAsync<SeltaniaException>(() => hub.AddHostedAsync("hosted.example", "ana", "ana-demo-pass"));
        Assert.Equal("Wrong address or password.", old.Message);
        await hub.AddHostedAsync("hosted.example", "ana", "ana-new-pass");
        // Signing in with the new password reaches the same account.
        Assert.Equal(ana.AccountId, hub.Active!.AccountId);
        // A mesh account has no hosted password to change.
        var mesh = await Assert.ThrowsAnyAsync<SeltaniaException>(() => a.ChangeHostedPasswordAsync("x", "y"));
        Assert.Equal("Password change is for hosted accounts.", mesh.Message);
    }

    sealed class Serve(string body) : HttpMessageHandler
    {
        /// <summary>
        /// Every request gets this same body with status 200, whatever its URL.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
    }

    /// <summary>A release manifest signed with the test's own key; tamper changes the payload after signing.</summary>
    static string Release(RSA key, string version, string state = "active", bool tamper = false)
    {
        // This JSON text is the exact string that is signed, and the manifest carries it
        // Base64Url-encoded.
        var payload = new JsonObject
        {
            ["schema"] = 1, ["platform"] = "linux", ["appId"] = "rentemex", ["versionName"] = version,
            ["installerUrl"] = "https://updates.seltania.example/RenteMex.AppImage", ["sha256"] = new string('a', 64),
        }.ToJsonString();
        // RSA over SHA-256 with PKCS#1 v1.5 padding, matching the SHA256withRSA algorithm named
        // below.
        var signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // The payload is changed after signing, so the signature no longer matches.
        if (tamper) payload = payload.Replace(version, "9.9.9");
        return new JsonObject
        {
            ["deliveryState"] = state,
            ["release"] = new JsonObject { ["algorithm"] = "SHA256withRSA", ["payload"] = Crypto.SeltaniaCrypto.Base64UrlEncode(Encoding.UTF8.GetBytes(payload)), ["signature"] = signature },
        }.ToJsonString();
    }

    [Fact]
    public async Task UpdateCheck_VerifiesAgainstThePassedKey_AndFailsClosedWithoutIt()
    {
        // Each run signs with a fresh key, so only the public key given to the channel can verify
        // these releases.
        using var key = RSA.Create(2048);
        var pem = key.ExportSubjectPublicKeyInfoPem();
        var channel = new DesktopReleaseChannel(null, () => pem);
        // ParseAndVerify checks a manifest text directly, and this channel has no HTTP handler.
        var offer = channel.ParseAndVerify(Release(key, "0.9.0"), "linux");
        Assert.Equal((DesktopUpdateCheckResult.Offer, "0.9.0"), (offer.Result, offer.Offer?.VersionName));
        Assert.Equal(DesktopUpdateCheckResult.BadSignature, channel.ParseAndVerify(Release(key, "0.9.0", tamper: true), "linux").Result);
        // Even with a valid signature, a withdrawn release is reported as Withdrawn, not offered.
        Assert.Equal(DesktopUpdateCheckResult.Withdrawn, channel.ParseAndVerify(Release(key, "0.9.0", "withdrawn"), "linux").Result);

        // 0.9.0 is newer than 0.8.1, so the release is offered.
        Assert.Equal(DesktopUpdateCheckResult.Offer, (await new DesktopReleaseChannel(new Serve(Release(key, "0.9.0")), () => pem).CheckAsync("linux", "0.8.1")).Result);
        // 0.7.0 is older than 0.8.1, so the installed version counts as current.
        Assert.Equal(DesktopUpdateCheckResult.Current, (await new DesktopReleaseChannel(new Serve(Release(key, "0.7.0")), () => pem).CheckAsync("linux", "0.8.1")).Result);
        // A release outranks its own pre-release: 1.2.0 is offered over 1.2.0-beta.
        Assert.Equal(DesktopUpdateCheckResult.Offer, (await new DesktopReleaseChannel(new Serve(Release(key, "1.2.0")), () => pem).CheckAsync("linux", "1.2.0-beta")).Result);
        // As the app builds it: no key passed and none embedded, so even a well-formed offer is refused.
        Assert.Equal(DesktopUpdateCheckResult.BadSignature, (await new DesktopReleaseChannel(new Serve(Release(key, "0.9.0"))).CheckAsync("linux", "0.8.1")).Result);
        // A plain-http loopback URL is refused as Untrusted.
        Assert.Equal(DesktopUpdateCheckResult.Untrusted, (await channel.CheckAsync("linux", "0.8.1", "http://127.0.0.1:9/release")).Result);

        // A Windows zip keeps the .zip name that Expand-Archive needs.
        Assert.EndsWith(".zip", DesktopReleaseChannel.SuggestedDownloadPath(new DesktopReleaseOffer { Platform = "windows", VersionName = "0.9.0", InstallerUrl = "https://updates.seltania.example/RenteMex.zip" }));
        // The Linux swap script is written where only this user writes: one another user left in the temp folder stays as it was.
        var (tmp, oldTmp, oldHome) = (Directory.CreateTempSubdirectory().FullName, Environment.GetEnvironmentVariable("TMPDIR"), Environment.GetEnvironmentVariable("HOME"));
        // TMPDIR and HOME both point at one new folder, so the swap script and the applied-version
        // marker land inside it.
        Environment.SetEnvironmentVariable("TMPDIR", tmp);
        Environment.SetEnvironmentVariable("HOME", tmp);
        // A file of another user's is placed in the temp folder under the script name, and it must
        // stay unchanged.
        File.WriteAllText(Path.Combine(tmp, "rentemex-apply-update.sh"), "exit 0\n");
        File.WriteAllText(Path.Combine(tmp, "RenteMex-0.9.0.AppImage"), "");
        Assert.True(DesktopReleaseChannel.LaunchInstaller(Path.Combine(tmp, "RenteMex-0.9.0.AppImage"), new DesktopReleaseOffer { Platform = "linux", VersionName = "0.9.0" }, out _));
        // The variables are restored right after launch, while the staged update finishes in the
        // background.
        Environment.SetEnvironmentVariable("TMPDIR", oldTmp);
        Environment.SetEnvironmentVariable("HOME", oldHome);
        // The marker sits under HOME in .local/share/rentemex.
        await StubFixture.Until(() => File.Exists(Path.Combine(tmp, ".local/share/rentemex/applied-version")), "the staged update");
        Assert.Equal("exit 0\n", File.ReadAllText(Path.Combine(tmp, "rentemex-apply-update.sh")));
        Directory.Delete(tmp, true);
    }

    [Fact]
    public async Task UiPrefsAndRegistryPersist_LockKeepsAnAccount_RemoveDeletesIt()
    {
        using var fx = new StubFixture();
        new UiPrefs { Space = "calendar", Folder = "archive", WindowWidth = 500 }.Save();
        var prefs = UiPrefs.Load();
        // Width 500 is saved but reads back as 900.
        Assert.Equal(("calendar", "archive", 900), (prefs.Space, prefs.Folder, prefs.WindowWidth));

        var hub = fx.Hub();
        var a = await fx.CreateMeshAsync(hub, "alice");
        await hub.AddHostedAsync("hosted.example", "ana", "ana-demo-pass");
        var ana = hub.Active!;
        // The registry lists accounts in the order they were added.
        Assert.Equal([a.Address, ana.Address], AccountRegistry.Load().Accounts.Select(r => r.Address));
        hub.Lock(ana.AccountId);
        // Locking switches the active session to alice and drops ana's session, but keeps the
        // vault file and the registry entry.
        Assert.Equal((a, false), (hub.Active, hub.Sessions.ContainsKey(ana.AccountId)));
        Assert.True(File.Exists(ana.Store.VaultPath));
        Assert.Equal(2, AccountRegistry.Load().Accounts.Count);

        // Removing the locked account deletes its registry entry, token and the mail stored here.
        hub.Remove(ana.AccountId);
        Assert.False(File.Exists(ana.Store.VaultPath));
        Assert.Null(CredentialStore.LoadToken(ana.AccountId));
        // Alice's pump is stopped before a second hub restores the same account from disk.
        a.StopPump();
        var next = fx.Hub();
        next.RestoreUnlocked();
        // Only the unlocked, unremoved account comes back.
        Assert.Equal([a.AccountId], next.Sessions.Keys);
        Assert.Equal([a.Address], next.Accounts.Select(r => r.Address));

        // A registry cut short is kept beside the new one, so the next save does not erase the accounts it names.
        var whole = File.ReadAllText(AccountRegistry.RegistryPath);
        // The registry file is cut to half its length, so it is no longer whole.
        File.WriteAllText(AccountRegistry.RegistryPath, whole[..(whole.Length / 2)]);
        // Removing an unknown id still saves the registry, and that save must keep the damaged
        // file.
        AccountRegistry.Load().Remove("none");
        Assert.Contains(a.AccountId, File.ReadAllText(AccountRegistry.RegistryPath + ".bad"));
    }
}
