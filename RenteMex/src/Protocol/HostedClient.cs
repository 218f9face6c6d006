/*
 * Signs in to the hosted mail API and then calls its message, send, mesh-enrolment and password
 * endpoints, each as one JSON request through HttpJson against the normalized ApiBase. LoginAsync
 * must come first: the response it returns carries the token that every other method sends as the
 * bearer credential. EnrollMeshAsync also needs the account profile, from which it reads the
 * crypto identity and publishes only its public keys and fingerprint.
 */
using System.Text.Json.Nodes;
using RenteMex.Crypto;
using RenteMex.Session;
using RenteMex.Vault;

namespace RenteMex.Protocol;

public sealed class HostedClient {
    public string ApiBase { get; }
    /// <summary>
    /// A null or blank argument selects the default hosted endpoint; any other base has trailing
    /// slashes trimmed, so a base ending in "/" combines with the leading-slash paths below without
    /// doubling the slash.
    /// </summary>
    public HostedClient(string? apiBase = null) => ApiBase = string.IsNullOrWhiteSpace(apiBase) ? Endpoints.HostedApi : apiBase.TrimEnd('/');

    public async Task<JsonObject> LoginAsync(string address, string password, CancellationToken ct = default) {
        // The address is trimmed and lowercased so differently typed forms of one mailbox sign in
        // the same way, while the password is sent exactly as given.
        var r = await HttpJson.PostAsync(ApiBase, "/mail/hosted/v1/login", new JsonObject { ["address"] = address.Trim().ToLowerInvariant(), ["password"] = password }, ct: ct);
        // Non-2xx responses have already thrown inside HttpJson, so this covers a successful
        // status whose body lacks ok = true or a non-empty token; the server's error text is
        // preferred over the generic message.
        if (r["ok"]?.GetValue<bool>() != true || string.IsNullOrEmpty(r["token"]?.GetValue<string>())) throw new SeltaniaException(r["error"]?.GetValue<string>() ?? "Sign-in failed.");
        return r;
    }

    public Task<JsonObject> EnrollMeshAsync(string token, JsonObject profile, CancellationToken ct = default) {
        // The null-forgiving accesses mean a profile without a crypto object, or an identity
        // without agreement and signing public JWKs, fails with an exception before any request is
        // made.
        var identity = SeltaniaCrypto.IdentityFromCrypto(profile["crypto"]!.AsObject());
        // The JWK nodes are deep-cloned because a System.Text.Json node can have only one parent,
        // and attaching the identity's own nodes to this body would throw.
        var body = new JsonObject { ["accountId"] = SeltaniaCrypto.Str(profile, "accountId"), ["mailboxId"] = SeltaniaCrypto.Str(profile, "mailboxId"), ["agreementPublic"] = identity.Nested()["agreement"]!["publicJwk"]!.DeepClone(), ["signingPublic"] = identity.Nested()["signing"]!["publicJwk"]!.DeepClone(), ["fingerprint"] = identity.Fingerprint };
        return HttpJson.PostAsync(ApiBase, "/mail/hosted/v1/enroll-mesh", body, token, ct);
    }

    /// <summary>
    /// The folder name is percent-encoded, so a value containing "&amp;" or "=" stays one query
    /// value.
    /// </summary>
    public Task<JsonObject> MessagesAsync(string token, string folder, CancellationToken ct = default)
        => HttpJson.GetAsync(ApiBase, "/mail/hosted/v1/messages?folder=" + Uri.EscapeDataString(folder), token, ct);

    /// <summary>
    /// The message ID is percent-encoded as a single path segment, and an empty JSON object is
    /// posted as the body.
    /// </summary>
    public Task<JsonObject> MarkReadAsync(string token, string messageId, CancellationToken ct = default)
        => HttpJson.PostAsync(ApiBase, "/mail/hosted/v1/messages/" + Uri.EscapeDataString(messageId) + "/read", new JsonObject(), token, ct);

    public Task<JsonObject> SetFolderAsync(string token, string messageId, string folder, CancellationToken ct = default)
        => HttpJson.PostAsync(ApiBase, "/mail/hosted/v1/messages/" + Uri.EscapeDataString(messageId) + "/folder", new JsonObject { ["folder"] = folder }, token, ct);

    public Task<JsonObject> DeleteAsync(string token, string messageId, CancellationToken ct = default)
        => HttpJson.PostAsync(ApiBase, "/mail/hosted/v1/messages/" + Uri.EscapeDataString(messageId) + "/delete", new JsonObject(), token, ct);

    public Task<JsonObject> SendAsync(string token, IEnumerable<string> to, IEnumerable<string> cc, IEnumerable<string> bcc,
        string subject, string text, string? html = null, string? inReplyTo = null, CancellationToken ct = default) {
        var toArray = new JsonArray();
        foreach (var address in to) toArray.Add(address);
        var ccArray = new JsonArray();
        foreach (var address in cc) ccArray.Add(address);
        var bccArray = new JsonArray();
        // Only bcc is null-coalesced; a null bcc is sent as an empty array.
        foreach (var address in bcc ?? Array.Empty<string>()) bccArray.Add(address);
        var body = new JsonObject {
            ["to"] = toArray,
            ["cc"] = ccArray,
            ["bcc"] = bccArray,
            ["subject"] = subject,
            ["text"] = text
        };
        // Blank html and inReplyTo are left out of the body entirely rather than sent as empty
        // strings.
        if (!string.IsNullOrWhiteSpace(html)) body["html"] = html;
        if (!string.IsNullOrWhiteSpace(inReplyTo)) body["inReplyTo"] = inReplyTo;
        return HttpJson.PostAsync(ApiBase, "/mail/hosted/v1/send", body, token, ct);
    }

    public Task<JsonObject> ChangePasswordAsync(string token, string currentPassword, string newPassword, CancellationToken ct = default)
        => HttpJson.PostAsync(ApiBase, "/mail/hosted/v1/change-password", new JsonObject { ["currentPassword"] = currentPassword, ["newPassword"] = newPassword }, token, ct);
}
