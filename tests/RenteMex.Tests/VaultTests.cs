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
        store.Upsert(new MailMessage { Id = "m1", Subject = "replaced" });
        store.EnqueueOutbox(new JsonObject { ["id"] = "o1", ["attempts"] = 0 });
        store.EnqueueOutbox(new JsonObject { ["id"] = "o1", ["attempts"] = 1 });
        store.Save();

        Assert.DoesNotContain("marker", Encoding.Latin1.GetString(File.ReadAllBytes(store.VaultPath)));
        var again = VaultStore.OpenOrCreate("qm-one");
        Assert.Equal(["m1", "m2"], again.Messages.Select(m => m.Id));
        Assert.Equal("replaced", again.Messages[0].Subject);
        Assert.Equal("marker-profile@seltania.com", again.Profile["address"]!.ToString());
        Assert.Equal((store.DeviceId, store.DeviceMailboxId), (again.DeviceId, again.DeviceMailboxId));
        Assert.Equal(1, (int)again.SnapshotOutbox().Single()["attempts"]!);

        // The file opens only under the account id it was written for.
        var other = new VaultStore("qm-two").VaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(other)!);
        File.Copy(store.VaultPath, other);
        Assert.ThrowsAny<CryptographicException>(() => VaultStore.OpenOrCreate("qm-two"));
    }
}
