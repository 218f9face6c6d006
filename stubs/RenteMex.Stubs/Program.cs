// Small working stand-in for the RenteMex control/relay node (/mail/v1, /packets, /recovery, /meet/v1,
// /mesh) and hosted mail API (/mail/hosted/v1) so the client can run on this machine. It is not the
// product's server. Start: dotnet run --project stubs/RenteMex.Stubs -- --urls http://127.0.0.1:5080
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace RenteMex.Stubs;

public static class StubServer
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Starts the stand-in in-process (for tests) and returns the running app.</summary>
    public static WebApplication Start(string url)
    {
        var app = Build(["--urls", url]);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    public static StubState State(this WebApplication app) => app.Services.GetRequiredService<StubState>();

    private static IResult Json(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(), "application/json", Encoding.UTF8, status);
    private static IResult Err(int status, string error) => Json(new JsonObject { ["error"] = error }, status);
    private static IResult Ok() => Json(new JsonObject { ["ok"] = true });
    private static string Lower(JsonNode? n) => (n?.ToString() ?? "").Trim().ToLowerInvariant();

    private static async Task<JsonObject> Body(HttpRequest req)
    {
        var text = await new StreamReader(req.Body).ReadToEndAsync();
        try { return JsonNode.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text) as JsonObject ?? new JsonObject(); }
        catch { return new JsonObject(); }
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Services.AddSingleton<StubState>();
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 16 * 1024 * 1024);
        var app = builder.Build();
        var s = app.State();
        var log = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("RenteMex.Stubs");
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });

        app.MapGet("/ready", () => Json(new JsonObject { ["ok"] = true }));

        // ---- accounts ----
        app.MapGet("/mail/v1/name-status", (string? localPart) =>
        {
            string? problem;
            lock (s.Gate) problem = s.NameProblem(localPart ?? "");
            return Json(problem is null ? new JsonObject { ["available"] = true } : new JsonObject { ["available"] = false, ["reason"] = problem });
        });

        app.MapPost("/mail/v1/register", async (HttpRequest req) =>
        {
            var body = await Body(req);
            if (body["registration"] is not JsonObject reg || reg["type"]?.ToString() != "seltania-registration"
                || !StubState.VerifySigned(reg, "seltania-register-v1", reg["identity"]?["signingPublic"]))
                return Err(400, "The registration is not signed correctly.");
            var accountId = reg["accountId"]?.ToString() ?? "";
            var address = Lower(reg["address"]);
            var local = address.EndsWith("@" + StubState.NativeDomain) ? address[..address.IndexOf('@')] : "";
            if (accountId.Length == 0 || local.Length == 0) return Err(400, "The registration needs an account id and an @seltania.com address.");
            lock (s.Gate)
            {
                s.Accounts.TryGetValue(accountId, out var existing);
                if (existing is not null && !StubState.SameKey(existing.Identity["signingPublic"], reg["identity"]!["signingPublic"]))
                    return Err(409, "That account is registered with another key.");
                if (existing?.Address != address)
                {
                    var problem = s.NameProblem(local);
                    if (problem == "premium")
                        return Err(403, body["premiumClaimCode"] is null ? "That premium address requires its one-time code." : "That premium code is not valid.");
                    if (problem is not null) return Err(409, problem == "taken" ? "That address is taken." : "That address is not valid.");
                    if (existing is not null) s.AddressOwner.Remove(existing.Address);
                }
                s.Accounts[accountId] = new DirectoryEntry
                {
                    AccountId = accountId, Address = address, DisplayName = reg["displayName"]?.ToString() ?? "",
                    MailboxId = reg["mailboxId"]?.ToString() ?? "", Kind = "mesh", Registration = reg.DeepClone().AsObject(),
                    Identity = reg["identity"]!.DeepClone().AsObject(),
                };
                s.AddressOwner[address] = accountId;
            }
            log.LogInformation("registered {Address} ({AccountId})", address, accountId);
            return Json(new JsonObject { ["ok"] = true, ["accountId"] = accountId, ["address"] = address });
        });

        app.MapPost("/recovery", async (HttpRequest req) =>
        {
            var raw = await new StreamReader(req.Body).ReadToEndAsync();
            JsonObject? capsule = null;
            try { capsule = JsonNode.Parse(raw) as JsonObject; } catch { }
            var id = capsule?["accountId"]?.ToString() ?? capsule?["capsule"]?["accountId"]?.ToString() ?? "";
            if (id.Length == 0) return Err(400, "The recovery capsule has no account id.");
            lock (s.Gate) s.Capsules[id] = raw;
            return Ok();
        });

        app.MapGet("/recovery/{accountId}", (string accountId) =>
        {
            string? raw;
            lock (s.Gate) s.Capsules.TryGetValue(accountId, out raw);
            return raw is null ? Err(404, "No recovery capsule for those words.")
                : Results.Text("{\"capsule\":" + raw + "}", "application/json", Encoding.UTF8);
        });

        app.MapGet("/mail/v1/resolve", (string? address) =>
        {
            lock (s.Gate)
                return s.Resolve(address ?? "") is { } e ? Json(new JsonObject { ["account"] = StubState.AccountJson(e) }) : Err(404, "That address is not on SELTANIA.");
        });

        // ---- packets ----
        app.MapPost("/packets", async (HttpRequest req) =>
        {
            var packet = await Body(req);
            var boxes = (packet["mailboxIds"] as JsonArray ?? new JsonArray()).Select(n => n?.ToString() ?? "")
                .Append(packet["mailboxId"]?.ToString() ?? "").Append(packet["recipientId"]?.ToString() ?? "")
                .Where(b => b.Length > 0).ToHashSet(StringComparer.Ordinal);
            if ((packet["id"]?.ToString() ?? "").Length == 0 || boxes.Count == 0) return Err(400, "A packet needs an id and a mailbox.");
            var (_, at) = s.AddPacket(packet, boxes);
            return Json(new JsonObject { ["ok"] = true, ["id"] = packet["id"]!.ToString(), ["relayReceivedAt"] = at });
        });

        app.MapGet("/packets", (long? since, string? mailboxes, int? limit) =>
        {
            var boxes = (mailboxes ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var max = Math.Clamp(limit ?? 250, 1, 250);
            List<StoredPacket> page;
            lock (s.Gate) page = s.Packets.Where(p => p.At > (since ?? 0) && p.Boxes.Overlaps(boxes)).Take(max + 1).ToList();
            var packets = new JsonArray(page.Take(max).Select(p => (JsonNode?)p.Packet.DeepClone()).ToArray());
            return Json(new JsonObject { ["packets"] = packets, ["hasMore"] = page.Count > max, ["limit"] = max, ["serverTime"] = StubState.Now });
        });

        app.Map("/mesh", async ctx =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var sub = new Subscriber();
            foreach (var b in (ctx.Request.Query["mailboxes"].ToString()).Split(',', StringSplitOptions.RemoveEmptyEntries)) sub.Boxes.Add(b);
            var replay = long.TryParse(ctx.Request.Query["since"], out var since);
            lock (s.Gate)
            {
                // Replay and subscription happen under one lock, so live pushes follow the replay in stamp order.
                if (replay)
                    foreach (var p in s.Packets.Where(p => p.At > Math.Max(since, StubState.Now - 6 * 3600_000L) && p.Boxes.Overlaps(sub.Boxes)))
                        sub.Out.Writer.TryWrite(StubState.PacketFrame(p));
                s.Subscribers.Add(sub);
            }
            var aborted = ctx.RequestAborted;
            var sender = Task.Run(async () =>
            {
                await foreach (var frame in sub.Out.Reader.ReadAllAsync(aborted))
                    await ws.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, aborted);
            });
            try
            {
                var buffer = new byte[64 * 1024];
                using var message = new MemoryStream();
                while (ws.State == WebSocketState.Open)
                {
                    var r = await ws.ReceiveAsync(buffer, aborted);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    JsonObject? frame = null;
                    try { frame = JsonNode.Parse(Encoding.UTF8.GetString(message.ToArray())) as JsonObject; } catch { }
                    message.SetLength(0);
                    if (frame?["type"]?.ToString() == "client-hello")
                    {
                        lock (s.Gate) foreach (var b in (frame["mailboxes"] as JsonArray ?? new JsonArray()).Select(n => n?.ToString() ?? "").Where(b => b.Length > 0)) sub.Boxes.Add(b);
                        sub.Out.Writer.TryWrite("{\"type\":\"ready\"}");
                    }
                    else if (frame?["type"]?.ToString() == "mail-purge-threads")
                        sub.Out.Writer.TryWrite(Purge(s, frame).ToJsonString());
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
            finally
            {
                lock (s.Gate) s.Subscribers.Remove(sub);
                sub.Out.Writer.TryComplete();
                try { await sender.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
                if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
            }
        });

        // ---- internet gateway, confirm links, aliases, meetings ----
        app.MapGet("/mail/v1/policy", () => Json(new JsonObject
            { ["externalGatewayEnabled"] = true, ["externalGatewayAvailable"] = true, ["gatewayAddress"] = StubState.GatewayAddress }));

        app.MapPost("/mail/v1/external/send", async (HttpRequest req) =>
        {
            if ((await Body(req))["submission"] is not JsonObject submission) return Err(400, "The submission is missing.");
            var id = submission["id"]?.ToString() ?? "";
            lock (s.Gate)
            {
                if (id.Length > 0 && s.ExternalSubmissions.Any(x => x["id"]?.ToString() == id)) return Ok();
                s.ExternalSubmissions.Add(submission);
            }
            log.LogInformation("external submission recorded: {Id} from {Sender}", id, submission["senderAccountId"]?.ToString());
            return Json(new JsonObject { ["ok"] = true, ["id"] = id, ["status"] = "recorded" });
        });

        app.MapPost("/mail/v1/got", async (HttpRequest req) =>
        {
            var body = await Body(req);
            var token = StubState.B64Url(RandomNumberGenerator.GetBytes(18));
            body["createdAt"] = StubState.Now;
            lock (s.Gate) s.GotLinks[token] = body;
            return Json(new JsonObject { ["url"] = $"{req.Scheme}://{req.Host}/got/{token}" });
        });

        app.MapPost("/mail/v1/aliases/list", async (HttpRequest req) =>
        {
            if (AliasProver(s, await Body(req), "list") is not { } e) return Err(403, "The alias request could not be verified.");
            lock (s.Gate)
                return Json(new JsonObject
                {
                    ["aliases"] = new JsonArray(s.Aliases.Values.Where(a => a.Owner == e.AccountId).OrderBy(a => a.CreatedAt).Select(a => (JsonNode?)new JsonObject
                        { ["address"] = a.Address, ["localPart"] = a.LocalPart, ["status"] = "active", ["createdAt"] = a.CreatedAt }).ToArray()),
                    ["max"] = StubState.MaxAliases,
                });
        });

        app.MapPost("/mail/v1/aliases", async (HttpRequest req) =>
        {
            var body = await Body(req);
            var local = Lower(body["localPart"]);
            if (AliasProver(s, body, "claim") is not { } e || Lower(body["proof"]?["localPart"]) != local) return Err(403, "The alias request could not be verified.");
            lock (s.Gate)
            {
                if (s.Aliases.Values.Count(a => a.Owner == e.AccountId) >= StubState.MaxAliases) return Err(409, $"You already have {StubState.MaxAliases} aliases.");
                var problem = s.NameProblem(local);
                if (problem is not null) return Err(problem == "premium" ? 403 : 409, problem switch
                    { "premium" => "That premium address requires its one-time code.", "taken" => "That address is taken.", _ => "That address is not valid." });
                var address = local + "@" + StubState.NativeDomain;
                s.Aliases[address] = new Alias(address, local, e.AccountId, StubState.Now);
                return Json(new JsonObject { ["ok"] = true, ["address"] = address });
            }
        });

        app.MapPost("/mail/v1/aliases/{aliasAddress}", async (string aliasAddress, HttpRequest req) =>
        {
            var address = aliasAddress.Trim().ToLowerInvariant();
            var body = await Body(req);
            if (AliasProver(s, body, "release") is not { } e || Lower(body["proof"]?["aliasAddress"]) != address) return Err(403, "The alias request could not be verified.");
            lock (s.Gate)
            {
                if (!s.Aliases.TryGetValue(address, out var alias) || alias.Owner != e.AccountId) return Err(404, "That alias is not yours.");
                s.Aliases.Remove(address);
            }
            return Ok();
        });

        app.MapPost("/meet/v1/rooms", async (HttpRequest req) =>
        {
            var msg = await Body(req);
            if (msg["type"]?.ToString() != "seltania-meet-request" || s.Prover(msg, "seltania-meet-request-v1") is not { } e)
                return Err(403, "The meeting request could not be verified.");
            var payload = msg["payload"] as JsonObject ?? new JsonObject();
            var action = msg["action"]?.ToString();
            var roomId = payload["roomId"]?.ToString() ?? "";
            lock (s.Gate)
            {
                s.Rooms.TryGetValue(roomId, out var room);
                if (roomId.Length > 0 && room is null) return Err(404, "That meeting room was not found.");
                if (room is not null && room["ownerAccountId"]?.ToString() != e.AccountId) return Err(403, "That meeting room belongs to another account.");
                if (action == "cancel-room" && room is not null) { room["status"] = "cancelled"; room["updatedAt"] = StubState.Now; }
                else if (action is "create-room" or "update-room") room = SaveRoom(s, req, e, room, payload);
                else if (action != "room-state" || room is null) return Err(400, "Unknown meeting request.");
                return Json(new JsonObject { ["ok"] = true, ["room"] = PublicRoom(room) });
            }
        });

        // ---- hosted mail API ----
        app.MapPost("/mail/hosted/v1/login", async (HttpRequest req) =>
        {
            var body = await Body(req);
            lock (s.Gate)
            {
                if (!s.Hosted.TryGetValue(Lower(body["address"]), out var box)
                    || !CryptographicOperations.FixedTimeEquals(box.Hash, StubState.PasswordHash(body["password"]?.ToString() ?? "", box.Salt)))
                    return Err(401, "Wrong address or password.");
                var token = StubState.B64Url(RandomNumberGenerator.GetBytes(24));
                s.Tokens[token] = box.Address;
                var mailbox = new JsonObject { ["address"] = box.Address, ["displayName"] = box.DisplayName };
                if (box.LinkedAccountId is not null) mailbox["accountId"] = box.LinkedAccountId;
                return Json(new JsonObject { ["ok"] = true, ["token"] = token, ["mailbox"] = mailbox });
            }
        });

        app.MapPost("/mail/hosted/v1/enroll-mesh", async (HttpRequest req) =>
        {
            var body = await Body(req);
            lock (s.Gate)
            {
                if (HostedFor(s, req) is not { } box) return Err(401, "Hosted session expired. Sign in again.");
                var accountId = body["accountId"]?.ToString() ?? "";
                if (accountId.Length == 0 || body["agreementPublic"] is not JsonObject agreement || body["signingPublic"] is not JsonObject signing)
                    return Err(400, "The device identity is incomplete.");
                if (box.LinkedAccountId is not null && box.LinkedAccountId != accountId) return Err(409, "Mailbox already linked.");
                box.LinkedAccountId = accountId;
                s.Accounts[accountId] = new DirectoryEntry
                {
                    AccountId = accountId, Address = box.Address, DisplayName = box.DisplayName, MailboxId = body["mailboxId"]?.ToString() ?? "", Kind = "hosted",
                    Identity = new JsonObject { ["version"] = 1, ["agreementPublic"] = agreement.DeepClone(), ["signingPublic"] = signing.DeepClone(), ["fingerprint"] = body["fingerprint"]?.ToString() ?? "" },
                };
                s.AddressOwner[box.Address] = accountId;
                return Ok();
            }
        });

        app.MapGet("/mail/hosted/v1/messages", (string? folder, HttpRequest req) =>
        {
            lock (s.Gate)
                return HostedFor(s, req) is not { } box ? Err(401, "Hosted session expired. Sign in again.")
                    : Json(new JsonObject { ["messages"] = new JsonArray(box.Messages.Where(m => m["folder"]?.ToString() == (folder ?? "inbox")).Select(m => (JsonNode?)m.DeepClone()).ToArray()) });
        });

        app.MapPost("/mail/hosted/v1/messages/{id}/{op}", async (string id, string op, HttpRequest req) =>
        {
            var body = await Body(req);
            lock (s.Gate)
            {
                if (HostedFor(s, req) is not { } box) return Err(401, "Hosted session expired. Sign in again.");
                if (box.Messages.FirstOrDefault(m => m["id"]?.ToString() == id) is not { } m) return Err(404, "That message was not found.");
                switch (op)
                {
                    case "read": m["readAt"] = StubState.Now; break;
                    case "folder": m["folder"] = Lower(body["folder"]) is { Length: > 0 } f ? f : "inbox"; break;
                    case "delete": box.Messages.Remove(m); break;
                    default: return Err(404, "Unknown message action.");
                }
                return Ok();
            }
        });

        app.MapPost("/mail/hosted/v1/send", async (HttpRequest req) =>
        {
            var body = await Body(req);
            lock (s.Gate)
            {
                if (HostedFor(s, req) is not { } box) return Err(401, "Hosted session expired. Sign in again.");
                var to = new[] { "to", "cc", "bcc" }.SelectMany(k => body[k] as JsonArray ?? new JsonArray()).Select(n => n?.ToString() ?? "").ToList();
                if (to.All(string.IsNullOrWhiteSpace)) return Err(400, "Add at least one recipient.");
                // The client keeps its own sent copy, so none is added to the sender's sent folder.
                s.DeliverHosted(box.Address, to, body["subject"]?.ToString() ?? "", body["text"]?.ToString() ?? "", body["html"]?.ToString(), body["inReplyTo"]?.ToString(), keepSent: false);
                return Ok();
            }
        });

        app.MapPost("/mail/hosted/v1/change-password", async (HttpRequest req) =>
        {
            var body = await Body(req);
            lock (s.Gate)
            {
                if (HostedFor(s, req) is not { } box) return Err(401, "Hosted session expired. Sign in again.");
                if (!CryptographicOperations.FixedTimeEquals(box.Hash, StubState.PasswordHash(body["currentPassword"]?.ToString() ?? "", box.Salt)))
                    return Err(403, "The current password is wrong.");
                if (string.IsNullOrWhiteSpace(body["newPassword"]?.ToString())) return Err(400, "Choose a new password.");
                box.Salt = RandomNumberGenerator.GetBytes(16);
                box.Hash = StubState.PasswordHash(body["newPassword"]!.ToString(), box.Salt);
                return Ok();
            }
        });

        return app;
    }

    private static HostedBox? HostedFor(StubState s, HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        return auth.StartsWith("Bearer ") && s.Tokens.TryGetValue(auth[7..].Trim(), out var address) ? s.Hosted.GetValueOrDefault(address) : null;
    }

    /// <summary>Alias proofs: registered account, registered signing key, matching action, createdAt within ten minutes.</summary>
    private static DirectoryEntry? AliasProver(StubState s, JsonObject body, string action)
    {
        var proof = body["proof"] as JsonObject;
        var createdAt = long.TryParse(proof?["createdAt"]?.ToString(), out var c) ? c : 0;
        return proof?["type"]?.ToString() == "seltania-alias-auth" && proof["action"]?.ToString() == action
               && Math.Abs(StubState.Now - createdAt) <= 600_000 ? s.Prover(proof, "seltania-alias-v1") : null;
    }

    private static JsonObject Purge(StubState s, JsonObject m)
    {
        var result = new JsonObject { ["type"] = "mail-purge-result", ["requestId"] = m["requestId"]?.ToString() ?? "" };
        var accountId = m["accountId"]?.ToString() ?? "";
        lock (s.Gate)
        {
            if (!s.Accounts.TryGetValue(accountId, out var e) || !StubState.SameKey(e.Identity["signingPublic"], m["signingPublic"]) || !StubState.VerifyPurge(m))
            {
                result["ok"] = false;
                result["error"] = "The purge request could not be verified.";
                return result;
            }
            var threads = (m["threadIds"] as JsonArray ?? new JsonArray()).Select(n => n?.ToString() ?? "").ToHashSet();
            var packets = (m["packetIds"] as JsonArray ?? new JsonArray()).Select(n => n?.ToString() ?? "").ToHashSet();
            var purged = s.Packets.RemoveAll(p => (p.Sender == accountId || p.Boxes.Contains(accountId) || p.Boxes.Contains(e.MailboxId))
                                                  && (packets.Contains(p.Id) || (p.ThreadId.Length > 0 && threads.Contains(p.ThreadId))));
            result["ok"] = true;
            result["purged"] = purged;
        }
        return result;
    }

    private static JsonObject SaveRoom(StubState s, HttpRequest req, DirectoryEntry owner, JsonObject? room, JsonObject payload)
    {
        var now = StubState.Now;
        if (room is null)
        {
            var id = "room_" + StubState.B64Url(RandomNumberGenerator.GetBytes(12));
            room = new JsonObject
            {
                ["roomId"] = id, ["ownerAccountId"] = owner.AccountId, ["createdAt"] = now,
                ["hostToken"] = StubState.B64Url(RandomNumberGenerator.GetBytes(18)), ["guestToken"] = StubState.B64Url(RandomNumberGenerator.GetBytes(18)),
            };
            room["joinUrl"] = $"{req.Scheme}://{req.Host}/meet/{id}?t={room["guestToken"]}";
            room["hostUrl"] = $"{req.Scheme}://{req.Host}/meet/{id}?t={room["hostToken"]}";
            s.Rooms[id] = room;
        }
        foreach (var key in new[] { "eventId", "title", "ownerName", "ownerAddress", "startsAt", "endsAt", "timezone", "settings", "attendees" })
            room[key] = payload[key]?.DeepClone();
        var old = (room["invites"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToDictionary(i => i["emailHash"]!.ToString());
        var invites = new JsonArray();
        foreach (var email in (payload["attendees"] as JsonArray ?? new JsonArray()).Select(a => Lower(a?["email"])).Where(x => x.Length > 0).Distinct())
        {
            var hash = StubState.B64Url(SHA256.HashData(Encoding.UTF8.GetBytes(email))[..18]);
            invites.Add(old.TryGetValue(hash, out var inv) ? inv.DeepClone()
                : new JsonObject { ["id"] = "inv_" + StubState.B64Url(RandomNumberGenerator.GetBytes(9)), ["emailHash"] = hash, ["status"] = "needs-action", ["updatedAt"] = now });
        }
        room["invites"] = invites;
        room["status"] = "scheduled";
        room["updatedAt"] = now;
        return room;
    }

    private static JsonObject PublicRoom(JsonObject room)
    {
        var copy = room.DeepClone().AsObject();
        copy.Remove("ownerAccountId");
        return copy;
    }
}
