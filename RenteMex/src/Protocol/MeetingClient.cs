/*
 * Sends signed meeting-room requests to the control server. Each public method wraps the caller's
 * payload with Sign under its own action name. All of them post to the same /meet/v1/rooms path
 * with the send timeout.
 */
using System.Text.Json.Nodes;
using RenteMex.Crypto;

namespace RenteMex.Protocol;

public sealed class MeetingClient
{
    public string ControlUrl { get; }
    /// <summary>
    /// Falls back to the configured endpoint when no URL is given, and trims trailing slashes from
    /// a supplied one.
    /// </summary>
    public MeetingClient(string? controlUrl = null) =>
        ControlUrl = string.IsNullOrWhiteSpace(controlUrl) ? RenteMex.Vault.Endpoints.ControlUrl : controlUrl.TrimEnd('/');

    private JsonObject Sign(JsonObject profile, string action, JsonObject payload)
    {
        // Throws if the profile has no crypto object or it cannot be read as an identity.
        var id = SeltaniaCrypto.IdentityFromCrypto(profile["crypto"]!.AsObject());
        var msg = new JsonObject
        {
            ["v"] = 1,
            ["type"] = "seltania-meet-request",
            ["action"] = action,
            ["accountId"] = SeltaniaCrypto.Str(profile, "accountId"),
            ["address"] = SeltaniaCrypto.Str(profile, "address").ToLowerInvariant(),
            ["nonce"] = "meetnonce_" + SeltaniaCrypto.RandomId(18),
            ["createdAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["identity"] = new JsonObject
            {
                ["version"] = 1,
                ["agreementPublic"] = SeltaniaCrypto.ToJsonSafe(id.AgreementPublic),
                ["signingPublic"] = SeltaniaCrypto.ToJsonSafe(id.SigningPublic),
                ["fingerprint"] = id.Fingerprint
            },
            ["payload"] = payload.DeepClone()
        };
        // Signs the message with the signature field still absent, under the
        // "seltania-meet-request-v1" purpose.
        msg["signature"] = SeltaniaCrypto.SignCanonical(id.SigningPrivate, msg, "seltania-meet-request-v1");
        return msg;
    }

    public async Task<JsonObject> CreateRoomAsync(JsonObject profile, JsonObject payload, CancellationToken ct = default) =>
        await HttpJson.PostAsync(ControlUrl, "/meet/v1/rooms", Sign(profile, "create-room", payload), ct: ct, timeout: HttpJson.SendTimeout);

    public async Task<JsonObject> UpdateRoomAsync(JsonObject profile, JsonObject payload, CancellationToken ct = default) =>
        await HttpJson.PostAsync(ControlUrl, "/meet/v1/rooms", Sign(profile, "update-room", payload), ct: ct, timeout: HttpJson.SendTimeout);

    public async Task<JsonObject> CancelRoomAsync(JsonObject profile, JsonObject payload, CancellationToken ct = default) =>
        await HttpJson.PostAsync(ControlUrl, "/meet/v1/rooms", Sign(profile, "cancel-room", payload), ct: ct, timeout: HttpJson.SendTimeout);

    public async Task<JsonObject> RoomStateAsync(JsonObject profile, JsonObject payload, CancellationToken ct = default) =>
        await HttpJson.PostAsync(ControlUrl, "/meet/v1/rooms", Sign(profile, "room-state", payload), ct: ct, timeout: HttpJson.SendTimeout);
}
