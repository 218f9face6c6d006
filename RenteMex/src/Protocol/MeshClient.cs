/*
 * Thin wrappers over the control server's HTTP JSON API for name status, address resolution,
 * recovery capsules, registration, packet send and fetch, external mail and policy. Every call
 * goes through HttpJson against ControlUrl. Query values are URL-escaped, and bodies that wrap
 * caller nodes deep-clone them first.
 */
using System.Text.Json.Nodes;

namespace RenteMex.Protocol;

public sealed class MeshClient
{
    public string ControlUrl { get; }
    public MeshClient(string? controlUrl = null) =>
        ControlUrl = string.IsNullOrWhiteSpace(controlUrl) ? RenteMex.Vault.Endpoints.ControlUrl : controlUrl.TrimEnd('/');

    public Task<JsonObject> NameStatusAsync(string localPart, CancellationToken ct = default) =>
        HttpJson.GetAsync(ControlUrl, "/mail/v1/name-status?localPart=" + Uri.EscapeDataString(localPart), ct: ct);

    public async Task<JsonObject> ResolveAddressAsync(string address, CancellationToken ct = default)
    {
        var res = await HttpJson.GetAsync(ControlUrl, "/mail/v1/resolve?address=" + Uri.EscapeDataString(address), ct: ct);
        // A response without an account object becomes a SeltaniaException instead of a null
        // result.
        return res["account"] as JsonObject ?? throw new SeltaniaException("That address is not on SELTANIA.");
    }

    public async Task<JsonObject> RecoveryCapsuleAsync(string accountId, CancellationToken ct = default)
    {
        var res = await HttpJson.GetAsync(ControlUrl, "/recovery/" + Uri.EscapeDataString(accountId), ct: ct);
        // Likewise, a missing capsule object throws rather than returning null.
        return res["capsule"] as JsonObject ?? throw new SeltaniaException("No recovery capsule for those words.");
    }

    public Task<JsonObject> RegisterAsync(JsonObject registration, string premiumCode = "", CancellationToken ct = default)
    {
        // Cloned because a JsonNode cannot be attached to a second parent.
        var body = new JsonObject { ["registration"] = registration.DeepClone() };
        // The claim code is sent only when non-blank, and trimmed.
        if (!string.IsNullOrWhiteSpace(premiumCode))
            body["premiumClaimCode"] = premiumCode.Trim();
        return HttpJson.PostAsync(ControlUrl, "/mail/v1/register", body, ct: ct);
    }

    public Task<JsonObject> PublishRecoveryAsync(JsonObject packet, CancellationToken ct = default) =>
        HttpJson.PostAsync(ControlUrl, "/recovery", packet, ct: ct);

    public Task<JsonObject> SendPacketAsync(JsonObject packet, CancellationToken ct = default) =>
        HttpJson.PostAsync(ControlUrl, "/packets", packet, ct: ct);

    public Task<JsonObject> SendExternalAsync(JsonObject submission, CancellationToken ct = default) =>
        HttpJson.PostAsync(ControlUrl,
            "/mail/v1/external/send",
            new JsonObject { ["submission"] = submission.DeepClone() },
            ct: ct,
            timeout: HttpJson.SendTimeout);

    /// <summary>
    /// Page size sent as the limit query value.
    /// </summary>
    public const int PacketsPageLimit = 250;

    public Task<JsonObject> PacketsAsync(long since, string mailboxes, string? accountId = null, CancellationToken ct = default)
    {
        return HttpJson.GetAsync(ControlUrl, PacketsPath(since, mailboxes, accountId), ct: ct, timeout: HttpJson.PacketsTimeout);
    }

    public static string PacketsPath(long since, string mailboxes, string? accountId = null)
    {
        // Example: since 0, mailboxes "a,b", account "acct" gives
        // "/packets?since=0&mailboxes=a%2Cb&limit=250&includeDeviceSync=1&for=acct".
        var path = $"/packets?since={since}&mailboxes={Uri.EscapeDataString(mailboxes)}&limit={PacketsPageLimit}";
        path += "&includeDeviceSync=1";
        if (!string.IsNullOrEmpty(accountId)) path += "&for=" + Uri.EscapeDataString(accountId);
        return path;
    }

    public Task<JsonObject> PolicyAsync(CancellationToken ct = default) =>
        HttpJson.GetAsync(ControlUrl, "/mail/v1/policy", ct: ct);
}
