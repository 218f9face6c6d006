using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using System.Text.Json;
using RenteMex.Accounts;
using RenteMex.Crypto;
using RenteMex.Protocol;
using RenteMex.Vault;

namespace RenteMex.Session;

/// <summary>The live state of one account: the vault, the mesh, history imports and
/// conversation assembly.</summary>
public sealed partial class MailSession
{
    public AccountRecord Record { get; }
    public VaultStore Store { get; }
    public string Status { get; private set; } = "";
    public string? Error { get; private set; }
    public string Folder { get; set; } = "inbox";
    public string Search { get; set; } = "";
    public bool Unlocked { get; private set; } = true;
    public bool Busy { get; private set; }

    private readonly MeshClient _mesh;
    private readonly HostedClient _hosted;
    private readonly AliasClient _aliases;
    private readonly MeetingClient _meetings;
    private CancellationTokenSource? _pump;
    private bool _syncing;

    private readonly List<string> _receivedKinds = new();
    public IReadOnlyList<string> ReceivedKinds => _receivedKinds;

    private readonly List<string> _sentKinds = new();
    public IReadOnlyList<string> SentKinds => _sentKinds;

    public event EventHandler? Changed;
    public event EventHandler? StatusChanged;
    public event EventHandler<MailMessage>? NewMail;

    private PendingSend? _pending;
    private CancellationTokenSource? _undo;

    private readonly SemaphoreSlim _outboxDrain = new(1, 1);
    private readonly Dictionary<string, PairingBlob> _blobs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, JsonObject> _peers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _blobSentAt = new(StringComparer.Ordinal);

    private const int PairingBlobChunkChars = 45000;
    /// <summary>
    /// 21600000 ms is six hours.
    /// </summary>
    private const long CatchUpMs = 21600000L;

    private Mesh.MiniNodeMesh? _miniNode;
    private bool _packetsHasMore;
    private int _packetsLimit;
    private long _packetsServerTime;

    /// <summary>
    /// 30000 ms is 30 seconds, and PlacementSlopMs below is 3 seconds.
    /// </summary>
    internal const int CallRingMs = 30000;
    internal const int PlacementSlopMs = 3000;

    private JsonObject? _lastPurgeManifest;

    private readonly object _pushSeenLock = new();
    private readonly LinkedList<string> _pushSeen = new();
    private readonly List<System.Timers.Timer> _callTimers = new();
    private readonly object _purgeLock = new();
    private readonly List<string> _purgePending = new();

    public MailSession(AccountRecord record, VaultStore store)
    {
        Record = record;
        Store = store;
        _mesh = new MeshClient(record.ControlUrl);
        _hosted = new HostedClient(record.HostedApi);
        _aliases = new AliasClient(record.ControlUrl);
        _meetings = new MeetingClient(record.ControlUrl);
    }

    // Convenience over the record and vault, which are the durable copy.
    public JsonObject Profile => Store.Profile;
    public string Address => SeltaniaCrypto.Str(Profile, "address");
    public string DisplayName => string.IsNullOrWhiteSpace(SeltaniaCrypto.Str(Profile, "displayName")) ? Address : SeltaniaCrypto.Str(Profile, "displayName");
    public string AccountId => Record.AccountId;

    /// <summary>The unread threads, counted as the Unread folder lists them.</summary>
    public int UnreadCount => FolderCounts()["unread"];

