/*
 * Creates account profiles with P-256 agreement and signing key pairs, and builds signed
 * registration and alias packets, encrypted recovery capsules and sealed mail packets from them,
 * then opens and checks mail packets on the receiving side. Keys travel as string dictionaries in
 * JWK shape: Jwk reads them out of JSON, Parameters loads them into platform key objects, and
 * ToJsonSafe strips the private "d" before anything public is built. Every signature goes through
 * SignedBytes, which sorts members at every depth and drops "signature", so a verifier that
 * rebuilds the same object gets the same bytes. Recovery words feed PBKDF2 and then HKDF, so the
 * same words give the same account id and capsule key and can find and open the same capsule
 * again.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace RenteMex.Crypto;

/// <summary>
/// Keys, signatures, sealed packets and recovery capsules. Keys are P-256 JWKs; signatures are
/// ECDSA/SHA-256 (P1363, base64) over purpose + "\n" + canonical JSON (keys sorted ordinally).
/// </summary>
public static partial class SeltaniaCrypto
{
    /// <summary>
    /// Serves both as the signing purpose for packets and as the HKDF info in PacketKey, so
    /// changing it breaks verification and decryption of existing packets alike.
    /// </summary>
    const string PacketPurpose = "seltania-packet-v1";
    /// <summary>
    /// PBKDF2 iteration count for the recovery words; changing it changes every derived account id
    /// and capsule key, so earlier words would no longer find or open their capsules.
    /// </summary>
    const int RecoveryIterations = 210_000;

    // The relay adds its own members (relayReceivedAt …), so a packet signs only these.
    static readonly string[] PacketMembers =
    [
        "v", "id", "recipientId", "mailboxIds", "mailboxId", "threadId", "senderAccountId", "senderName", "createdAt",
        "kind", "epk", "nonce", "ciphertext", "tag", "senderSigningPublic", "senderFingerprint"
    ];

    /// <summary>
    /// Holds a profile's four key dictionaries and its fingerprint; a private dictionary is empty
    /// when the crypto object has no privateJwk, because Jwk returns an empty map for a missing
    /// node.
    /// </summary>
    public sealed class Identity
    {
        public Dictionary<string, string?> AgreementPublic { get; init; } = new();
        public Dictionary<string, string?> AgreementPrivate { get; init; } = new();
        public Dictionary<string, string?> SigningPublic { get; init; } = new();
        public Dictionary<string, string?> SigningPrivate { get; init; } = new();
        public string Fingerprint { get; init; } = "";

        /// <summary>
        /// Public-only form nested the way profile crypto is; it goes through ToJsonSafe, so "d" is
        /// dropped even if a public dictionary carries one.
        /// </summary>
        public JsonObject Nested() => new()
        {
            ["agreement"] = new JsonObject { ["publicJwk"] = ToJsonSafe(AgreementPublic) },
            ["signing"] = new JsonObject { ["publicJwk"] = ToJsonSafe(SigningPublic) }
        };
    }

    /// <summary>Reads profile["crypto"]: {agreement:{publicJwk, privateJwk}, signing:{…}, fingerprint}.</summary>
    public static Identity IdentityFromCrypto(JsonObject crypto)
    {
        // Jwk keeps only string members, so a missing or non-object node gives an empty
        // dictionary, which HasPoint then rejects with the exception below.
        var agreementPublic = Jwk((crypto["agreement"] as JsonObject)?["publicJwk"]);
        var signingPublic = Jwk((crypto["signing"] as JsonObject)?["publicJwk"]);
        if (!HasPoint(agreementPublic) || !HasPoint(signingPublic)) throw new SeltaniaException("The account keys are missing.");
        // A non-empty stored fingerprint is used as stored; only an empty one is recomputed from
        // the two public keys.
        var fingerprint = Str(crypto, "fingerprint");
        return new Identity
        {
            AgreementPublic = agreementPublic,
            AgreementPrivate = Jwk((crypto["agreement"] as JsonObject)?["privateJwk"]),
            SigningPublic = signingPublic,
            SigningPrivate = Jwk((crypto["signing"] as JsonObject)?["privateJwk"]),
            Fingerprint = fingerprint.Length > 0 ? fingerprint : Fingerprint(agreementPublic, signingPublic)
        };
    }

    /// <summary>Lowercase hex SHA-256 of the canonical {agreementPublic, signingPublic} public JWKs.</summary>
    public static string Fingerprint(Dictionary<string, string?> agreementPublic, Dictionary<string, string?> signingPublic) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Canonical(new JsonObject
        {
            ["agreementPublic"] = ToJsonSafe(agreementPublic),
            ["signingPublic"] = ToJsonSafe(signingPublic)
        }))));

    /// <summary>
    /// Copies every member, including the private scalar "d"; NewCrypto stores private keys with
    /// it, while public identities and packets go through ToJsonSafe.
    /// </summary>
    public static JsonObject ToJson(Dictionary<string, string?> jwk)
    {
        var obj = new JsonObject();
        foreach (var kv in jwk) obj[kv.Key] = kv.Value;
        return obj;
    }

    public static JsonObject ToJsonSafe(Dictionary<string, string?> jwk)
    {
        var obj = ToJson(jwk);
        // Removing "d" keeps a private JWK passed here from carrying its private scalar into a
        // public identity or packet.
        obj.Remove("d");
        return obj;
    }

    /// <summary>
    /// The message may already hold an older "signature", since SignedBytes leaves it out; the
    /// result is base64 of the fixed-width r and s halves, 64 bytes for P-256.
    /// </summary>
    public static string SignCanonical(Dictionary<string, string?> signingPrivate, JsonObject message, string purpose)
    {
        using var key = Ecdsa(signingPrivate, true);
        return Convert.ToBase64String(key.SignData(SignedBytes(message, purpose), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    // ---- profiles, registration, alias proofs -----------------------------

    /// <summary>A mesh profile whose account id and capsule key come from the recovery words.</summary>
    public static JsonObject CreateProfile(string words, string address, string displayName)
    {
        // The derived key is stored in the profile, so CreateRecoveryCapsule can seal a new
        // capsule later without asking for the words again.
        var (accountId, key) = Recovery(words);
        var crypto = NewCrypto();
        crypto["recoveryKey"] = Base64UrlEncode(key);
        return NewProfile(accountId, address, displayName, crypto);
    }

    /// <summary>
    /// Gives "qm" plus 32 hex digits from 16 random bytes, the same shape as a recovery-derived id,
    /// but no "recoveryKey" member is written for such profiles.
    /// </summary>
    public static JsonObject CreateHostedProfile(string address, string displayName) =>
        NewProfile("qm" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)), address, displayName, NewCrypto());

    public static JsonObject CreateRegistrationPacket(JsonObject profile)
    {
        // IdentityOf throws SeltaniaException when the profile has no crypto object or either
        // public key lacks its x and y.
        var id = IdentityOf(profile);
        var registration = new JsonObject
        {
            ["v"] = 1,
            ["type"] = "seltania-registration",
            ["accountId"] = Str(profile, "accountId"),
            ["mailboxId"] = Str(profile, "mailboxId"),
            ["address"] = Str(profile, "address"),
            ["displayName"] = Str(profile, "displayName"),
            ["createdAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["identity"] = PublicIdentity(id.AgreementPublic, id.SigningPublic, id.Fingerprint)
        };
        // Signed only after every member is set, under the purpose "seltania-register-v1";
        // SignedBytes excludes the signature member, so a verifier checks it against all the other
        // members.
        registration["signature"] = SignCanonical(id.SigningPrivate, registration, "seltania-register-v1");
        return registration;
    }

    /// <summary>
    /// localPart and aliasAddress are added only when given, so an omitted one is absent from the
    /// signed bytes rather than present as null.
    /// </summary>
    public static JsonObject CreateAliasAuthPacket(JsonObject profile, string action, string? localPart = null, string? aliasAddress = null)
    {
        var id = IdentityOf(profile);
        var proof = new JsonObject
        {
            ["v"] = 1,
            ["type"] = "seltania-alias-auth",
            ["action"] = action,
            ["accountId"] = Str(profile, "accountId"),
            ["address"] = Str(profile, "address")
        };
        if (localPart is not null) proof["localPart"] = localPart;
        if (aliasAddress is not null) proof["aliasAddress"] = aliasAddress;
        // The random nonce and the millisecond timestamp make two proofs for the same action
        // differ in their signed bytes.
        proof["nonce"] = RandomId(24);
        proof["createdAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Signing last means the nonce and createdAt are covered by the signature.
        proof["signature"] = SignCanonical(id.SigningPrivate, proof, "seltania-alias-v1");
        return proof;
    }

    // ---- recovery ---------------------------------------------------------

    public static IEnumerable<string> DeriveAccountIdCandidates(string words)
    {
        // Yields only the single id derived from the words.
        yield return Recovery(words).AccountId;
    }

    /// <summary>{v, type, accountId, nonce, ciphertext, tag}: the profile JSON under AES-256-GCM, accountId as AAD.</summary>
    public static JsonObject CreateRecoveryCapsule(JsonObject profile)
    {
        // The capsule key is the base64url "recoveryKey" that CreateProfile derived from the
        // recovery words.
        var key = Base64UrlDecode(Str(profile["crypto"] as JsonObject, "recoveryKey"));
        var accountId = Str(profile, "accountId");
        var capsule = new JsonObject { ["v"] = 1, ["type"] = "seltania-recovery-capsule", ["accountId"] = accountId };
        // The whole profile, private keys included, is sealed; with accountId as AAD, a capsule
        // whose accountId member is changed fails to open.
        Seal(capsule, key, Encoding.UTF8.GetBytes(profile.ToJsonString()), Encoding.UTF8.GetBytes(accountId));
        return capsule;
    }

    public static JsonObject OpenRecoveryCapsule(string words, JsonObject capsule)
    {
        try
        {
            // A wrong key from wrong words, an altered nonce, ciphertext or tag, or a changed
            // accountId all make AesGcm decryption throw.
            var plain = Open(capsule, Recovery(words).Key, Encoding.UTF8.GetBytes(Str(capsule, "accountId")));
            return JsonNode.Parse(plain)!.AsObject();
        }
        catch (Exception ex) when (ex is not SeltaniaException)
        {
            // Base64 errors, tag mismatches and unparseable JSON all end in this one message, so a
            // caller cannot tell wrong words from a damaged capsule; a SeltaniaException passes
            // through unchanged.
            throw new SeltaniaException("Those recovery words could not open this account.");
        }
    }

    // ---- peers and packets ------------------------------------------------

    /// <summary>Turns a resolve answer (or a cached peer) into {accountId, address, displayName, mailboxId, mailboxIds, kind, transport, platform, identity}.</summary>
    public static JsonObject NormalizePeer(JsonObject account)
    {
        var identity = account["identity"] as JsonObject;
        var agreement = Jwk(identity?["agreementPublic"]);
        var signing = Jwk(identity?["signingPublic"]);
        // Only the agreement point is required; an account without a signing key still normalises,
        // with an empty signingPublic.
        if (!HasPoint(agreement)) throw new SeltaniaException("That account's identity is missing.");
        // An empty fingerprint in the answer is recomputed inside PublicIdentity from the two
        // public keys.
        return Peer(account, Str(account, "kind"), Str(account, "transport"), Flag(account["platform"]),
            PublicIdentity(agreement, signing, Str(identity, "fingerprint")));
    }

    /// <summary>This account as a peer, without private keys.</summary>
    public static JsonObject PublicMailProfile(JsonObject profile)
    {
        var id = IdentityOf(profile);
        // This account is described as kind "hosted" when its "hosted" flag is set, else "mesh",
        // always with transport "mesh" and platform true.
        return Peer(profile, Flag(profile["hosted"]) ? "hosted" : "mesh", "mesh", true, PublicIdentity(id.AgreementPublic, id.SigningPublic, id.Fingerprint));
    }

    /// <summary>
    /// Routing members in clear; {kind, payload} sealed to the recipient's agreement key (ephemeral
    /// ECDH P-256, HKDF-SHA256, AES-256-GCM); signed with the sender's signing key.
    /// </summary>
    public static JsonObject CreateMailPacket(JsonObject profile, JsonObject recipient, string threadId, string kind, JsonObject payload)
    {
        var sender = IdentityOf(profile);
        var recipientKey = Jwk((recipient["identity"] as JsonObject)?["agreementPublic"]);
        // Sealing needs only the recipient's agreement key; its signing key plays no part here.
        if (!HasPoint(recipientKey)) throw new SeltaniaException("The recipient's identity is missing.");
        var boxes = MailboxIds(recipient);
        // Example: a recipient with no mailboxId and mailboxIds ["b1","b2"] gets "b1"; with
        // neither, MailboxIds falls back to the accountId.
        var mailboxId = Str(recipient, "mailboxId");
        var packet = new JsonObject
        {
            ["v"] = 1,
            ["id"] = "pkt_" + RandomId(24),
            ["recipientId"] = Str(recipient, "accountId"),
            ["mailboxIds"] = boxes,
            ["mailboxId"] = mailboxId.Length > 0 ? mailboxId : boxes.FirstOrDefault()?.ToString() ?? "",
            ["threadId"] = threadId,
            ["senderAccountId"] = Str(profile, "accountId"),
            ["senderName"] = Str(profile, "address"),
            ["createdAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["kind"] = "sealed"
        };
        // A fresh ephemeral key for each packet; its public point goes into "epk" so the recipient
        // can derive the same secret with its private agreement key.
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var peer = Ecdh(recipientKey);
        var q = ephemeral.ExportParameters(false).Q;
        packet["epk"] = ToJson(new Dictionary<string, string?> { ["kty"] = "EC", ["crv"] = "P-256", ["x"] = Base64UrlEncode(q.X!), ["y"] = Base64UrlEncode(q.Y!) });
        // The real kind and payload are encrypted together while the outer "kind" stays "sealed";
        // the payload is deep-cloned because a JsonNode can have only one parent.
        var plain = new JsonObject { ["kind"] = kind, ["payload"] = payload.DeepClone() }.ToJsonString();
        // The AAD binds id, recipientId, threadId and senderAccountId, so changing any of them
        // makes decryption fail even if the packet is signed again.
        Seal(packet, PacketKey(ephemeral, peer.PublicKey, q), Encoding.UTF8.GetBytes(plain), PacketAad(packet));
        // Signing comes after sealing, so nonce, ciphertext, tag and epk are covered by the
        // signature.
        return ResignPacket(packet, profile);
    }

    /// <summary>Sets the sender's current signing key and fingerprint and signs the packet again.</summary>
    public static JsonObject ResignPacket(JsonObject packet, JsonObject profile)
    {
        // May be called on an existing packet to sign it again with the profile's current key;
        // only the members listed in PacketMembers are signed.
        var id = IdentityOf(profile);
        packet["senderSigningPublic"] = ToJsonSafe(id.SigningPublic);
        packet["senderFingerprint"] = id.Fingerprint;
        packet["signature"] = SignCanonical(id.SigningPrivate, PacketView(packet), PacketPurpose);
        return packet;
    }

    /// <summary>
    /// {kind, payload}, or null when the packet is not addressed to this account or device, does not
    /// verify, was altered, or is a sync packet not signed with this account's own key.
    /// </summary>
    public static JsonObject? DecryptMailPacket(JsonObject profile, JsonObject packet, string deviceMailboxId)
    {
        try
        {
            var me = IdentityOf(profile);
            // Blanks are dropped so an empty recipientId or device id cannot match an empty entry
            // in this set.
            var mine = new[] { Str(profile, "accountId"), Str(profile, "mailboxId"), deviceMailboxId }.Where(s => s.Length > 0).ToHashSet();
            var targets = (packet["mailboxIds"] as JsonArray ?? []).Select(n => n?.ToString() ?? "").Append(Str(packet, "recipientId"));
            if (!targets.Any(mine.Contains)) return null;

            var signer = Jwk(packet["senderSigningPublic"]);
            // The signature is checked against the key carried in the packet itself, before any
            // decryption; a failed check returns null.
            using (var verifier = Ecdsa(signer, false))
            {
                if (!verifier.VerifyData(SignedBytes(PacketView(packet), PacketPurpose), Convert.FromBase64String(Str(packet, "signature")),
                        HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) return null;
            }

            // Own private agreement key plus the packet's epk gives the same shared secret the
            // sender got, and the epk point supplies the same HKDF salt.
            using var own = Ecdh(me.AgreementPrivate, true);
            using var ephemeral = Ecdh(Jwk(packet["epk"]));
            var q = ephemeral.ExportParameters(false).Q;
            var opened = JsonNode.Parse(Open(packet, PacketKey(own, ephemeral.PublicKey, q), PacketAad(packet)))!.AsObject();
            var kind = Str(opened, "kind");
            // Sync packets change this account's own data, so only its own signing key may send them.
            var ownSigner = signer.GetValueOrDefault("x") == me.SigningPublic.GetValueOrDefault("x") && signer.GetValueOrDefault("y") == me.SigningPublic.GetValueOrDefault("y");
            // Example: a packet on thread "device-sync" signed by another account decrypts
            // successfully but still returns null.
            if ((Str(packet, "threadId") == "device-sync" || kind.StartsWith("mail-sync-", StringComparison.Ordinal)) && !ownSigner) return null;
            return new JsonObject { ["kind"] = kind, ["payload"] = opened["payload"]?.DeepClone() ?? new JsonObject() };
        }
        catch
        {
            // Missing keys, bad base64, a tag mismatch or bad JSON all give null, the same answer
            // as a packet meant for someone else.
            return null;
        }
    }

    // ---- helpers ----------------------------------------------------------

    static JsonObject NewProfile(string accountId, string address, string displayName, JsonObject crypto) => new()
    {
        ["accountId"] = accountId,
        ["mailboxId"] = "mbx_" + RandomId(24),
        ["address"] = address,
        ["displayName"] = displayName,
        ["crypto"] = crypto
    };

    /// <summary>
    /// Two independent key pairs: one for ECDH agreement, one for ECDSA signing.
    /// </summary>
    static JsonObject NewCrypto()
    {
        var (agreementPublic, agreementPrivate) = NewKeyPair();
        var (signingPublic, signingPrivate) = NewKeyPair();
        return new JsonObject
        {
            ["agreement"] = new JsonObject { ["publicJwk"] = ToJson(agreementPublic), ["privateJwk"] = ToJson(agreementPrivate) },
            ["signing"] = new JsonObject { ["publicJwk"] = ToJson(signingPublic), ["privateJwk"] = ToJson(signingPrivate) },
            ["fingerprint"] = Fingerprint(agreementPublic, signingPublic)
        };
    }

    /// <summary>
    /// Both pairs come from ECDiffieHellman; the same P-256 parameters load into ECDsa later, since
    /// Parameters builds keys for either use.
    /// </summary>
    static (Dictionary<string, string?> Public, Dictionary<string, string?> Private) NewKeyPair()
    {
        using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var p = key.ExportParameters(true);
        var pub = new Dictionary<string, string?> { ["kty"] = "EC", ["crv"] = "P-256", ["x"] = Base64UrlEncode(p.Q.X!), ["y"] = Base64UrlEncode(p.Q.Y!) };
        // The private dictionary copies the public one and adds "d", so both share kty, crv, x and
        // y.
        return (pub, new Dictionary<string, string?>(pub) { ["d"] = Base64UrlEncode(p.D!) });
    }

    static Identity IdentityOf(JsonObject profile) =>
        IdentityFromCrypto(profile["crypto"] as JsonObject ?? throw new SeltaniaException("The account keys are missing."));

    static JsonObject PublicIdentity(Dictionary<string, string?> agreement, Dictionary<string, string?> signing, string fingerprint) => new()
    {
        ["version"] = 1,
        ["agreementPublic"] = ToJsonSafe(agreement),
        ["signingPublic"] = ToJsonSafe(signing),
        ["fingerprint"] = fingerprint.Length > 0 ? fingerprint : Fingerprint(agreement, signing)
    };

    static JsonObject Peer(JsonObject source, string kind, string transport, bool platform, JsonObject identity) => new()
    {
        ["accountId"] = Str(source, "accountId"),
        ["address"] = Str(source, "address"),
        ["displayName"] = Str(source, "displayName"),
        ["mailboxId"] = Str(source, "mailboxId"),
        ["mailboxIds"] = MailboxIds(source),
        ["kind"] = kind,
        ["transport"] = transport,
        ["platform"] = platform,
        ["identity"] = identity
    };

    /// <summary>The mailboxIds array, else [mailboxId, accountId]; blanks and repeats dropped.</summary>
    static JsonArray MailboxIds(JsonObject o)
    {
        // Example: mailboxIds ["", "a", "a"] gives ["a"]; no list with mailboxId "" and accountId
        // "qm1" gives ["qm1"].
        var listed = (o["mailboxIds"] as JsonArray ?? []).Select(n => n?.ToString() ?? "").Where(s => s.Length > 0).ToList();
        if (listed.Count == 0) listed = [Str(o, "mailboxId"), Str(o, "accountId")];
        return new JsonArray(listed.Where(s => s.Length > 0).Distinct().Select(s => (JsonNode?)s).ToArray());
    }

    static (string AccountId, byte[] Key) Recovery(string words)
    {
        // The salt is a fixed string, so the result depends only on the normalised words.
        var master = Rfc2898DeriveBytes.Pbkdf2(NormalizeRecoveryWords(words), Encoding.UTF8.GetBytes("seltania-recovery-v1"),
            RecoveryIterations, HashAlgorithmName.SHA256, 32);
        // Two HKDF expansions with different info labels take a 16-byte id and a 32-byte capsule
        // key from one master secret, so neither reveals the other.
        var id = HKDF.Expand(HashAlgorithmName.SHA256, master, 16, Encoding.UTF8.GetBytes("seltania-account-id"));
        return ("qm" + Convert.ToHexStringLower(id), HKDF.Expand(HashAlgorithmName.SHA256, master, 32, Encoding.UTF8.GetBytes("seltania-recovery-capsule")));
    }

    /// <summary>
    /// The salt is the ephemeral point's X then Y, 64 bytes for P-256; the sender passes its own Q
    /// and the recipient the epk point, so both get the same 32-byte AES key.
    /// </summary>
    static byte[] PacketKey(ECDiffieHellman own, ECDiffieHellmanPublicKey other, ECPoint ephemeral) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, own.DeriveRawSecretAgreement(other), 32, [.. ephemeral.X!, .. ephemeral.Y!], Encoding.UTF8.GetBytes(PacketPurpose));

    /// <summary>
    /// Members left out of the AAD, such as mailboxIds and createdAt, are protected only by the
    /// signature.
    /// </summary>
    static byte[] PacketAad(JsonObject packet) =>
        Encoding.UTF8.GetBytes(string.Join("\n", Str(packet, "id"), Str(packet, "recipientId"), Str(packet, "threadId"), Str(packet, "senderAccountId")));

    /// <summary>
    /// Absent members stay absent and members with a null value are copied as null, so the sender
    /// and the verifier build the same view of the packet.
    /// </summary>
    static JsonObject PacketView(JsonObject packet)
    {
        var view = new JsonObject();
        foreach (var name in PacketMembers)
            if (packet.TryGetPropertyValue(name, out var value)) view[name] = value?.DeepClone();
        return view;
    }

    /// <summary>
    /// A fresh 12-byte nonce for each seal and a 16-byte tag; the ciphertext is as long as the
    /// plaintext, and the members are written into the target, so sealing must come before signing.
    /// </summary>
    static void Seal(JsonObject target, byte[] key, byte[] plain, byte[] aad)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(key, 16)) aes.Encrypt(nonce, plain, cipher, tag, aad);
        target["nonce"] = Base64UrlEncode(nonce);
        target["ciphertext"] = Base64UrlEncode(cipher);
        target["tag"] = Base64UrlEncode(tag);
    }

    /// <summary>
    /// Decrypt throws on any key, nonce, tag or AAD mismatch, so no partial plaintext is returned.
    /// </summary>
    static string Open(JsonObject source, byte[] key, byte[] aad)
    {
        var cipher = Base64UrlDecode(Str(source, "ciphertext"));
        var plain = new byte[cipher.Length];
        using (var aes = new AesGcm(key, 16))
            aes.Decrypt(Base64UrlDecode(Str(source, "nonce")), cipher, Base64UrlDecode(Str(source, "tag")), plain, aad);
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>
    /// Sorted builds a new tree, so removing "signature" here leaves the caller's message
    /// unchanged.
    /// </summary>
    static byte[] SignedBytes(JsonObject message, string purpose)
    {
        var sorted = (JsonObject)Sorted(message)!;
        sorted.Remove("signature");
        return Encoding.UTF8.GetBytes(purpose + "\n" + sorted.ToJsonString());
    }

    /// <summary>
    /// A null node gives the text "null".
    /// </summary>
    static string Canonical(JsonNode? node) => Sorted(node)?.ToJsonString() ?? "null";

    /// <summary>
    /// Keys are sorted ordinally at every depth while arrays keep their order; example:
    /// {"b":1,"a":{"d":2,"c":3}} becomes {"a":{"c":3,"d":2},"b":1}.
    /// </summary>
    static JsonNode? Sorted(JsonNode? node) => node switch
    {
        JsonObject o => new JsonObject(o.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => KeyValuePair.Create(kv.Key, Sorted(kv.Value)))),
        JsonArray a => new JsonArray(a.Select(Sorted).ToArray()),
        _ => node?.DeepClone()
    };

    /// <summary>
    /// Members that are not strings, such as numbers or nested objects, are skipped.
    /// </summary>
    static Dictionary<string, string?> Jwk(JsonNode? node)
    {
        var map = new Dictionary<string, string?>(StringComparer.Ordinal);
        if (node is JsonObject obj)
            foreach (var kv in obj)
                if (kv.Value is JsonValue v && v.TryGetValue<string>(out var s)) map[kv.Key] = s;
        return map;
    }

    static bool HasPoint(Dictionary<string, string?> jwk) =>
        !string.IsNullOrEmpty(jwk.GetValueOrDefault("x")) && !string.IsNullOrEmpty(jwk.GetValueOrDefault("y"));

    /// <summary>
    /// The curve is fixed to P-256; the JWK's kty and crv members are not read.
    /// </summary>
    static ECParameters Parameters(Dictionary<string, string?> jwk, bool withPrivate)
    {
        var p = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = Base64UrlDecode(jwk.GetValueOrDefault("x")), Y = Base64UrlDecode(jwk.GetValueOrDefault("y")) }
        };
        if (withPrivate) p.D = Base64UrlDecode(jwk.GetValueOrDefault("d"));
        return p;
    }

    /// <summary>
    /// The returned key is disposable; callers wrap it in using.
    /// </summary>
    static ECDsa Ecdsa(Dictionary<string, string?> jwk, bool withPrivate) => ECDsa.Create(Parameters(jwk, withPrivate));

    /// <summary>
    /// Loads only the public point unless withPrivate is set, as for the sender's own agreement key
    /// in DecryptMailPacket.
    /// </summary>
    static ECDiffieHellman Ecdh(Dictionary<string, string?> jwk, bool withPrivate = false) => ECDiffieHellman.Create(Parameters(jwk, withPrivate));
}
