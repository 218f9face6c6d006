/*
 * Pulls relay packets into the local mailbox store and applies the user's mailbox changes: read
 * state, snooze, mute, star, moves, labels, folders, deletion and aliases. SyncAsync fetches
 * packets newer than a cursor, imports each one under a lock on Store, advances the cursor, drains
 * the outbox, saves, and then sets Status or Error and raises change events. Most mutators change
 * messages in Store, call Store.Save, queue a sync operation through QueueThreadSync or QueueSync,
 * and then call Raise or RaiseStatus. On hosted accounts they also start fire-and-forget calls on
 * _hosted using the stored token. Static helpers derive the relay cursor from packet timestamps.
 */
using System.Text.Json.Nodes;
using RenteMex.Accounts;
using RenteMex.Crypto;
using RenteMex.Protocol;
using RenteMex.Vault;

namespace RenteMex.Session;

public sealed partial class MailSession
{
    /// <summary>
    /// A second call made while a sync is running returns at once rather than waiting. The finally
    /// block clears _syncing, so a failed sync does not block later ones.
    /// </summary>
    private async Task SyncAsync(CancellationToken ct, bool catchUp)
    {
        if (_syncing) return;
        _syncing = true;
        try
        {
            EnsureMeshOverlay();
            AutoPurgeTrash();
            var accountId = Profile.Str("accountId");
            var mailboxId = Profile.Str("mailboxId");
            var windowSince = LiveFloor();
            // The request starts from the later of the stored cursor and the live window floor.
            // For example, cursor 5,000 with floor 9,000 requests from 9,000, while cursor 12,000
            // requests from 12,000.
            var since = PacketsSince(Store.Cursor, windowSince, catchUp);
            // Empty ids are dropped before joining. For example, with no device mailbox id the
            // query is "mailboxId,accountId" rather than containing an empty entry.
            var mailboxIds = string.Join(",", new[] { mailboxId, Store.DeviceMailboxId, accountId }
                .Where(s => !string.IsNullOrEmpty(s)));
            var response = await _mesh.PacketsAsync(since, mailboxIds, accountId, ct);
            // A missing or non-array "packets" value becomes an empty array, so the loop does
            // nothing and the status reads "Up to date".
            var packets = response["packets"] as JsonArray ?? [];
            _packetsHasMore = SeltaniaCrypto.Flag(response["hasMore"], false);
            _packetsLimit = (int)SeltaniaCrypto.Long(response["limit"], 0L);
            _packetsServerTime = SeltaniaCrypto.Long(response["serverTime"], 0L);
            // Computed over every packet, including ones skipped below as already pushed or
            // failing import, so the cursor still moves past them.
            var maxRelay = MaxRelayReceivedAt(packets);
            // Starting from since means the new cursor can never fall below the value just
            // requested.
            var max = since;
            var seen = Store.SeenOperations;
            var arrived = new List<MailMessage>();
            var imported = 0;
            foreach (var packet in packets.OfType<JsonObject>())
            {
                var relayAt = PacketRelayReceivedAt(packet);
                if (relayAt > max) max = relayAt;
                // A packet the /mesh socket already pushed is not imported a second time.
                if (packet.Str("id") is { Length: > 0 } packetId && !TryMarkPushSeen(packetId)) continue;
                // ImportPacket reports nothing back, so these snapshots of counts and the flag
                // signature are how the loop tells whether a packet changed anything.
                var beforeMessages = Store.Messages.Count;
                var beforeFolders = Store.Folders.Count;
                var beforeContacts = Store.Contacts.Count;
                var beforeFlags = FlagSignature();
                try
                {
                    var kind = packet.Str("kind");
                    // Recorded before the import, so the kind of a packet whose import throws is
                    // still logged.
                    if (kind.Length > 0) _receivedKinds.Add($"{kind}@{relayAt}");
                    // Locked as a pushed import is, so the two never import into the store at once.
                    lock (Store) ImportPacket(packet, seen);
                }
                catch { /* skip bad packet */ }
                // A grown message list is taken to mean the newest message sits at the end. Only
                // that last message is announced, and imported counts packets that changed
                // something, not individual messages.
                if (Store.Messages.Count > beforeMessages)
                {
                    imported++;
                    arrived.Add(Store.Messages[^1]);
                }
                else if (Store.Folders.Count != beforeFolders
                    || Store.Contacts.Count != beforeContacts
                    || beforeFlags != FlagSignature())
                    imported++;
            }
            // Both values cover the same packets, but max also includes since, so the stored
            // cursor is the larger of the request start and the newest relay timestamp.
            Store.Cursor = Math.Max(max, maxRelay);
            MaybeAnnounceJoin();
            // An outbox failure is swallowed so that Store.Save below still persists the imported
            // packets and the new cursor.
            try { await ProcessOutboxAsync(ct); } catch { /* retry later */ }
            Store.Save();
            imported += SeedContactsFromMailbox();
            if (Record.Kind == AccountKind.Hosted)
            {
                // Pick up mail filed into the hosted inbox/sent folders, regardless
                // of the relay mesh.
                try { imported += await ImportHostedFolderAsync("inbox", ct); imported += await ImportHostedFolderAsync("sent", ct); }
                catch { /* hosted refresh is best-effort */ }
            }
            // For example, 3 packets with 2 changes, more pending and 40 messages gives "Synced 3
            // packets, 2 new · older history remains · 40 messages".
            var newStatus = packets.Count == 0
                ? $"Up to date · {Store.Messages.Count} messages"
                : _packetsHasMore
                    ? $"Synced {packets.Count} packets, {imported} new · older history remains · {Store.Messages.Count} messages"
                    : $"Synced {packets.Count} packets, {imported} new · {Store.Messages.Count} messages";
            // Only refresh the UI when something actually changed.
            var changed = imported > 0 || arrived.Count > 0;
            // A previously shown error also counts as a status change, so clearing it notifies
            // listeners even when the text is the same.
            var statusChanged = Status != newStatus || Error != null;
            Status = newStatus;
            Error = null;
            // Raise is used for content changes and RaiseStatus for a status-only change; if
            // neither happened, no event fires.
            if (changed) Raise();
            else if (statusChanged) RaiseStatus();
            // Only unread incoming messages from relay packets are announced. Mail added by hosted
            // folder imports never enters arrived.
            foreach (var msg in arrived.Where(m => m.Unread && !m.Outgoing))
                NewMail?.Invoke(this, msg);
        }
        catch (Exception ex)
        {
            // Never leave the mailbox blank after a failed sync — re-open the window.
            if (Store.Cursor < LiveFloor()) { Store.Cursor = LiveFloor(); Store.Save(); }
            var friendly = ex.Message.Contains("Timeout", StringComparison.OrdinalIgnoreCase)
                || ex.Message.Contains("did not respond", StringComparison.OrdinalIgnoreCase)
                ? "Sync timed out — retrying recent mail." : ex.Message;
            // If the same error is already showing with an empty status, nothing changes, so no
            // event is raised.
            if (Error == friendly && Status.Length == 0) return;
            Error = friendly;
            Status = "";
            RaiseStatus();
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>
    /// The floor is the current UTC time in milliseconds minus CatchUpMs, and it is recomputed on
    /// every call.
    /// </summary>
    private static long LiveFloor() =>
        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - CatchUpMs;

    public bool PacketsHasMore => _packetsHasMore;
    public int PacketsLimit => _packetsLimit;
    public long PacketsServerTime => _packetsServerTime;

    /// <summary>
    /// relayReceivedAt is milliseconds and is the authoritative relay cursor.
    /// Falls back to receivedAt / received_at when relayReceivedAt is missing.
    /// </summary>
    public static long PacketRelayReceivedAt(JsonObject packet)
    {
        // The fields are tried in order, and each one is used only when the one before it is
        // missing or not positive. For example, relayReceivedAt 0 and receivedAt 1,700 give 1,700.
        // If all of them are missing or negative, the result is 0.
        if (packet == null) return 0;
        var ms = SeltaniaCrypto.Long(packet["relayReceivedAt"], 0L);
        if (ms <= 0) ms = SeltaniaCrypto.Long(packet["receivedAt"], 0L);
        if (ms <= 0) ms = SeltaniaCrypto.Long(packet["received_at"], 0L);
        if (ms <= 0) return 0;
        return ms;
    }

    /// <summary>
    /// Returns 0 for a null or empty array, or when no packet carries a positive timestamp.
    /// </summary>
    public static long MaxRelayReceivedAt(JsonArray packets)
    {
        long max = 0;
        if (packets == null) return 0;
        foreach (var packet in packets.OfType<JsonObject>())
        {
            var relayAt = PacketRelayReceivedAt(packet);
            if (relayAt > max) max = relayAt;
        }
        return max;
    }

    /// <summary>
    /// Negative window values are treated as 0. For example, a cursor of 0 and a window of -5
    /// return 0.
    /// </summary>
    public static long PacketsSince(long storedCursor, long windowSince, bool catchUp = false)
    {
        // Only the server's receive cursor may advance us — never packet dates
        // or this client's own send timestamps, or we would skip inbound mail.
        var window = windowSince > 0 ? windowSince : 0;
        if (storedCursor > window) return storedCursor;
        return window > 0 ? window : 0;
    }

    /// <summary>
    /// Server aliases take locally stored display names, looked up by the address exactly as the
    /// server returned it.
    /// </summary>
    public async Task RefreshAliasesAsync(CancellationToken ct = default)
    {
        var aliases = (await _aliases.ListAsync(Profile, ct)).Aliases;
        foreach (var a in aliases)
            if (Store.Settings.AliasProfiles.TryGetValue(a.Address, out var profile))
                a.DisplayName = profile.DisplayName;
        // The comparison is position by position, so the same aliases in a new order also count as
        // a change and raise an event.
        var changed = Store.Aliases.Count != aliases.Count ||
                      Store.Aliases.Zip(aliases).Any(pair =>
                          pair.First.Address != pair.Second.Address ||
                          pair.First.Status != pair.Second.Status ||
                          pair.First.DisplayName != pair.Second.DisplayName);
        // The list is replaced and saved even when unchanged; only the Raise depends on a change.
        Store.Aliases = aliases;
        Store.Save();
        if (changed) Raise();
    }

    /// <summary>Claims an alias for the signed-in account.</summary>
    public async Task ClaimAliasAsync(string localPart, CancellationToken ct = default)
    {
        // The local part is trimmed and lowercased before the claim, and the list is re-read from
        // the server afterwards rather than updated locally.
        await _aliases.ClaimAsync(Profile, localPart.Trim().ToLowerInvariant(), ct);
        await RefreshAliasesAsync(ct);
    }

    /// <summary>Releases an alias.</summary>
    public async Task ReleaseAliasAsync(string aliasAddress, CancellationToken ct = default)
    {
        // The address is passed exactly as given, without the normalization the claim applies.
        await _aliases.ReleaseAsync(Profile, aliasAddress, ct);
        await RefreshAliasesAsync(ct);
    }

    public async Task SetAliasDisplayNameAsync(string address, string displayName, CancellationToken ct = default)
    {
        // Profiles are keyed by the trimmed, lowercased address, so "Me@X " and "me@x" share one
        // entry.
        var key = address.Trim().ToLowerInvariant();
        Store.Settings.AliasProfiles[key] = new AliasProfile
        {
            DisplayName = SeltaniaCrypto.Clean(displayName, 80),
            UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        // Settings.UpdatedAt is bumped along with the profile's own timestamp.
        Store.Settings.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var matched = Store.Aliases.FirstOrDefault(a => a.Address.Equals(key, StringComparison.OrdinalIgnoreCase));
        // The in-memory alias is updated too, so the UI shows the new name before the next alias
        // refresh.
        if (matched != null) matched.DisplayName = SeltaniaCrypto.Clean(displayName, 80);
        Store.Save();
        QueueProfileSync();
        // This call is awaited, so an outbox failure reaches the caller and skips the Raise below.
        await ProcessOutboxAsync(ct);
        Raise();
    }

    public string SendAsDisplayName(string fromAddress)
    {
        var key = fromAddress.Trim().ToLowerInvariant();
        // The account's own address always gets the account DisplayName. An alias with no profile,
        // or with a blank one, falls back to it as well.
        if (!key.Equals(Address, StringComparison.OrdinalIgnoreCase) &&
            Store.Settings.AliasProfiles.TryGetValue(key, out var profile) &&
            !string.IsNullOrWhiteSpace(profile.DisplayName))
            return profile.DisplayName;
        return DisplayName;
    }

    public void MarkRead(string id)
    {
        var message = Store.Messages.FirstOrDefault(m => m.Id == id);
        // An unknown id or an already-read message returns without saving or queuing anything.
        if (message == null || !message.Unread) return;
        message.Unread = false;
        Store.Save();
        // Always reconcile the whole thread so another device doesn't resurface
        // an older unread copy in the same thread.
        QueueThreadSync(message.ThreadKey);
        // Hosted accounts also sync read state through the hosted relay (best-effort).
        if (Record.Kind == AccountKind.Hosted)
        {
            var token = CredentialStore.LoadToken(AccountId);
            if (!string.IsNullOrEmpty(token))
                _ = _hosted.MarkReadAsync(token, id);
        }
        RaiseStatus();
    }

    public void MarkThreadRead(string threadId, bool unread = false)
    {
        var changed = false;
        // Walked under the store's lock, as the pump imports under it.
        lock (Store) foreach (var m in Store.Messages.Where(m => m.ThreadKey == threadId))
        {
            if (m.Unread == unread) continue;
            m.Unread = unread;
            changed = true;
            // Read receipts go only for incoming messages being marked read, and the call is not
            // awaited.
            if (!unread && !m.Outgoing) SendReceiptAsync(m, "mail-read");
            // Keep hosted per-message read state aligned.
            if (!unread && Record.Kind == AccountKind.Hosted)
            {
                var token = CredentialStore.LoadToken(AccountId);
                if (!string.IsNullOrEmpty(token))
                    _ = _hosted.MarkReadAsync(token, m.Id);
            }
        }
        // Nothing is saved or queued when every message was already in the requested state.
        if (!changed) return;
        Store.Save();
        QueueThreadSync(threadId);
        RaiseStatus();
    }

    public void SnoozeThread(string threadId, TimeSpan duration)
    {
        // `duration` is an offset from now, not an absolute time. For example,
        // `TimeSpan.FromHours(2)` at 1,000,000 ms gives 1,000,000 + 7,200,000 = 8,200,000 ms.
        var at = DateTimeOffset.UtcNow.Add(duration).ToUnixTimeMilliseconds();
        foreach (var m in Store.Messages.Where(m => m.ThreadKey == threadId))
        {
            // Snoozing also pulls the thread out of Archive and Trash.
            m.SnoozedUntil = at;
            m.Archived = false;
            m.Trash = false;
        }
        Store.Save();
        QueueThreadSync(threadId);
        Raise();
    }

    public void MuteThread(string threadId, bool muted = true)
    {
        foreach (var m in Store.Messages.Where(m => m.ThreadKey == threadId))
            m.Muted = muted;
        Store.Save();
        QueueThreadSync(threadId);
        Raise();
    }

    public void UnsnoozeThread(string threadId)
    {
        foreach (var m in Store.Messages.Where(m => m.ThreadKey == threadId))
            m.SnoozedUntil = 0;
        Store.Save();
        QueueThreadSync(threadId);
        Raise();
    }

    /// <summary>Permanently removes every conversation in Trash. Returns the count.</summary>
    public int EmptyTrash()
    {
        // Collect every trashed thread key AND message id independently, and act
        // on both, so a thread can never linger just because one of its messages
        // resists removal.
        var threadKeys = Store.Messages.Where(m => m.Trash)
            .Select(m => m.ThreadKey).Distinct(StringComparer.Ordinal).ToList();
        var ids = Store.Messages.Where(m => m.Trash).Select(m => m.Id).ToList();

        foreach (var id in ids)
            PermanentlyDelete(id);

        QueueMailPurgeForThreads(threadKeys);
        // The count is trashed messages, not threads. PermanentlyDelete raises once per message.
        return ids.Count;
    }

    public void PermanentlyDelete(string id)
    {
        // An id not in the store is a no-op, so nothing is queued for it.
        if (Store.Messages.FirstOrDefault(m => m.Id == id) == null) return;
        Store.DeleteMessage(id);
        QueueSync("mail-sync-message-delete", new JsonObject { ["messageId"] = id });
        if (Record.Kind == AccountKind.Hosted)
        {
            var token = CredentialStore.LoadToken(AccountId);
            if (!string.IsNullOrEmpty(token))
                _ = _hosted.DeleteAsync(token, id);
        }
        Raise();
    }

    public void PermanentlyDeleteThread(string threadId)
    {
        // ToList snapshots the ids before deletion changes the collection.
        foreach (var id in Store.Messages
            .Where(m => m.ThreadKey == threadId)
            .Select(m => m.Id)
            .ToList())
            PermanentlyDelete(id);

        // The purge is queued for any non-empty thread id, even one with no local messages.
        if (!string.IsNullOrEmpty(threadId))
            QueueMailPurgeForThreads([threadId]);
    }

    /// <summary>Toggles the shared (synced) star on every message in a thread.</summary>
    public void ToggleStar(string threadId)
    {
        // If any message in the thread is starred, all become unstarred; otherwise all become
        // starred. For example, one starred message out of three clears all three.
        var next = !Store.Messages.Any(m => m.ThreadKey == threadId && m.Starred);
        foreach (var m in Store.Messages.Where(m => m.ThreadKey == threadId))
            m.Starred = next;
        Store.Save();
        QueueThreadSync(threadId);
        Raise();
    }

    public void MoveThread(string threadId, string target) =>
        MoveThreads([threadId], target);

    public void MoveThreads(IEnumerable<string> threadIds, string target)
    {
        // Blank ids and "group:" ids are dropped and duplicates removed. An empty result returns
        // before anything is saved.
        var ids = threadIds
            .Where(id => !string.IsNullOrWhiteSpace(id) && !id.StartsWith("group:", StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (ids.Count == 0) return;

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var idSet = ids.ToHashSet(StringComparer.Ordinal);
        foreach (var m in Store.Messages.Where(m => idSet.Contains(m.ThreadKey)))
        {
            switch (target)
            {
                // Archive clears Trash, Junk and the primary label but leaves CustomFolderIds as
                // they are.
                case "archive":
                    m.Archived = true; m.Trash = false; m.Junk = false; m.CustomFolderId = "";
                    m.PlacementAt = now;
                    break;
                case "trash":
                    m.Trash = true; m.Junk = false; m.PlacementAt = now;
                    break;
                // Junk neither stamps PlacementAt nor clears labels.
                case "junk":
                    m.Junk = true; m.Trash = false; m.Archived = false;
                    break;
                case "inbox":
                    m.Archived = false; m.Trash = false; m.Junk = false; m.CustomFolderId = "";
                    m.Folder = "inbox";
                    m.PlacementAt = now;
                    break;
                default:
                    if (target.StartsWith("custom:", StringComparison.Ordinal))
                    {
                        // For example, "custom:folder_ab" gives the folder id "folder_ab".
                        var fid = target["custom:".Length..];
                        m.Archived = false; m.Trash = false; m.Junk = false; m.CustomFolderId = fid;
                        if (!m.CustomFolderIds.Contains(fid))
                            m.CustomFolderIds.Add(fid);
                        m.LabelAt[fid] = now;
                        m.LabelGoneAt.Remove(fid);
                        m.PlacementAt = now;
                    }
                    else
                    {
                        // Restore to the category folder it came from (chats, work, …).
                        m.Folder = target;
                    }
                    break;
            }
        }
        Store.Save();
        foreach (var id in ids) QueueThreadSync(id);
        Raise();
        // The outbox is drained in the background after the UI has been raised.
        _ = ProcessOutboxAsync();
        // Hosted folders ride the hosted relay status, not the mesh outbox.
        if (Record.Kind == AccountKind.Hosted)
        {
            var token = CredentialStore.LoadToken(AccountId);
            if (!string.IsNullOrEmpty(token))
                foreach (var m in Store.Messages.Where(m => idSet.Contains(m.ThreadKey)))
                    _ = _hosted.SetFolderAsync(token, m.Id, target == "trash" ? "trash" : target == "archive" ? "archive" : "inbox");
        }
    }

    public static bool IsReservedFolderName(string name)
    {
        // Null becomes an empty string, and surrounding whitespace is ignored before the lookup.
        return ReservedFolderNames.Contains((name ?? "").Trim());
    }

    /// <summary>Creates a local mail folder/label that can be assigned from Organize.</summary>
    public void CreateFolder(string name)
    {
        // The name is passed through Clean with a limit of 40 before validation, so the checks
        // apply to the stored form.
        var clean = SeltaniaCrypto.Clean(name, 40);
        if (string.IsNullOrWhiteSpace(clean)) throw new SeltaniaException("Name the label.");
        if (IsReservedFolderName(clean)) throw new SeltaniaException("That name is already a system folder.");
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var folder = new MailFolder
        {
            Id = "folder_" + SeltaniaCrypto.RandomId(16),
            Name = clean,
            CreatedAt = now,
            UpdatedAt = now
        };
        Store.SaveFolder(folder);
        // sortOrder is set to the creation time, so a new label sorts after older ones.
        QueueSync("mail-sync-folder", new JsonObject
        {
            ["folder"] = new JsonObject
            {
                ["id"] = folder.Id, ["name"] = folder.Name,
                ["createdAt"] = folder.CreatedAt, ["updatedAt"] = folder.UpdatedAt,
                ["sortOrder"] = folder.CreatedAt
            }
        });
        _ = ProcessOutboxAsync();
        Raise();
    }

    /// <summary>Toggles a label on every message in the thread (multiple labels per thread).</summary>
    public void ToggleLabel(string threadId, string folderId)
    {
        // The label counts as present if any message has it as its primary label or in its label
        // set. In that case the toggle removes it from all messages; otherwise it applies it to
        // all.
        var next = !Store.Messages.Any(m => m.ThreadKey == threadId && (m.CustomFolderId == folderId || m.CustomFolderIds.Contains(folderId)));
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var m in Store.Messages.Where(m => m.ThreadKey == threadId))
        {
            if (next)
            {
                // Applying a label clears any removal (re-add).
                m.CustomFolderId = folderId;
                if (!m.CustomFolderIds.Contains(folderId)) m.CustomFolderIds.Add(folderId);
                m.LabelAt[folderId] = now;
                m.LabelGoneAt.Remove(folderId);
            }
            else
            {
                // Removing writes a removal tombstone so merges can't resurrect it.
                m.CustomFolderIds.Remove(folderId);
                // Removing the primary label promotes the first remaining label, or clears it to
                // "".
                if (m.CustomFolderId == folderId) m.CustomFolderId = m.CustomFolderIds.FirstOrDefault() ?? "";
                m.LabelGoneAt[folderId] = now;
            }
        }
        Store.Save();
        QueueThreadSync(threadId);
        Raise();
    }

    public void RenameFolder(string folderId, string name)
    {
        // Validation runs before the lookup, so a bad name throws even for an unknown folder id.
        var clean = SeltaniaCrypto.Clean(name, 40);
        if (string.IsNullOrWhiteSpace(clean)) throw new SeltaniaException("Name the label.");
        if (IsReservedFolderName(clean)) throw new SeltaniaException("That name is already a system folder.");
        var folder = Store.Folders.FirstOrDefault(f => f.Id == folderId);
        // An unknown folder id returns silently after validation.
        if (folder == null) return;
        folder.Name = clean;
        folder.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Store.SaveFolder(folder);
        // sortOrder stays at CreatedAt, so renaming keeps the folder's position.
        QueueSync("mail-sync-folder", new JsonObject
        {
            ["folder"] = new JsonObject
            {
                ["id"] = folder.Id, ["name"] = folder.Name,
                ["createdAt"] = folder.CreatedAt, ["updatedAt"] = folder.UpdatedAt,
                ["sortOrder"] = folder.CreatedAt
            }
        });
        _ = ProcessOutboxAsync();
        Raise();
    }

    public void RemoveFolder(string folderId)
    {
        // Blank ids are ignored.
        if (string.IsNullOrEmpty(folderId)) return;
        // Clear this folder from any thread still assigned, with removal tombstones.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var m in Store.Messages)
        {
            // Every message that carried this label gets a LabelGoneAt.
            if (m.CustomFolderIds.Remove(folderId) || m.CustomFolderId == folderId)
            {
                m.LabelGoneAt[folderId] = now;
                if (m.CustomFolderId == folderId)
                    m.CustomFolderId = m.CustomFolderIds.FirstOrDefault() ?? "";
            }
        }
        Store.DeleteFolder(folderId);
        // The folder deletion is queued after the local removal, and the outbox is drained in the
        // background.
        QueueSync("mail-sync-folder-delete", new JsonObject { ["folderId"] = folderId });
        _ = ProcessOutboxAsync();
        Raise();
    }
    /// <summary>
    /// The display name is taken from displayName, then name, then first and last joined. For
    /// example, first "X" with no last gives "X".
    /// </summary>
    public static MailContact ContactFromSync(JsonObject c)
    {
        var first = c["firstName"]?.ToString() ?? "";
        var last = c["lastName"]?.ToString() ?? "";
        var name = c["displayName"]?.ToString() ?? c["name"]?.ToString() ?? (first + " " + last).Trim();
        return new MailContact
        {
            Address = (c["address"]?.ToString() ?? "").Trim().ToLowerInvariant(),
            Name = name.Trim(),
            FirstName = first, LastName = last,
            Nickname = c["nickname"]?.ToString() ?? "",
            Company = c["company"]?.ToString() ?? "",
            Phone = c["phone"]?.ToString() ?? "",
            Notes = c["notes"]?.ToString() ?? "",
            UpdatedAt = SeltaniaCrypto.Long(c["updatedAt"], 0L)
        };
    }
}
