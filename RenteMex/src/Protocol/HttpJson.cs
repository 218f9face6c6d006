/*
 * Sends JSON requests with a per-call deadline and returns the parsed reply. GetAsync and
 * PostAsync pass through SendWithFailoverAsync to SendAsync, all on one shared HttpClient. A
 * transport failure against the control URL asks ControlNodes for a backup node and retries there
 * once. AliasClient uses the same path to list, claim and release mail aliases, signing each
 * action with a proof packet built from the profile.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using RenteMex.Crypto;
using RenteMex.Vault;

namespace RenteMex.Protocol;

public static class HttpJson {
    /// <summary>
    /// Used whenever a caller passes no timeout, which is true of every call made by the clients
    /// here.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan PacketsTimeout = TimeSpan.FromSeconds(180);
    public static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// The client's own timeout is infinite because SendAsync enforces each call's deadline through
    /// CancelAfter; a finite value here would cap every call at that limit, whatever timeout the
    /// caller passes.
    /// </summary>
    public static readonly HttpClient Client = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// These headers sit on the shared client, so every request from any caller carries them.
    /// </summary>
    static HttpJson() {
        Client.DefaultRequestHeaders.UserAgent.ParseAdd(Endpoints.UserAgent);
        Client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoStore = true };
        Client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
    }

    /// <summary>
    /// Trailing slashes and letter case are ignored, so a control base written with a final "/"
    /// still qualifies for failover.
    /// </summary>
    private static bool IsControlNode(string baseUrl)
        => string.Equals(baseUrl.TrimEnd('/'), Endpoints.ControlUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    public static Task<JsonObject> GetAsync(string baseUrl, string path, string? bearer = null, CancellationToken ct = default, TimeSpan? timeout = null)
        => SendWithFailoverAsync(HttpMethod.Get, baseUrl, path, null, bearer, ct, timeout ?? DefaultTimeout);

    public static Task<JsonObject> PostAsync(string baseUrl, string path, JsonNode? body, string? bearer = null, CancellationToken ct = default, TimeSpan? timeout = null)
        => SendWithFailoverAsync(HttpMethod.Post, baseUrl, path, body, bearer, ct, timeout ?? DefaultTimeout);

    private static async Task<JsonObject> SendWithFailoverAsync(HttpMethod method, string baseUrl, string path, JsonNode? body, string? bearer, CancellationToken ct, TimeSpan timeout) {
        try {
            return await SendAsync(method, Combine(baseUrl, path), body, bearer, ct, timeout);
        }
        catch (Exception error) when (IsTransportFailure(error, ct)) {
            // Only the control node has backups; a failure against any other base is rethrown
            // unchanged.
            if (!IsControlNode(baseUrl)) throw;
            var backup = await ControlNodes.PromoteAfterNetworkFailureAsync(ct);
            // No backup, or a "backup" identical to the active node and the URL just tried, means
            // there is nowhere else to go, so the original error is rethrown.
            if (backup is null || (string.Equals(backup, ControlNodes.Active, StringComparison.OrdinalIgnoreCase) && backup == baseUrl))
                throw;
            // The retry runs outside the catch, so a failure against the backup propagates without
            // a second failover.
            return await SendAsync(method, Combine(backup, path), body, bearer, ct, timeout);
        }
    }

    /// <summary>
    /// SeltaniaException is excluded first because SendAsync converts its own timeouts into
    /// SeltaniaException. Those timeouts therefore never trigger failover, while raw
    /// HttpRequestException or a cancellation not caused by the caller's token still does.
    /// </summary>
    private static bool IsTransportFailure(Exception error, CancellationToken ct)
        => error is SeltaniaException
            ? false
            : error is HttpRequestException ||
              (error is OperationCanceledException && !ct.IsCancellationRequested);

    private static async Task<JsonObject> SendAsync(HttpMethod method, string url, JsonNode? body, string? bearer, CancellationToken ct, TimeSpan timeout) {
        // The linked source fires on either the caller's cancellation or the timeout, and the
        // filter further down tells the two apart.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(timeout);
        using var req = new HttpRequestMessage(method, url);
        if (!string.IsNullOrEmpty(bearer)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        if (body is not null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        try {
            using var res = await Client.SendAsync(req, linked.Token);
            var text = await res.Content.ReadAsStringAsync(linked.Token);
            JsonObject json;
            // An empty body parses as "{}", and a non-object or unparsable body becomes an empty
            // object, so a reply of "[1]" yields {} rather than an error.
            try { json = JsonNode.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text) as JsonObject ?? new JsonObject(); }
            catch { json = new JsonObject(); }
            // The server's error field becomes the message when present; otherwise a 503 reads
            // "RenteMex is temporarily unavailable (503)."
            if (!res.IsSuccessStatusCode)
                throw new SeltaniaStatusCodeException((int)res.StatusCode, json["error"]?.ToString() ?? $"RenteMex is temporarily unavailable ({(int)res.StatusCode}).");
            return json;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
            throw new SeltaniaException("RenteMex did not respond in time. Sync will retry.");
        }
    }

    /// <summary>
    /// Exactly one slash joins the parts: a base of "a/" with path "x" or "/x" both give "a/x".
    /// </summary>
    private static string Combine(string baseUrl, string path) {
        var b = baseUrl.TrimEnd('/');
        return path.StartsWith('/') ? b + path : b + "/" + path;
    }
}

/// <summary>
/// Manages mail aliases on the control node, authenticating each request with a proof packet built
/// from the profile for that action instead of a bearer token.
/// </summary>
public sealed class AliasClient {
    public string ControlUrl { get; }
    public AliasClient(string? controlUrl = null) => ControlUrl = string.IsNullOrWhiteSpace(controlUrl) ? Endpoints.ControlUrl : controlUrl.TrimEnd('/');

    public async Task<(List<MailAlias> Aliases, int Max)> ListAsync(JsonObject profile, CancellationToken ct = default) {
        var proof = SeltaniaCrypto.CreateAliasAuthPacket(profile, "list");
        var r = await HttpJson.PostAsync(ControlUrl, "/mail/v1/aliases/list", new JsonObject { ["proof"] = proof }, ct: ct);
        var list = new List<MailAlias>();
        // Entries that are not JSON objects are skipped, and missing fields default to empty
        // strings, status "active" and a creation time of 0.
        if (r["aliases"] is JsonArray arr) foreach (var item in arr.OfType<JsonObject>())
            list.Add(new MailAlias { Address = item["address"]?.GetValue<string>()?.ToLowerInvariant() ?? "", LocalPart = item["localPart"]?.GetValue<string>()?.ToLowerInvariant() ?? "", Status = item["status"]?.GetValue<string>() ?? "active", CreatedAt = item["createdAt"]?.GetValue<long>() ?? 0 });
        // A reply without max reports 0.
        return (list, r["max"]?.GetValue<int>() ?? 0);
    }

    public async Task ClaimAsync(JsonObject profile, string localPart, CancellationToken ct = default) {
        var proof = SeltaniaCrypto.CreateAliasAuthPacket(profile, "claim", localPart: localPart);
        await HttpJson.PostAsync(ControlUrl, "/mail/v1/aliases", new JsonObject { ["localPart"] = localPart.Trim().ToLowerInvariant(), ["proof"] = proof }, ct: ct);
    }

    public async Task ReleaseAsync(JsonObject profile, string aliasAddress, CancellationToken ct = default) {
        var proof = SeltaniaCrypto.CreateAliasAuthPacket(profile, "release", aliasAddress: aliasAddress);
        // The address is sent as a path element (percent-encoded for the URL).
        await HttpJson.PostAsync(ControlUrl, "/mail/v1/aliases/" + Uri.EscapeDataString(aliasAddress), new JsonObject { ["proof"] = proof }, ct: ct);
    }

    /// <summary>
    /// Sent with no bearer and no proof, so checking a name needs no signed-in profile.
    /// </summary>
    public Task<JsonObject> NameStatusAsync(string localPart, CancellationToken ct = default)
        => HttpJson.GetAsync(ControlUrl, "/mail/v1/name-status?localPart=" + Uri.EscapeDataString(localPart), ct: ct);
}
