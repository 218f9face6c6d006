/*
 * Delivers incoming packets to one callback from two sources. One is a WebSocket session to a
 * control node, rebuilt after every failure with a growing delay. The other is length-prefixed
 * JSON over TCP from same-network peers found through UDP beacons. Both paths pass each packet id
 * through one shared list of recent ids, so a packet that arrives both ways reaches the callback
 * once. Nothing runs until Start is called, and DisposeAsync cancels the shared token and closes
 * the LAN sockets. The mailbox list and the since cursor are read from the supplied delegates on
 * each connect or beacon, so changes apply without a restart.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenteMex.Mesh;

/// <summary>
/// Embedded mini node client: keeps a reconnecting WebSocket session to the control
/// node for packet delivery, and exchanges packets directly with devices on the
/// same network over TCP.
/// </summary>
public sealed class MiniNodeMesh : IAsyncDisposable
{
    public const int LanBeaconPort = 45119;
    public const string LanMagic = "SELTANIA-MINI";
    /// <summary>
    /// This is the upper bound for one packet. A WebSocket message that grows past it is discarded,
    /// and a LAN frame that declares more closes the connection.
    /// </summary>
    private const int MaxPacketBytes = 8 * 1024 * 1024;
    private const int ReceiveChunkBytes = 64 * 1024;
    /// <summary>
    /// Number of recent packet ids kept for de-duplication; older ids fall off the front.
    /// </summary>
    private const int DedupeCapacity = 512;
    /// <summary>
    /// Indexed by consecutive failures: 2s after the first, then 5s, 10s and 30s, then 60s for
    /// every later try.
    /// </summary>
    private static readonly TimeSpan[] BackoffSchedule =
    {
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60)
    };

    private readonly string _controlUrl;
    /// <summary>
    /// Called on every connect, hello and beacon rather than cached, so the current mailbox list is
    /// always what gets sent.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _routingBoxes;
    private readonly Func<long> _sinceCursor;
    private readonly Action<JsonObject> _onPacket;
    private readonly LanRelayListener _lan;
    private readonly ConcurrentQueue<string> _log = new();
    private readonly object _seenLock = new();
    /// <summary>
    /// Ordered oldest to newest and guarded by _seenLock, because cloud frames and LAN peers are
    /// handled on different tasks.
    /// </summary>
    private readonly LinkedList<string> _seen = new();
    private CancellationTokenSource? _cts;
    private Task? _cloudLoop;
    private long _reconnects;
    private long _receivedFromCloud;
    private long _receivedFromLan;
    private long _relayedOverLan;

    public MiniNodeMesh(string controlUrl, Func<IReadOnlyList<string>> routingBoxes, Func<long> sinceCursor, Action<JsonObject> onPacket)
    {
        // Trailing slashes are dropped so BuildWsUri can append "/mesh" without doubling the
        // separator.
        _controlUrl = controlUrl.TrimEnd('/');
        _routingBoxes = routingBoxes;
        _sinceCursor = sinceCursor;
        _onPacket = onPacket;
        _lan = new LanRelayListener(this);
    }

    public bool CloudReady { get; private set; }
    public bool LanReady => _lan.Listening;
    public long Reconnects => Interlocked.Read(ref _reconnects);
    public long ReceivedFromCloud => Interlocked.Read(ref _receivedFromCloud);
    public long ReceivedFromLan => Interlocked.Read(ref _receivedFromLan);
    public long RelayedOverLan => Interlocked.Read(ref _relayedOverLan);
    public IReadOnlyList<string> LogLines
    {
        get
        {
            // Reading drains the queue, so each line is returned once and a second read right
            // after returns an empty list.
            var list = new List<string>();
            while (_log.TryDequeue(out var line)) list.Add(line);
            return list;
        }
    }

    internal void Note(string line)
    {
        // The prefix is Unix milliseconds padded to 13 digits, so lines sort as text in time
        // order. The queue is then trimmed to the newest 64 lines.
        _log.Enqueue(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString("D13") + " " + line);
        while (_log.Count > 64) _log.TryDequeue(out _);
    }

    public void Start()
    {
        // A second call is ignored while a token source exists; DisposeAsync clears it.
        if (_cts != null) return;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // The LAN start is fire-and-forget, so its failures show only in the log and in LanReady.
        _ = Task.Run(() => _lan.StartAsync(token), token);
        _cloudLoop = Task.Run(() => CloudLoopAsync(token), token);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the loop's delay and receive calls, then the loop gets up to
        // three seconds to finish. A timeout or fault while waiting is swallowed so the LAN
        // sockets are still closed.
        _cts?.Cancel();
        try { if (_cloudLoop != null) await _cloudLoop.WaitAsync(TimeSpan.FromSeconds(3)); } catch { }
        await _lan.DisposeAsync();
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>
    /// Runs until cancellation. A session that returns normally (close frame, idle timeout) resets
    /// the backoff, so the next try waits 2s. Thrown errors keep counting: three failures in a row
    /// wait 2s, 5s, then 10s. Reconnects counts every pass, not only failures.
    /// </summary>
    private async Task CloudLoopAsync(CancellationToken token)
    {
        var attempt = 0;
        while (!token.IsCancellationRequested)
        {
            try
            {
                await CloudSessionAsync(token);
                attempt = 0;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only shutdown leaves the loop. A cancellation from the session's own ten-minute
                // timer during connect is not matched here and is retried like any error.
                break;
            }
            catch (Exception ex)
            {
                CloudReady = false;
                Note("mesh error " + ex.GetType().Name + ": " + Truncate(ex.Message));
            }

            var delay = BackoffSchedule[Math.Min(attempt, BackoffSchedule.Length - 1)];
            attempt++; // never give up: keep retrying every ≤60s
            Interlocked.Increment(ref _reconnects);
            try { await Task.Delay(delay, token); } catch { break; }
        }
    }

    /// <summary>
    /// Covers one connection's lifetime: connect, send the hello, then read frames until the node
    /// closes, the socket leaves Open, or ten minutes pass with no frame.
    /// </summary>
    private async Task CloudSessionAsync(CancellationToken token)
    {
        var uri = BuildWsUri();
        using var ws = new ClientWebSocket();
        // The timer also bounds the connect and hello. The linked source lets either shutdown or
        // this timer cancel each call.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, timeout.Token);
        await ws.ConnectAsync(uri, linked.Token);
        // The same filtered mailbox list goes under all three keys.
        await SendJsonAsync(ws, new JsonObject
        {
            ["type"] = "client-hello",
            ["mailboxes"] = ToJsonArray(_routingBoxes()),
            ["publish"] = ToJsonArray(_routingBoxes()),
            ["watch"] = ToJsonArray(_routingBoxes())
        }, linked.Token);
        // Set only after the hello is sent. It is cleared when the read loop ends or when
        // CloudLoopAsync catches an error.
        CloudReady = true;
        Note("mesh connected");
        var buffer = new byte[ReceiveChunkBytes];
        var message = new MemoryStream();
        while (ws.State == WebSocketState.Open && !linked.IsCancellationRequested)
        {
            WebSocketReceiveResult result;
            try
            {
                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), linked.Token);
                // Traffic restarts the ten idle minutes, so only a quiet session times out.
                timeout.CancelAfter(TimeSpan.FromMinutes(10));
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // The outer token is still live, so the cancel came from the idle timer; leaving
                // the read loop lets CloudLoopAsync reconnect.
                Note("mesh idle timeout, reconnecting");
                break;
            }
            if (result.MessageType == WebSocketMessageType.Close)
            {
                Note("mesh closed by node");
                break;
            }
            // A message may arrive in several chunks of up to 64 KiB; they are joined here until
            // EndOfMessage.
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
            {
                // Partial content past 8 MiB is dropped instead of being kept in memory.
                if (message.Length > MaxPacketBytes) message.SetLength(0);
                continue;
            }
            // Text and binary messages are both decoded as UTF-8 JSON.
            var text = Encoding.UTF8.GetString(message.ToArray());
            message.SetLength(0);
            HandleNodeFrame(text);
        }
        CloudReady = false;
    }

    /// <summary>
    /// Mailboxes a and b with an https control URL give a wss address with path /mesh and query
    /// since=&lt;cursor&gt;&amp;mailboxes=a%2Cb&amp;for=a&amp;includeDeviceSync=1. With no
    /// mailboxes, both mailboxes and for are empty.
    /// </summary>
    private Uri BuildWsUri()
    {
        var baseUri = new Uri(_controlUrl + "/mesh");
        var scheme = baseUri.Scheme == "https" ? "wss" : "ws";
        var boxes = ToJsonArray(_routingBoxes());
        var values = boxes.Select(n => n?.ToString() ?? "").ToArray();
        var query = $"since={_sinceCursor()}&mailboxes={Uri.EscapeDataString(string.Join(",", values))}&for={Uri.EscapeDataString(values.FirstOrDefault() ?? "")}&includeDeviceSync=1";
        // Authority keeps any explicit port from the control URL.
        return new Uri($"{scheme}://{baseUri.Authority}{baseUri.PathAndQuery}?{query}");
    }

    /// <summary>
    /// Malformed JSON is ignored. Valid JSON that is not an object becomes an empty object, which
    /// matches no type, and unknown types are ignored too.
    /// </summary>
    private void HandleNodeFrame(string text)
    {
        JsonObject frame;
        try { frame = JsonNode.Parse(text) as JsonObject ?? new JsonObject(); }
        catch { return; }
        switch (frame["type"]?.ToString())
        {
            case "packet":
            case "ephemeral":
                if (frame["packet"] is JsonObject packet)
                {
                    // Recorded like a LAN packet, so the same packet relayed over the LAN later is dropped.
                    var id = packet["id"]?.ToString() ?? "";
                    // Packets without an id skip de-duplication and are always delivered.
                    if (id.Length > 0 && !MarkSeenIfNew(id)) break;
                    Interlocked.Increment(ref _receivedFromCloud);
                    _onPacket(packet);
                }
                break;
            case "ready":
                Note("mesh handshake complete");
                break;
            case "error":
                Note("node error " + Truncate(frame["error"]?.ToString()));
                break;
        }
    }

    /// <summary>
    /// Drops null and empty names and repeats, keeping the first 64 in input order.
    /// </summary>
    private static JsonArray ToJsonArray(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var value in values.Where(v => !string.IsNullOrEmpty(v)).Distinct().Take(64)) array.Add(value);
        return array;
    }

    private static async Task SendJsonAsync(ClientWebSocket ws, JsonObject body, CancellationToken token)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token);
    }

    /// <summary>
    /// Caps log text at 120 characters; null gives an empty string.
    /// </summary>
    private static string Truncate(string? value)
        => string.IsNullOrEmpty(value) ? "" : (value.Length > 120 ? value[..120] : value);

    /// <summary>
    /// Returns true the first time an id is seen. A repeat returns false and moves the id to the
    /// newest end, so an id that keeps arriving stays remembered. With 512 ids held, adding a new
    /// one evicts the oldest, so a repeat that comes after 512 newer ids is delivered again.
    /// </summary>
    internal bool MarkSeenIfNew(string packetId)
    {
        lock (_seenLock)
        {
            if (_seen.Remove(packetId)) { _seen.AddLast(packetId); return false; }
            if (_seen.Count >= DedupeCapacity) _seen.RemoveFirst();
            _seen.AddLast(packetId);
            return true;
        }
    }

    internal void OnLanPacket(JsonObject packet)
    {
        var id = packet["id"]?.ToString() ?? "";
        if (id.Length > 0 && !MarkSeenIfNew(id)) return; // already received via cloud or LAN
        Interlocked.Increment(ref _receivedFromLan);
        Note("lan packet accepted " + Truncate(id));
        _onPacket(packet);
    }

    internal void NoteLanRelay() => Interlocked.Increment(ref _relayedOverLan);

    /// <summary>
    /// Returns false when no peer has announced this account, or when the connection or write
    /// fails.
    /// </summary>
    public Task<bool> TrySendViaLanAsync(string account, JsonObject packet)
        => _lan.RelayToLanPeersAsync(account, packet);

    internal LanRelayListener LanForTests => _lan;

    /// <summary>
    /// Same-network TCP relay primitive: length-prefixed JSON frames on a
    /// LAN listener.
    /// </summary>
    internal sealed class LanRelayListener : IAsyncDisposable
    {
        private readonly MiniNodeMesh _owner;
        private TcpListener? _listener;
        private UdpClient? _beacon;
        private int _port;
        private string _deviceId = "";
        /// <summary>
        /// Keyed by account with one peer each, so a later beacon for the same account replaces
        /// host and port. Both maps are guarded by locking _peerPorts.
        /// </summary>
        private readonly Dictionary<string, int> _peerPorts = new(StringComparer.Ordinal);
        private readonly Dictionary<string, IPAddress> _peerHosts = new(StringComparer.Ordinal);

        public LanRelayListener(MiniNodeMesh owner) => _owner = owner;

        public bool Listening => _listener != null;
        public int Port => _port;

        /// <summary>
        /// Binds TCP to port 0 so the system picks a free port, which the beacon then advertises.
        /// The device id is 12 hex characters of a new GUID, or empty when there are no mailboxes;
        /// peers ignore beacons with an empty device id. Any failure leaves Listening false.
        /// </summary>
        public async Task StartAsync(CancellationToken token)
        {
            try
            {
                _deviceId = _owner._routingBoxes().Count > 0 ? Guid.NewGuid().ToString("N")[..12] : "";
                _listener = new TcpListener(IPAddress.Any, 0);
                _listener.Start();
                _port = ((IPEndPoint)_listener.LocalEndpoint).Port;
                _owner.Note($"lan listening on {_port}");
                _ = Task.Run(() => AcceptLoopAsync(token), token);
                _ = Task.Run(() => BeaconLoopAsync(token), token);
            }
            catch (Exception ex)
            {
                _owner.Note("lan unavailable: " + Truncate(ex.Message));
                _listener = null;
            }
            await Task.CompletedTask;
        }

        private async Task AcceptLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested && _listener != null)
            {
                TcpClient client;
                try
                {
                    // Stopping the listener makes this throw, which ends the loop.
                    client = await _listener.AcceptTcpClientAsync(token);
                }
                catch
                {
                    break;
                }
                // Each peer is served on its own task, so a slow peer does not hold up new
                // accepts.
                _ = Task.Run(() => ServePeerAsync(client, token), token);
            }
        }

        /// <summary>
        /// One connection can carry many frames. Each is a 4-byte length in this machine's byte
        /// order (BitConverter), then that many bytes of UTF-8 JSON. A length below 2 or above 8
        /// MiB, end of stream, or JSON that fails to parse closes the connection. Frames of another
        /// type are skipped.
        /// </summary>
        private async Task ServePeerAsync(TcpClient client, CancellationToken token)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var lengthBuffer = new byte[4];
                    while (!token.IsCancellationRequested)
                    {
                        if (!await ReadExactlyAsync(stream, lengthBuffer, token)) break;
                        var length = BitConverter.ToInt32(lengthBuffer, 0);
                        if (length is < 2 or > MaxPacketBytes) break;
                        var payload = new byte[length];
                        if (!await ReadExactlyAsync(stream, payload, token)) break;
                        var frame = JsonNode.Parse(Encoding.UTF8.GetString(payload)) as JsonObject;
                        if (frame?["type"]?.ToString() != "qe-lan-packet") continue;
                        if (frame["packet"] is JsonObject packet)
                        {
                            _owner.OnLanPacket(packet);
                        }
                    }
                }
                catch
                {
                    // peer disconnected; normal
                }
            }
        }

        /// <summary>
        /// Loops because one read can return fewer bytes than asked. Returns false if the stream
        /// ends before the buffer is full.
        /// </summary>
        private static async Task<bool> ReadExactlyAsync(NetworkStream stream, byte[] buffer, CancellationToken token)
        {
            var read = 0;
            while (read < buffer.Length)
            {
                var n = await stream.ReadAsync(buffer.AsMemory(read, buffer.Length - read), token);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        // UDP discovery beacon so devices on the same network learn each other's relay port.
        private async Task BeaconLoopAsync(CancellationToken token)
        {
            try
            {
                // ReuseAddress is set before Bind so more than one process on this host can bind
                // the beacon port.
                _beacon = new UdpClient();
                _beacon.Client.SetSocketOption(SocketOptionLevel.Socket,
                    SocketOptionName.ReuseAddress, true);
                _beacon.Client.Bind(new IPEndPoint(IPAddress.Any, LanBeaconPort));
                _beacon.EnableBroadcast = true;
            }
            catch (SocketException ex)
            {
                _owner.Note("lan beacon unavailable: " + Truncate(ex.Message));
                _beacon?.Dispose();
                _beacon = null;
            }
            // Receiving runs beside the send loop. If binding failed, the loop still wakes every
            // 15 seconds but sends nothing.
            var receive = _beacon != null ? Task.Run(() => BeaconReceiveAsync(token)) : Task.CompletedTask;
            while (!token.IsCancellationRequested)
            {
                if (_beacon != null)
                {
                    try
                    {
                        var boxes = _owner._routingBoxes();
                        // Only the first mailbox is announced as this device's account.
                        var account = boxes.Count > 0 ? boxes[0] : "";
                        var beacon = Encoding.UTF8.GetBytes(new JsonObject
                        {
                            ["magic"] = LanMagic,
                            ["device"] = _deviceId,
                            ["account"] = account,
                            ["port"] = _port
                        }.ToJsonString());
                        foreach (var addr in BroadcastAddresses())
                            await _beacon.SendAsync(beacon, beacon.Length, addr, LanBeaconPort);
                        // The loopback copy lets other instances on the same machine find this
                        // one.
                        await _beacon.SendAsync(beacon, beacon.Length, "127.0.0.1", LanBeaconPort);
                    }
                    catch
                    {
                    }
                }
                try { await Task.Delay(TimeSpan.FromSeconds(15), token); } catch { break; }
            }
            // Gives the receive task up to two seconds to notice cancellation before returning.
            try { receive.Wait(TimeSpan.FromSeconds(2)); } catch { }
        }

        private async Task BeaconReceiveAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested && _beacon != null)
            {
                try
                {
                    var result = await _beacon.ReceiveAsync(token);
                    HandleBeacon(result.Buffer, result.RemoteEndPoint.Address);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Ignores non-JSON data, other magic values, an empty device id, and ports outside
        /// 1–65535. It also skips this device's own beacons, which come back through broadcast and
        /// loopback.
        /// </summary>
        private void HandleBeacon(byte[] buffer, IPAddress sender)
        {
            JsonObject frame;
            try { frame = JsonNode.Parse(Encoding.UTF8.GetString(buffer)) as JsonObject ?? new JsonObject(); }
            catch { return; }
            if (frame["magic"]?.ToString() != LanMagic) return;
            var deviceId = frame["device"]?.ToString() ?? "";
            if (deviceId.Length == 0 || deviceId == _deviceId) return;
            var port = (int)Crypto.SeltaniaCrypto.Long(frame["port"]);
            if (port <= 0 || port > 65535) return;
            var account = frame["account"]?.ToString() ?? "";
            RegisterPeer(account, sender, port);
        }

        private static IEnumerable<string> BroadcastAddresses()
        {
            // RENTEMEX_LAN_BROADCAST=0 keeps the beacon on this machine (it always goes to 127.0.0.1 too).
            if (Environment.GetEnvironmentVariable("RENTEMEX_LAN_BROADCAST") == "0") yield break;
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up ||
                    ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    continue;
                foreach (var addr in ni.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork || addr.IPv4Mask == null)
                        continue;
                    var ip = addr.Address.GetAddressBytes();
                    var mask = addr.IPv4Mask.GetAddressBytes();
                    for (var i = 0; i < 4; i++) ip[i] |= (byte)~mask[i];
                    yield return new IPAddress(ip).ToString();
                }
            }
        }

        /// <summary>Registers a learned LAN path: packets for <paramref name="account"/> are sent to this peer directly.</summary>
        public void RegisterPeer(string account, IPAddress host, int port)
        {
            // Beacons without an account are not registered.
            if (string.IsNullOrEmpty(account)) return;
            lock (_peerPorts) { _peerPorts[account] = port; _peerHosts[account] = host; }
            // Logs at most the first 10 characters of the account.
            _owner.Note($"lan peer {account[..Math.Min(10, account.Length)]}… at {host}:{port}");
        }

        public async Task<bool> RelayToLanPeersAsync(string account, JsonObject packet)
        {
            int port;
            IPAddress host;
            lock (_peerPorts)
            {
                if (!_peerPorts.TryGetValue(account, out port) || !_peerHosts.TryGetValue(account, out host!))
                {
                    return false;
                }
            }
            try
            {
                // Opens a fresh connection per packet, closed when the method returns; connect and
                // both writes must finish within three seconds.
                using var client = new TcpClient();
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await client.ConnectAsync(host, port, cts.Token);
                var stream = client.GetStream();
                // The clone keeps the caller's node free of a new parent, since a JsonNode can
                // belong to only one parent at a time.
                var payload = Encoding.UTF8.GetBytes(new JsonObject
                {
                    ["type"] = "qe-lan-packet",
                    ["packet"] = packet.DeepClone()
                }.ToJsonString());
                var lengthPrefix = BitConverter.GetBytes(payload.Length);
                await stream.WriteAsync(lengthPrefix, cts.Token);
                await stream.WriteAsync(payload, cts.Token);
                _owner.NoteLanRelay();
                // True means the bytes were written, not that the peer parsed or delivered them.
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Stopping the listener and disposing the UDP client end the accept and beacon receive
        /// loops.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            _listener?.Stop();
            _listener = null;
            _beacon?.Dispose();
            _beacon = null;
            await Task.CompletedTask;
        }
    }
}
