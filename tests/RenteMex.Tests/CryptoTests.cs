/*
 * Exercises SeltaniaCrypto directly on profiles made in memory. It covers mail packets sealed to
 * one recipient, device-sync packets among an account's own devices, recovery capsules opened by
 * the words, and registration packets signed so a server can check them. Peer and Wire pass
 * objects through JSON text, so each check sees what another party would receive rather than the
 * sender's live objects.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using RenteMex.Crypto;
using Xunit;

namespace RenteMex.Tests;

public class CryptoTests
{
    /// <summary>
    /// Builds what a correspondent holds of a profile: the public mail profile, serialised, parsed
    /// back and normalised as a peer.
    /// </summary>
    static JsonObject Peer(JsonObject profile) =>
        SeltaniaCrypto.NormalizePeer(JsonNode.Parse(SeltaniaCrypto.PublicMailProfile(profile).ToJsonString())!.AsObject());

    /// <summary>
    /// Serialises and reparses a packet, so each test edits a separate copy instead of the object
    /// the sender built.
    /// </summary>
    static JsonObject Wire(JsonObject packet) => JsonNode.Parse(packet.ToJsonString())!.AsObject();

    [Fact]
    public void PacketOpensOnlyForRecipientAndNotWhenAltered()
    {
        var a = SeltaniaCrypto.CreateHostedProfile("a@x.org", "A");
        var b = SeltaniaCrypto.CreateHostedProfile("b@x.org", "B");
        var c = SeltaniaCrypto.CreateHostedProfile("c@x.org", "C");
        var packet = Wire(SeltaniaCrypto.CreateMailPacket(a, Peer(b), "t1", "mail-message", new JsonObject { ["n"] = 7 }));
        // An extra top-level relayReceivedAt field must not stop B from opening the packet.
        packet["relayReceivedAt"] = 123;

        var opened = SeltaniaCrypto.DecryptMailPacket(b, packet, "dev-b");
        Assert.Equal("mail-message", opened!["kind"]!.ToString());
        Assert.Equal(7, (int)opened["payload"]!["n"]!);
        // C holds no key for a packet sealed to B, and DecryptMailPacket reports that by returning
        // null rather than throwing.
        Assert.Null(SeltaniaCrypto.DecryptMailPacket(c, packet, "dev-c"));

        // C readdresses the packet to itself and signs it again: routing passes, the seal does not open.
        var stolen = Wire(packet);
        stolen["recipientId"] = c["accountId"]!.ToString();
        Assert.Null(SeltaniaCrypto.DecryptMailPacket(c, SeltaniaCrypto.ResignPacket(stolen, c), "dev-c"));

        var altered = Wire(packet);
        // Changing threadId makes the packet fail for B too, so the thread id is bound into what
        // the packet protects.
        altered["threadId"] = "t2";
        Assert.Null(SeltaniaCrypto.DecryptMailPacket(b, altered, "dev-b"));
    }

    [Fact]
    public void DeviceSyncOpensOnOtherDeviceOnlyFromOwnKey()
    {
        var a = SeltaniaCrypto.CreateHostedProfile("a@x.org", "A");
        var route = SeltaniaCrypto.PublicMailProfile(a);
        // The route lists the account id, its mailbox id and a device id as mailbox ids, which
        // addresses the packet to the account's own devices.
        route["mailboxIds"] = new JsonArray(a["accountId"]!.ToString(), a["mailboxId"]!.ToString(), "dev-1");
        var body = new JsonObject { ["v"] = 1 };
        var packet = Wire(SeltaniaCrypto.CreateMailPacket(a, route, "device-sync", "mail-sync-contact", body));
        // A deep clone of the same profile, as a second device would hold it, opens the packet
        // under a different device id.
        Assert.Equal("mail-sync-contact", SeltaniaCrypto.DecryptMailPacket(a.DeepClone().AsObject(), packet, "dev-2")!["kind"]!.ToString());

        var other = SeltaniaCrypto.CreateHostedProfile("b@x.org", "B");
        var forged = Wire(SeltaniaCrypto.CreateMailPacket(other, route, "device-sync", "mail-sync-contact", body));
        // The same route and kind built with another account's keys is refused, so device sync
        // opens only when it was made with the account's own key.
        Assert.Null(SeltaniaCrypto.DecryptMailPacket(a, forged, "dev-2"));
    }

    [Fact]
    public void RecoveryWordsFindAccountAndOpenCapsule()
    {
        const string words = "amber river stone quiet lamp";
        var profile = SeltaniaCrypto.CreateProfile(words, "amy@seltania.com", "Amy");
        var id = profile["accountId"]!.ToString();
        // The words map to a set of candidate account ids rather than one, and the profile's id
        // must be among them.
        Assert.Contains(id, SeltaniaCrypto.DeriveAccountIdCandidates(words));

        var capsule = Wire(SeltaniaCrypto.CreateRecoveryCapsule(profile));
        var opened = SeltaniaCrypto.OpenRecoveryCapsule(words, capsule);
        Assert.Equal(id, opened["accountId"]!.ToString());
        // The opened capsule restores the whole crypto section, compared as JSON text.
        Assert.Equal(profile["crypto"]!.ToJsonString(), opened["crypto"]!.ToJsonString());
        // One changed word (lump for lamp) makes opening throw, unlike packet decryption, which
        // returns null.
        Assert.Throws<SeltaniaException>(() => SeltaniaCrypto.OpenRecoveryCapsule("amber river stone quiet lump", capsule));
    }

    [Fact]
    public void RegistrationSignatureChecksOutForAServer_AndBreaksOnChange()
    {
        var registration = Wire(SeltaniaCrypto.CreateRegistrationPacket(SeltaniaCrypto.CreateHostedProfile("z@x.org", "Zoë")));
        // seltania-register-v1 is the purpose prefix that Verify puts in front of the canonical
        // JSON.
        Assert.True(Verify(registration, "seltania-register-v1"));
        // Changing any field after signing, here the display name, makes verification fail.
        registration["displayName"] = "Eve";
        Assert.False(Verify(registration, "seltania-register-v1"));
    }

    // Rebuilds the signed bytes a server checks: purpose + "\n" + keys sorted ordinally, signature left out.
    static bool Verify(JsonObject message, string purpose)
    {
        // Sorts object keys ordinally at every depth and keeps arrays in order, giving the same
        // text whatever order the keys were inserted in.
        static JsonNode? Sort(JsonNode? n) => n switch
        {
            JsonObject o => new JsonObject(o.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => KeyValuePair.Create(kv.Key, Sort(kv.Value)))),
            JsonArray a => new JsonArray(a.Select(Sort).ToArray()),
            _ => n?.DeepClone()
        };
        var copy = (JsonObject)Sort(message)!;
        // The signature is removed only from the sorted copy, because the original is still read
        // below for the key and the signature.
        copy.Remove("signature");
        // The public key is read from the message itself, as a P-256 point with base64url X and Y.
        var key = message["identity"]!["signingPublic"]!;
        using var ec = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = SeltaniaCrypto.Base64UrlDecode(key["x"]!.ToString()), Y = SeltaniaCrypto.Base64UrlDecode(key["y"]!.ToString()) }
        });
        // The signature is standard base64 in IEEE P1363 form, r and s concatenated into 64 bytes
        // for P-256, unlike the base64url coordinates of the key.
        return ec.VerifyData(Encoding.UTF8.GetBytes(purpose + "\n" + copy.ToJsonString()), Convert.FromBase64String(message["signature"]!.ToString()),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }
}
