/*
 * Builds and checks signed purge requests for an account's threads and packets. Build reads the
 * account id and identity from a profile and normalises the id lists. It signs a canonical JSON
 * array with the P-256 ECDSA private key, then attaches the signature, wire-form public keys and
 * fingerprint. Canonical rebuilds that array from any message, purpose string first. Because of
 * this, Build and Verify work on the same bytes whatever the key order or extra fields. Verify
 * checks the signature against the signingPublic key carried in the message itself.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using RenteMex.Crypto;

namespace RenteMex.Protocol;

/// <summary>
/// Signed, account-scoped request asking mailbox servers to purge threads and packets.
/// </summary>
public static class MailPurgeRequest
{
    public const string Purpose = "quietline-mail-purge-v1";
    public const string MessageType = "mail-purge-threads";
    public const string ResultType = "mail-purge-result";
    public const int MaxThreadIds = 64;
    public const int MaxPacketIds = 512;

    public static JsonObject? Build(
        JsonObject profile,
        IEnumerable<string>? threadIds = null,
        IEnumerable<string>? packetIds = null,
        bool deviceSync = true,
        long? createdAt = null)
    {
        var accountId = SeltaniaCrypto.Str(profile, "accountId");
        // Build returns null, rather than throwing, when the profile lacks an account id, a crypto
        // object, a readable identity or a private signing key.
        if (string.IsNullOrEmpty(accountId)) return null;
        if (profile["crypto"] is not JsonObject cryptoObj) return null;
        SeltaniaCrypto.Identity id;
        try
        {
            id = SeltaniaCrypto.IdentityFromCrypto(cryptoObj);
        }
        catch
        {
            return null;
        }
        if (id.SigningPrivate.Count == 0) return null;

        // Lists are capped: 64 thread ids and 512 packet ids after cleaning.
        var threads = Clean(threadIds, MaxThreadIds);
        var packets = Clean(packetIds, MaxPacketIds);
        var msg = new JsonObject
        {
            ["v"] = 1,
            ["type"] = MessageType,
            ["accountId"] = accountId,
            ["threadIds"] = ToArray(threads),
            ["packetIds"] = ToArray(packets),
            ["deviceSync"] = deviceSync,
            ["createdAt"] = createdAt ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        // The message is signed before signature, key and fingerprint fields are added, and
        // Canonical ignores those fields anyway.
        var canonical = Canonical(msg);
        using var priv = ImportSigning(id.SigningPrivate);
        // P1363 format gives a fixed 64-byte r||s signature for P-256.
        var sig = priv.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        msg["signature"] = Convert.ToBase64String(sig);
        msg["signingPublic"] = SeltaniaCrypto.ToJson(WirePublic(id.SigningPublic));
        msg["agreementPublic"] = SeltaniaCrypto.ToJson(WirePublic(id.AgreementPublic));
        msg["identityFingerprint"] = string.IsNullOrEmpty(id.Fingerprint)
            ? SeltaniaCrypto.Fingerprint(id.AgreementPublic, id.SigningPublic)
            : id.Fingerprint;
        return msg;
    }

    public static string Canonical(JsonObject message)
    {
        // A missing v counts as 1 and a missing createdAt as 0. deviceSync counts as true only
        // when it is a JSON boolean true.
        var v = SeltaniaCrypto.Long(message["v"], 1);
        var accountId = message["accountId"]?.ToString() ?? "";
        // Lists are cleaned again so a verifier sees the same list Build signed. Example: [" a ",
        // "a", "b"] becomes ["a", "b"].
        var threadIds = ReadList(message["threadIds"], MaxThreadIds);
        var packetIds = ReadList(message["packetIds"], MaxPacketIds);
        var deviceSync = message["deviceSync"] is JsonValue dv && dv.TryGetValue<bool>(out var db) && db;
        var createdAt = SeltaniaCrypto.Long(message["createdAt"], 0);
        return new JsonArray
        {
            Purpose,
            v,
            accountId,
            ToArray(threadIds),
            ToArray(packetIds),
            deviceSync,
            createdAt
        }.ToJsonString();
    }

    public static bool Verify(JsonObject message)
    {
        var sigB64 = SeltaniaCrypto.Str(message, "signature");
        if (string.IsNullOrEmpty(sigB64)) return false;
        if (message["signingPublic"] is not JsonObject signObj) return false;
        byte[] sig;
        try
        {
            sig = SeltaniaCrypto.Base64Decode(sigB64);
        }
        catch
        {
            return false;
        }
        try
        {
            using var ecdsa = ImportSigning(JwkMap(signObj), false);
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(Canonical(message)), sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Trims each value and drops empties. Ordinal de-duplication keeps the first occurrence, and
    /// the cap is applied last, so duplicates do not use up the limit.
    /// </summary>
    internal static IReadOnlyList<string> Clean(IEnumerable<string>? values, int max)
    {
        if (values == null) return Array.Empty<string>();
        return values
            .Select(v => v?.Trim() ?? "")
            .Where(v => v.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .Take(max)
            .ToList();
    }

    private static IReadOnlyList<string> ReadList(JsonNode? node, int max)
    {
        if (node is not JsonArray arr) return Array.Empty<string>();
        return Clean(arr.Select(x => x?.ToString() ?? ""), max);
    }

    private static JsonArray ToArray(IEnumerable<string> values)
    {
        var arr = new JsonArray();
        foreach (var v in values) arr.Add(v);
        return arr;
    }

    /// <summary>
    /// Keeps only kty, crv, x and y, so the private d never goes on the wire; kty and crv default
    /// to EC and P-256.
    /// </summary>
    private static Dictionary<string, string?> WirePublic(Dictionary<string, string?> jwk)
    {
        return new Dictionary<string, string?>
        {
            ["kty"] = jwk.GetValueOrDefault("kty", "EC"),
            ["crv"] = jwk.GetValueOrDefault("crv", "P-256"),
            ["x"] = jwk.GetValueOrDefault("x", ""),
            ["y"] = jwk.GetValueOrDefault("y", "")
        };
    }

    private static Dictionary<string, string?> JwkMap(JsonObject obj)
    {
        var map = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var kv in obj)
        {
            // Non-string members are skipped, so a non-string x or y ends up missing and import
            // fails.
            if (kv.Value is JsonValue v && v.TryGetValue<string>(out var s)) map[kv.Key] = s;
        }
        return map;
    }

    private static ECDsa ImportSigning(Dictionary<string, string?> jwk, bool includePrivate = true)
    {
        var parameters = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = SeltaniaCrypto.Base64UrlDecode(jwk["x"]),
                Y = SeltaniaCrypto.Base64UrlDecode(jwk["y"])
            }
        };
        // Verify passes false, so any d in a received key is ignored.
        if (includePrivate && jwk.TryGetValue("d", out var d) && !string.IsNullOrEmpty(d))
        {
            parameters.D = SeltaniaCrypto.Base64UrlDecode(d);
        }
        return ECDsa.Create(parameters);
    }
}
