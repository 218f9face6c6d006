/*
 * Delivers a purge manifest to the control server's /mesh endpoint over a one-shot WebSocket and
 * waits for the matching answer. SendAsync connects and sends a client-hello naming the mailbox.
 * It then sends a copy of the manifest stamped with the request type and a random requestId. It
 * reads messages until one of the result type carries that same requestId. Any failure, timeout,
 * close or oversized message yields null instead of an exception.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace RenteMex.Protocol;

public static class MailPurgeClient
{
    /// <summary>
    /// Uses an eight-second timeout by default.
    /// </summary>
    public static Task<JsonObject?> SendAsync(string controlUrl, string? mailboxId, JsonObject manifest, CancellationToken ct = default) =>
        SendAsync(controlUrl, mailboxId, manifest, TimeSpan.FromSeconds(8), ct);

    public static async Task<JsonObject?> SendAsync(string controlUrl, string? mailboxId, JsonObject manifest, TimeSpan timeout, CancellationToken ct = default)
    {
        if (manifest == null || string.IsNullOrWhiteSpace(controlUrl)) return null;
        try
        {
            var uri = BuildWsUri(controlUrl, mailboxId);
            using var ws = new ClientWebSocket();
            // Linking to the caller's token lets either the caller's cancellation or the timeout
            // abort the connect, send and receive steps.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeout);
            var token = timeoutCts.Token;

            await ws.ConnectAsync(uri, token);
            var mailboxes = new JsonArray();
            if (!string.IsNullOrEmpty(mailboxId)) mailboxes.Add(mailboxId);
            await SendJsonAsync(ws, new JsonObject
            {
                ["type"] = "client-hello",
                ["protocol"] = 2,
                ["mailboxes"] = mailboxes,
                ["publish"] = new JsonArray(),
                ["watch"] = new JsonArray()
            }, token);

            var requestId = RenteMex.Crypto.SeltaniaCrypto.RandomId(8);
            // Works on a deep copy so stamping type and requestId leaves the caller's manifest
            // unchanged.
            var request = manifest.DeepClone()?.AsObject() ?? new JsonObject();
            request["type"] = MailPurgeRequest.MessageType;
            request["requestId"] = requestId;
            await SendJsonAsync(ws, request, token);

            var deadline = DateTime.UtcNow + timeout;
            // The wall-clock deadline ends the wait even while unrelated messages keep arriving.
            while (DateTime.UtcNow < deadline && ws.State == WebSocketState.Open)
            {
                var message = await ReceiveJsonAsync(ws, token);
                if (message == null) break;
                if (message["type"]?.ToString() != MailPurgeRequest.ResultType) continue;
                // Results for other requests on the same socket are skipped, not returned.
                if ((message["requestId"]?.ToString() ?? "") != requestId) continue;
                return message;
            }
        }
        catch
        {
            // Remote purge is best-effort.
        }
        return null;
    }

    internal static Uri BuildWsUri(string controlUrl, string? mailboxId)
    {
        var uri = new Uri(controlUrl.TrimEnd('/') + "/mesh");
        var scheme = uri.Scheme == "https" ? "wss" : "ws";
        var query = string.IsNullOrEmpty(mailboxId) ? "" : "?mailboxes=" + Uri.EscapeDataString(mailboxId);
        return new Uri($"{scheme}://{uri.Authority}{uri.AbsolutePath}{query}");
    }

    private static async Task SendJsonAsync(ClientWebSocket ws, JsonObject body, CancellationToken token)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token);
    }

    private static async Task<JsonObject?> ReceiveJsonAsync(ClientWebSocket ws, CancellationToken token)
    {
        var buffer = new byte[65536];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
            // A message over 8 MiB is treated like a close and yields null.
            if (message.Length > 8 * 1024 * 1024) return null;
            if (result.EndOfMessage) break;
        }
        // Valid JSON that is not an object gives null; invalid JSON throws, and SendAsync catches
        // it.
        return JsonNode.Parse(Encoding.UTF8.GetString(message.ToArray())) as JsonObject;
    }
}