    public IReadOnlyList<MailMessage> VisibleMessages
    {
        get
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            IEnumerable<MailMessage> query = Store.Messages
                .Where(m => VisibleWithFlags(m, Folder, now));
            if (!string.IsNullOrWhiteSpace(Search))
                query = query.Where(MatchesSearch);
            // The search narrows the folder's messages, and the newest is listed first. The list
            // is taken under the store's lock, as the pump imports under it.
            lock (Store) return query.OrderByDescending(m => m.CreatedAt).ToList();
        }
    }

    public IReadOnlyList<MailConversation> VisibleConversations =>
        VisibleMessages.GroupBy(m => m.ThreadKey, StringComparer.Ordinal)
            .Select(MailConversation.From)
            .OrderByDescending(c => c.SortAt)
            .ToList();

    public IReadOnlyList<MailDraft> VisibleDrafts
    {
        get
        {
            IEnumerable<MailDraft> d = Store.Drafts;
            if (!string.IsNullOrWhiteSpace(Search))
            {
                var q = Search.Trim();
                d = d.Where(x => x.Subject.Contains(q, StringComparison.OrdinalIgnoreCase)
                                 || x.To.Contains(q, StringComparison.OrdinalIgnoreCase)
                                 || x.Html.Contains(q, StringComparison.OrdinalIgnoreCase));
            }
            return d.OrderByDescending(x => x.UpdatedAt).ToList();
        }
    }

    /// <summary>The thread flags that apply to a message: by thread key, then thread id, then
    /// message id, and finally any flag entry that belongs to the same thread.</summary>
    private JsonObject? FlagsFor(MailMessage message)
    {
        if (Store.ThreadFlags.TryGetValue(message.ThreadKey, out var byKey)) return byKey;

        if (!string.IsNullOrEmpty(message.ThreadId) && Store.ThreadFlags.TryGetValue(message.ThreadId, out var byId)) return byId;
        if (Store.ThreadFlags.TryGetValue(message.Id, out var byMessage)) return byMessage;

        // The last fallback walks every flag entry, so its cost grows with the number of flagged
        // threads.
        foreach (var f in Store.ThreadFlags)
            if (SameThread(message, f.Key, f.Value)) return f.Value;

        return null;
    }

    // Placement from the thread's flags, when they are newer than the message's own.
    private bool PlacementFromFlags(MailMessage message, out bool archived, out bool trash, out string? custom)
    {
        // These are the message's own values, and they are what the caller sees whenever this
        // returns false.
        archived = message.Archived;
        trash = message.Trash;
        custom = message.CustomFolderId;
        var flags = FlagsFor(message);
        if (flags is null)
            return false;
        // Flags that carry none of the placement keys leave placement to the message.
        var hasAny = flags.ContainsKey("archive") || flags.ContainsKey("trash")
                     || flags.ContainsKey("placementAt") || flags.ContainsKey("customFolderId");
        if (!hasAny)
            return false;

        var archiveFlag = SeltaniaCrypto.Flag(flags["archive"], false);
        var trashFlag = SeltaniaCrypto.Flag(flags["trash"], false);
        var placementAt = SeltaniaCrypto.Long(flags["placementAt"], 0L);
        var updatedAt = SeltaniaCrypto.Long(flags["updatedAt"], 0L);

        // An explicit archive=false with no trash marks a move back to the inbox. Its time is the
        // later of placementAt and updatedAt, so placementAt 1000 with updatedAt 1500 competes as
        // 1500.
        var defaultPlacement = flags.ContainsKey("archive") && !archiveFlag && !trashFlag;
        if (defaultPlacement) placementAt = Math.Max(placementAt, updatedAt);

        // When this is false, the message's own archived, trash and custom values come back
        // unchanged.
        if (!PlacementWins(placementAt, message.PlacementAt, defaultPlacement))
            return false;     // a newer write on the message itself survives

        if (!flags.ContainsKey("archive") && !flags.ContainsKey("trash")
            && !flags.ContainsKey("placementAt") && !flags.ContainsKey("customFolderId"))
            return false;             // message-local data owns these fields

        archived = archiveFlag;
        trash = trashFlag;
        if (defaultPlacement)
        {
            // A "back to inbox" move sheds the custom label unless a label was set
            // at about the same time as the move.
            var keepLabel = false;
            // A label set at about the same time as the move survives it. With updatedAt 10000, a
            // newest labelAt of 9600 keeps the label and 9400 sheds it. labelAt must be a
            // non-empty object for the label to be kept at all.
            if (flags.ContainsKey("customFolderId")
                && flags["labelAt"] is JsonObject labelAt && labelAt.Count > 0
                && labelAt.Max(p => SeltaniaCrypto.Long(p.Value, 0L)) >= updatedAt - 500L)
                keepLabel = true;
            if (!keepLabel) custom = "";
        }
        else if (flags.ContainsKey("customFolderId"))
            custom = flags["customFolderId"]?.ToString() ?? custom;
        return true;
    }

    private bool EffectiveArchived(MailMessage message)
    {
        PlacementFromFlags(message, out var archived, out var trash, out _);
        // Trash overrides archive.
        return archived && !trash;
    }

    private bool EffectiveTrash(MailMessage message)
    {
        PlacementFromFlags(message, out _, out var trash, out _);
        return trash;
    }

    /// Visibility with all-device placement applied first, then the message's own flags.
    private bool VisibleWithFlags(MailMessage message, string folder, long now)
    {
        if (!PlacementFromFlags(message, out var archived, out var trash, out var custom))
            return message.VisibleIn(folder, now);

        if (folder == "drafts") return false;
        // Trash is checked first so that a trashed thread shows in no other folder.
        if (folder == "trash") return trash;
        if (trash) return false;
        if (folder == "requests") return message.Request;
        // Requests stay out of every folder except sent, scheduled and starred.
        if (message.Request && folder != "sent" && folder != "scheduled" && folder != "starred")
            return false;
        if (folder == "junk") return message.Junk;
        if (message.Junk) return false;
        if (folder == "archive") return archived;
        // Archived threads still show in starred, sent and scheduled.
        if (archived && folder is not ("starred" or "sent" or "scheduled")) return false;

        return folder switch
        {
            "starred" => message.Starred,
            "unread" => message.Unread && !message.Outgoing && message.SnoozedUntil <= now
                        && string.IsNullOrEmpty(custom),
            "scheduled" => message.Outgoing && message.Status == "scheduled",
            "sent" => message.Outgoing && message.Status != "scheduled",
            "snoozed" => message.SnoozedUntil > now,
            _ when message.SnoozedUntil > now => false,
            _ when folder.StartsWith("custom:", StringComparison.Ordinal)
                     => custom == folder[7..] || message.CustomFolderIds.Contains(folder[7..]),
            _ => !message.Outgoing && string.IsNullOrEmpty(custom),
        };
    }

    public Dictionary<string, int> FolderCounts()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var counts = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["inbox"] = 0, ["unread"] = 0, ["drafts"] = Store.Drafts.Count, ["sent"] = 0,
            ["scheduled"] = 0, ["starred"] = 0, ["snoozed"] = 0, ["archive"] = 0, ["junk"] = 0, ["trash"] = 0,
        };
        // Counted under the store's lock, as the pump imports under it.
        lock (Store) foreach (var g in Store.Messages.GroupBy(m => m.ThreadKey, StringComparer.Ordinal))
        {
            // Counts are per thread, judged as VisibleConversations lists it: a thread counts in
            // every folder that shows any of its messages, and requests is counted in none.
            bool In(string folder) => g.Any(m => VisibleWithFlags(m, folder, now));
            foreach (var folder in new[] { "trash", "junk", "archive", "snoozed", "inbox", "unread", "sent", "scheduled", "starred" })
                if (In(folder)) counts[folder]++;

            // Custom folders are counted from their stamp too -- a message
            // can carry a local filing it hasn't echoed yet.
            foreach (var fid in g.SelectMany(m =>
                     {
                         var ids = m.CustomFolderIds.ToList();
                         if (!string.IsNullOrEmpty(m.CustomFolderId)) ids.Add(m.CustomFolderId);
                         return ids;
                     })
                         .Where(s => s.Length > 0)
                         .Distinct(StringComparer.Ordinal))
            {
                var key = "custom:" + fid;
                if (In(key))
                    counts[key] = counts.GetValueOrDefault(key) + 1;
            }
        }
        return counts;
    }

    public MailConversation? Conversation(string threadId)
    {
        // Taken under the store's lock, as the pump imports under it.
        List<MailMessage> thread;
        lock (Store) thread = Store.Messages.Where(m => m.ThreadKey == threadId).ToList();
        // Returns null when no message has this thread key.
        return thread.Count == 0 ? null : MailConversation.From(thread);
    }

    public IReadOnlyList<string> FromAddresses
    {
        get
        {
            var list = new List<string>();
            // The primary address is always listed first. Active aliases follow, and any equal to
            // an earlier entry ignoring case are dropped.
            if (!string.IsNullOrEmpty(Address)) list.Add(Address);
            foreach (var a in Store.Aliases.Where(a => a.Status == "active"))
                if (!list.Contains(a.Address, StringComparer.OrdinalIgnoreCase)) list.Add(a.Address);
            return list;
        }
    }

    // ---- account creation -------------------------------------------------

    /// <summary>Register a new mesh address and open it on this device.</summary>
    public static async Task<(MailSession session, string recoveryWords)> CreateMeshAsync(
        string words, string username, string displayName, string premiumCode, string? controlUrl = null,
        CancellationToken ct = default)
    {
        var mesh = new MeshClient(controlUrl);
        var address = SeltaniaCrypto.NormalizeMailAddress(username);
        if (string.IsNullOrEmpty(address))
            throw new SeltaniaException("Choose a valid @seltania.com address.");

        var local = address.Split('@')[0];
        var status = await mesh.NameStatusAsync(local, ct);
        var available = SeltaniaCrypto.Flag(status["available"], false);
        var reason = status["reason"]?.GetValue<string>() ?? "";
        // A taken premium name goes ahead only when a code is given. The code is passed to
        // RegisterAsync.
        if (!available && !(reason == "premium" && !string.IsNullOrWhiteSpace(premiumCode)))
            throw new SeltaniaException(reason == "premium" ? "That premium address requires its one-time code." : "That address is not available.");

        var profile = SeltaniaCrypto.CreateProfile(words, address, displayName);
        await mesh.RegisterAsync(SeltaniaCrypto.CreateRegistrationPacket(profile), premiumCode, ct);
        try { await mesh.PublishRecoveryAsync(SeltaniaCrypto.CreateRecoveryCapsule(profile), ct); }
        catch { /* registration stands even if the capsule can't be stored */ }

        var session = Activate(profile, AccountKind.Mesh, mesh.ControlUrl, "", Endpoints.HostedApi);
        // The caller gets back the words in normalized form.
        return (session, SeltaniaCrypto.NormalizeRecoveryWords(words));
    }

    /// <summary>Reopen a mesh account from its recovery words, trying each account id they can
    /// derive until one opens.</summary>
    public static async Task<MailSession> RecoverMeshAsync(string words, string? controlUrl = null,
        CancellationToken ct = default)
    {
        var mesh = new MeshClient(controlUrl);
        // If no candidate opens, the last candidate's error is thrown. If there are no candidates,
        // this generic message is thrown.
        Exception failure = new SeltaniaException("Those recovery words could not open this account.");
        foreach (var candidate in SeltaniaCrypto.DeriveAccountIdCandidates(words))
        {
            try
            {
                var capsule = await mesh.RecoveryCapsuleAsync(candidate, ct);
                var opened = SeltaniaCrypto.OpenRecoveryCapsule(words, capsule);
                // The profile is registered and stored without discardBefore.
                opened.Remove("discardBefore");
                await mesh.RegisterAsync(SeltaniaCrypto.CreateRegistrationPacket(opened), "", ct);
                return Activate(opened, AccountKind.Mesh, mesh.ControlUrl, "", Endpoints.HostedApi);
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        }
        throw failure;
    }

    /// <summary>Open an existing hosted account.</summary>
    public static async Task<MailSession> OpenHostedAsync(string domain, string localPart, string password,
        string? hostedApi = null, string? controlUrl = null, CancellationToken ct = default)
    {
        // For example, " @Example.COM " becomes "example.com", and a username "Bob@x" becomes
        // "bob".
        var host = domain.Trim().ToLowerInvariant().TrimStart('@');
        var local = localPart.Trim().ToLowerInvariant().Split('@')[0];
        if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(local))
            throw new SeltaniaException("Enter the hosted domain and username.");
        var address = local + "@" + host;

        var hosted = new HostedClient(hostedApi);
        var login = await hosted.LoginAsync(address, password, ct);

        // Adopt the on-disk account when this address already has one.
        AccountRecord? existingRecord = AccountRegistry.Load().FindByAddress(address);

        JsonObject profile;
        VaultStore store;
        var haveVault = existingRecord is not null
                        && File.Exists(Path.Combine(VaultStore.RootPath, "accounts", existingRecord.AccountId, "vault.bin"));
        if (haveVault)
        {
            store = VaultStore.OpenOrCreate(existingRecord!.AccountId);
            profile = store.Profile;
            if (string.IsNullOrEmpty(SeltaniaCrypto.Str(profile, "accountId")))
                profile = SeltaniaCrypto.CreateHostedProfile(address, login["mailbox"]?["displayName"]?.ToString() ?? local);
        }
        else
        {
            var serverBox = login["mailbox"] as JsonObject;
            var serverId = serverBox?["accountId"]?.ToString() ?? "";
            // A server account id beginning with "qm" reuses an existing local folder of that
            // name.
            if (serverId.StartsWith("qm", StringComparison.Ordinal) && Directory.Exists(Path.Combine(VaultStore.RootPath, "accounts", serverId)))
            {
                store = VaultStore.OpenOrCreate(serverId);
                profile = store.Profile;
                if (string.IsNullOrEmpty(SeltaniaCrypto.Str(profile, "accountId")))
                    profile = SeltaniaCrypto.CreateHostedProfile(address, serverBox!["displayName"]?.ToString() ?? local);
            }
            else
            {
                profile = SeltaniaCrypto.CreateHostedProfile(address, serverBox?["displayName"]?.ToString() ?? local);
                store = new VaultStore(SeltaniaCrypto.Str(profile, "accountId"));
            }
        }
        // These fields are rewritten on every open, whichever vault was adopted.
        profile["address"] = address;
        profile["hosted"] = true;
        profile["hostedDomain"] = host;
        store.Profile = profile;
        store.Save();

        // This throws when the login has no token, and by then the profile has already been saved.
        var token = login["token"]!.GetValue<string>();
        // The token goes to the secret store, never into the profile.
        CredentialStore.SaveToken(SeltaniaCrypto.Str(profile, "accountId"), token);

        // Best-effort device publish: any failure but a cancel is passed over (an existing link,
        // a server error, no network). Hosted mail keeps opening offline without it.
        try { await hosted.EnrollMeshAsync(token, profile, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { }

        var session = Activate(profile, AccountKind.Hosted, controlUrl ?? Endpoints.ControlUrl, host, hosted.ApiBase);
        // The inbox and sent folders are fetched once at open. Best-effort: a failed
        // fetch must not abort opening the account, which already succeeded.
        try
        {
            await session.ImportHostedFolderAsync("inbox", ct);
            await session.ImportHostedFolderAsync("sent", ct);
        }
        catch { }
        return session;
    }

    private static MailSession Activate(JsonObject profile, AccountKind kind, string controlUrl,
                                        string hostedDomain, string hostedApi)
    {
        var accountId = SeltaniaCrypto.Str(profile, "accountId");
        // The vault is opened by accountId, and the passed profile replaces whatever it held.
        var store = VaultStore.OpenOrCreate(accountId);
        store.Profile = profile;
        store.Save();

        var record = new AccountRecord
        {
            AccountId = accountId,
            MailboxId = SeltaniaCrypto.Str(profile, "mailboxId"),
            Address = SeltaniaCrypto.Str(profile, "address"),
            DisplayName = SeltaniaCrypto.Str(profile, "displayName"),
            Kind = kind,
            ControlUrl = controlUrl,
            HostedDomain = hostedDomain,
            HostedApi = hostedApi,
            VaultPath = store.VaultPath,
            AddedAt = DateTimeOffset.UtcNow,
        };
        // Upsert replaces the registry entry for this account on every activation.
        AccountRegistry.Load().Upsert(record);
        return new MailSession(record, store);
    }

    /// <summary>Rebuild a session from a persisted record + opened vault. Null if the vault is
    /// gone (removed from disk).</summary>
    public static MailSession? Restore(AccountRecord record)
    {
        // Vault files are keyed by accountId, so the record's path is not the only place to look.
        if (!File.Exists(record.VaultPath) &&
            !File.Exists(Path.Combine(VaultStore.RootPath, "accounts", record.AccountId, "vault.bin")))
            return null;
        try
        {
            var store = VaultStore.OpenOrCreate(record.AccountId);
            // A session with no accountId is worse than no session: every cache path derives from it.
            if (string.IsNullOrEmpty(SeltaniaCrypto.Str(store.Profile, "accountId"))) return null;
            return new MailSession(record, store);
        }
        catch
        {
            return null;
        }
    }

    // ---- the pump ---------------------------------------------------------

    public void StartPump()
    {
        // This does nothing while a pump is running. StopPump clears _pump, which allows a
        // restart.
        if (_pump is not null) return;
        _pump = new CancellationTokenSource();
        var ct = _pump.Token;
        // The pump's token is set before this call, so the mini-node shares the pump's
        // cancellation.
        EnsureMeshOverlay();
        _ = Task.Run(async () =>
        {
            // The first sync and the alias refresh each run once before the loop, and their
            // failures are ignored.
            try { await SyncAsync(ct); } catch { }
            try { await RefreshAliasesAsync(ct); } catch { }
            while (!ct.IsCancellationRequested)
            {
                try { await SyncAsync(ct); }
                catch { /* one failed poll mustn't stop the pump */ }
                try { await Task.Delay(TimeSpan.FromSeconds(3), ct); }
                catch { break; }
            }
        }, ct);
    }

    public void StopPump()
    {
        _pump?.Cancel();
        _pump = null;
        var mini = _miniNode;
        _miniNode = null;
        // Disposal is not awaited. EnsureMeshOverlay can start a new node as soon as _miniNode is
        // null.
        mini?.DisposeAsync();
    }

    /// <summary>Bring the mini-node up while the app is open. Guarded so that restarting the
    /// pump for the same account does not start a second one.</summary>
    public void EnsureMeshOverlay()
    {
        if (_miniNode is not null) return;
        // The check is repeated inside the lock so that two callers racing past the first check
        // start only one node.
        lock (_miniNodeLock)
        {
            if (_miniNode is not null) return;
            StartMiniNode(_pump?.Token ?? CancellationToken.None);
        }
    }

    private readonly object _miniNodeLock = new();

    private void StartMiniNode(CancellationToken token)
    {
        try
        {
            var accountId = SeltaniaCrypto.Str(Profile, "accountId");
            var mailboxId = SeltaniaCrypto.Str(Profile, "mailboxId");
            // The surfaces this account's mail lands on, deduplicated. Computed at connect time.
            var mailboxIds = new[] { accountId, mailboxId, Store.DeviceMailboxId }
                .Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
            var miniNode = new Mesh.MiniNodeMesh(
                Record.ControlUrl,
                () => mailboxIds,
                () => Store.Cursor,
                packet =>
                {
                    // A packet already seen is not imported twice.
                    var pushedId = SeltaniaCrypto.Str(packet, "id");
                    // Packets without an id skip this check and are imported each time they
                    // arrive.
                    if (pushedId.Length > 0 && !TryMarkPushSeen(pushedId)) return;
                    try { ImportPushedPacket(packet); }
                    catch { /* a malformed push must not kill the socket */ }
                });
            miniNode.Start();
            _miniNode = miniNode;
        }
        catch { /* unsupported platform or resource limit */ }
    }

    private void ImportPushedPacket(JsonObject packet)
    {
        var receivedAt = PacketRelayReceivedAt(packet);
        var seen = Store.SeenOperations;
        MailMessage? arrived = null;
        // Import, cursor update and save happen as one step with respect to other code that locks
        // the store.
        lock (Store)
        {
            var before = Store.Messages.Count;
            ImportPacket(packet, seen);
            if (Store.Messages.Count > before) arrived = Store.Messages[^1];
            // The cursor only ever moves forward.
            if (receivedAt > Store.Cursor) Store.Cursor = receivedAt;
            Store.Save();
        }
        // Listeners are notified after the lock is released; a pushed arrival is new mail as a
        // polled one is.
        Raise();
        if (arrived is { Unread: true, Outgoing: false }) NewMail?.Invoke(this, arrived);
    }

    public Mesh.MiniNodeMesh? MiniNode => _miniNode;

    /// <summary>Catch up at open: announce a newly joined device, drain the outbox once and run
    /// a catch-up sync.</summary>
    public async Task CatchUpAsync(CancellationToken ct = default)
    {
        // LastJoinedAt is reset before MaybeAnnounceJoin runs.
        Store.LastJoinedAt = 0;

        // An empty vault is a genuinely new local profile, not simply this process starting
        // over an existing one.
        if (Store.Messages.Count == 0)
            Store.DeviceCreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        MaybeAnnounceJoin();

        // An outbox failure does not stop catch-up, but a sync failure propagates to the caller.
        try { await ProcessOutboxAsync(ct); } catch { }

        await SyncAsync(ct, true);
    }

    public async Task SyncAsync(CancellationToken ct = default)
    {
        await SyncAsync(ct, false);
    }
}
