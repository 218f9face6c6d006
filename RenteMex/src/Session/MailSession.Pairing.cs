/*
 * Builds a JSON snapshot of the local mailbox for a paired device, and on the receiving side
 * rebuilds that snapshot from a manifest and numbered chunks before merging it into the store.
 * BuildPairingMailboxArchive collects newest-first slices of messages, contacts, events and chat
 * messages, plus every folder, draft and chat thread and the flags of known threads.
 * ImportBlobManifest and ImportBlobChunk both write into the shared _blobs dictionary keyed by
 * blob id, and both call TryApplyBlob, so the manifest and the chunks may arrive in any order.
 * ApplyPairingArchive merges each section into Store and saves once at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenteMex.Crypto;
using RenteMex.Vault;

namespace RenteMex.Session;

public sealed partial class MailSession
{
    /// <summary>
    /// Exports at most the 2500 newest messages; sentAsAlias is true when a message's sender
    /// differs from the session Address, ignoring case.
    /// </summary>
    internal JsonObject BuildPairingMailboxArchive()
    {
        var messages = Store.Messages
            .OrderByDescending(m => m.CreatedAt)
            .Take(2500)
            .Select(m => MessageJson(m, sentAsAlias: !m.FromAddress.Equals(Address, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // Thread ids come from all stored messages, not just the 2500 exported, so flags survive
        // for threads whose messages fell past the cap; empty thread keys are skipped.
        var threadIds = Store.Messages.Select(m => m.ThreadKey).Where(s => s.Length > 0).ToHashSet(StringComparer.Ordinal);
        var flags = new JsonObject();
        // Each flag is cloned because a JsonNode can belong to only one parent, and the stored
        // node must stay in Store.
        foreach (var pair in Store.ThreadFlags)
            if (threadIds.Contains(pair.Key))
                flags[pair.Key] = pair.Value.DeepClone();
        var folders = new JsonArray();
        foreach (var folder in Store.Folders)
            folders.Add(new JsonObject
            {
                ["id"] = folder.Id,
                ["name"] = folder.Name,
                ["createdAt"] = folder.CreatedAt,
                ["updatedAt"] = folder.UpdatedAt,
            });
        var drafts = new JsonArray();
        foreach (var draft in Store.Drafts)
            drafts.Add(DraftJson(draft));
        var contacts = new JsonArray();
        // Contacts are capped at the 200 most recently updated, matching the Math.Min count below.
        foreach (var contact in Store.Contacts.OrderByDescending(x => x.UpdatedAt).Take(200))
            contacts.Add(new JsonObject
            {
                ["address"] = contact.Address,
                ["displayName"] = contact.Name,
                ["firstName"] = contact.FirstName,
                ["lastName"] = contact.LastName,
                ["nickname"] = contact.Nickname,
                ["company"] = contact.Company,
                ["phone"] = contact.Phone,
                ["notes"] = contact.Notes,
                ["updatedAt"] = contact.UpdatedAt,
            });
        var events = new JsonArray();
        foreach (var ev in Store.CalendarEvents.OrderByDescending(e => e.StartMs).Take(200))
            events.Add(Calendar.CalendarJson.ToJson(ev, Address));
        var chatThreads = new JsonArray();
        foreach (var t in Store.ChatThreads)
            chatThreads.Add(new JsonObject
            {
                ["id"] = t.Id,
                ["kind"] = t.Kind,
                ["peerAddress"] = t.PeerAddress,
                ["peerName"] = t.PeerName,
                ["groupId"] = t.GroupId,
                ["lastPreview"] = t.LastPreview,
                ["unread"] = t.Unread,
                ["selfNote"] = t.SelfNote,
                ["updatedAt"] = t.UpdatedAt,
            });
        var chatMessages = new JsonArray();
        foreach (var c in Store.ChatMessages.OrderByDescending(x => x.CreatedAt).Take(300))
            chatMessages.Add(new JsonObject
            {
                ["id"] = c.Id,
                ["threadId"] = c.ThreadId,
                ["text"] = c.Text,
                ["senderName"] = c.SenderName,
                ["outgoing"] = c.Outgoing,
                ["createdAt"] = c.CreatedAt,
            });
        // The counts report what was exported, not what is stored: with 350 chat messages stored,
        // chatMessages exports 300 and the count says 300, while drafts, folders and chatThreads
        // are sent in full.
        return new JsonObject
        {
            ["v"] = 1,
            ["type"] = "rentemex-pairing-archive",
            ["createdAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["sourceDevice"] = SourceDeviceJson(),
            ["appVersion"] = "0.8.0",
            ["messages"] = new JsonArray(messages.Select(m => (JsonNode)m.DeepClone()).ToArray()),
            ["drafts"] = drafts,
            ["folders"] = folders,
            ["threadFlags"] = flags,
            ["contacts"] = contacts,
            ["events"] = events,
            ["chatThreads"] = chatThreads,
            ["chatMessages"] = chatMessages,
            ["counts"] = new JsonObject
            {
                ["messages"] = messages.Count,
                ["drafts"] = Store.Drafts.Count,
                ["folders"] = Store.Folders.Count,
                ["contacts"] = Math.Min(200, Store.Contacts.Count),
                ["events"] = Math.Min(200, Store.CalendarEvents.Count),
                ["chatMessages"] = Math.Min(300, Store.ChatMessages.Count),
                ["chatThreads"] = Store.ChatThreads.Count,
            },
        };
    }

    /// <summary>Raw deflate (no zlib header).</summary>
    private static byte[] DeflateRaw(byte[] bytes)
    {
        using var output = new MemoryStream();
        // leaveOpen keeps output readable after the inner using disposes the DeflateStream, which
        // flushes the final block before ToArray runs.
        using (var deflate = new DeflateStream(output, CompressionLevel.SmallestSize, leaveOpen: true))
            deflate.Write(bytes, 0, bytes.Length);
        return output.ToArray();
    }

    // Blob assembly

    private void ImportBlobManifest(JsonObject payload)
    {
        // A payload without a blob id is ignored.
        var id = payload["blobId"]?.ToString() ?? "";
        if (string.IsNullOrEmpty(id)) return;
        if (!_blobs.TryGetValue(id, out var blob))
        {
            blob = new PairingBlob { Id = id };
            _blobs[id] = blob;
        }
        // Total can only grow: if a manifest says 4 and a later chunk says 3, Total stays 4; a
        // missing or negative totalChunks clamps to 0.
        blob.Total = Math.Max(blob.Total, (int)Math.Clamp(SeltaniaCrypto.Long(payload["totalChunks"], 0), 0, int.MaxValue));
        // Encoding is assigned only here; a missing value becomes "identity", which is later
        // passed to InflateIfNeeded.
        blob.Encoding = payload["encoding"]?.ToString() ?? "identity";
        TryApplyBlob(blob);
    }

    private void ImportBlobChunk(JsonObject payload)
    {
        var id = payload["blobId"]?.ToString() ?? "";
        if (string.IsNullOrEmpty(id)) return;
        if (!_blobs.TryGetValue(id, out var blob))
        {
            blob = new PairingBlob { Id = id };
            _blobs[id] = blob;
        }
        blob.Total = Math.Max(blob.Total, (int)Math.Clamp(SeltaniaCrypto.Long(payload["totalChunks"], 0), 0, int.MaxValue));
        // The index must parse and fall in 0..Total-1, using the Total just updated from this same
        // payload; out-of-range data is dropped, and a repeated index overwrites the earlier
        // chunk.
        if (int.TryParse(payload["index"]?.ToString(), out var i) && i >= 0 && i < blob.Total)
            blob.Chunks[i] = payload["data"]?.ToString() ?? "";
        TryApplyBlob(blob);
    }

    private void TryApplyBlob(PairingBlob blob)
    {
        // Nothing happens until Total and Encoding are set and every index from 0 to Total-1 has a
        // chunk.
        if (blob.Total <= 0 || blob.Encoding is null) return;
        for (var i = 0; i < blob.Total; i++)
            if (!blob.Chunks.ContainsKey(i)) return;
        try
        {
            // Chunks are joined in index order before decoding, so a split point need not fall on
            // a decoded byte boundary.
            var joined = string.Concat(Enumerable.Range(0, blob.Total).Select(i => blob.Chunks[i]));
            var raw = DecodeBlobBytes(joined);
            raw = InflateIfNeeded(raw, blob.Encoding);
            // A payload that is not an object, or has the wrong type tag, returns quietly and
            // leaves the blob entry in _blobs.
            if (JsonNode.Parse(Encoding.UTF8.GetString(raw)) is not JsonObject archive) return;
            if ((archive["type"]?.ToString() ?? "") != "rentemex-pairing-archive") return;
            ApplyPairingArchive(archive);
            // The entry is removed only after a successful merge; after an exception it stays
            // complete, so the next manifest or chunk for the same id tries the whole import
            // again.
            _blobs.Remove(blob.Id);
            Status = $"Imported mailbox · {Store.Contacts.Count} people";
            Raise();
        }
        catch (Exception ex)
        {
            // A failure only updates the status text; nothing is rethrown.
            Status = "Mailbox file arrived but could not open (" + ex.Message + "). Send/Receive again.";
            RaiseStatus();
        }
    }

    private void ApplyPairingArchive(JsonObject archive)
    {
        if (archive["folders"] is JsonArray folders)
            foreach (var f in folders.OfType<JsonObject>())
            {
                var id = f["id"]?.ToString() ?? "";
                var name = f["name"]?.ToString() ?? "";
                // Only folders whose id starts with "folder_" and whose name is not reserved are
                // saved; all others are skipped.
                if (id.StartsWith("folder_", StringComparison.Ordinal) && !IsReservedFolderName(name))
                    Store.SaveFolder(new MailFolder
                    {
                        Id = id,
                        Name = name,
                        CreatedAt = SeltaniaCrypto.Long(f["createdAt"]),
                        UpdatedAt = SeltaniaCrypto.Long(f["updatedAt"]),
                    });
            }
        ImportContactsNode(archive["contacts"]);
        if (archive["messages"] is JsonArray messages)
            foreach (var m in messages.OfType<JsonObject>())
            {
                // The message goes to "sent" when its outgoing flag is set and to "inbox"
                // otherwise, and each one is also checked for a calendar invitation.
                var msg = FromRemote(m, SeltaniaCrypto.Flag(m["outgoing"]) ? "sent" : "inbox");
                Store.Upsert(msg);
                ApplyInboundCalendarInvitation(msg);
            }
        if (archive["threadFlags"] is JsonObject flags)
            foreach (var p in flags)
                if (p.Value is JsonObject flag) ApplyThreadFlags(p.Key, flag);
        if (archive["drafts"] is JsonArray drafts)
            foreach (var d in drafts.OfType<JsonObject>()) MergeDraft(d);
        if (archive["events"] is JsonArray events)
            foreach (var ev in events.OfType<JsonObject>())
                ImportCalendarEvent(ev);
        if (archive["chatThreads"] is JsonArray chatThreads)
            foreach (var t in chatThreads.OfType<JsonObject>())
                MergeChatThread(t);
        // Each chat message is wrapped in the same payload shape ImportChat expects from live
        // traffic, with archived set to true and an empty second object.
        if (archive["chatMessages"] is JsonArray chatMessages)
            foreach (var c in chatMessages.OfType<JsonObject>())
                ImportChat(new JsonObject { ["message"] = c.DeepClone(), ["archived"] = true }, new JsonObject());
        // The store is saved once, after every section has been merged.
        Store.Save();
        Raise();
    }

    private void ImportCalendarEvent(JsonObject ev)
    {
        var cal = Calendar.CalendarJson.FromJson(ev, null);
        // An event is skipped only when its title is blank and its start is 0; otherwise it
        // replaces the event with the same Id or is appended.
        if (string.IsNullOrWhiteSpace(cal.Title) && cal.StartMs == 0) return;
        var existingIndex = Store.CalendarEvents.FindIndex(e => e.Id == cal.Id);
        if (existingIndex >= 0) Store.CalendarEvents[existingIndex] = cal;
        else Store.CalendarEvents.Add(cal);
    }

    /// <summary>
    /// Merges into an existing thread with the same id or creates one; an empty id is ignored.
    /// </summary>
    private void MergeChatThread(JsonObject node)
    {
        var id = node["id"]?.ToString() ?? "";
        if (string.IsNullOrEmpty(id)) return;
        var t = Store.ChatThreads.FirstOrDefault(x => x.Id == id);
        if (t == null)
        {
            t = new ChatThread { Id = id };
            Store.ChatThreads.Add(t);
        }
        // Missing string fields keep their current values, and a missing unread count keeps the
        // current count.
        t.Kind = node["kind"]?.ToString() ?? t.Kind;
        t.PeerAddress = node["peerAddress"]?.ToString() ?? t.PeerAddress;
        t.PeerName = node["peerName"]?.ToString() ?? t.PeerName;
        t.GroupId = node["groupId"]?.ToString() ?? t.GroupId;
        t.LastPreview = node["lastPreview"]?.ToString() ?? t.LastPreview;
        t.Unread = (int)SeltaniaCrypto.Long(node["unread"], t.Unread);
        // SelfNote can be set but never cleared by a merge.
        t.SelfNote = SeltaniaCrypto.Flag(node["selfNote"]) || t.SelfNote;
        // Request changes only when the key is present, so an explicit false can clear it.
        if (node.ContainsKey("request"))
            t.Request = SeltaniaCrypto.Flag(node["request"]);
        // UpdatedAt never moves backward.
        t.UpdatedAt = Math.Max(t.UpdatedAt, SeltaniaCrypto.Long(node["updatedAt"]));
    }

    /// <summary>
    /// These wrappers reach the private import paths directly, each chat import with a fresh empty
    /// second object.
    /// </summary>
    internal void DebugImportPacket(JsonObject packet, HashSet<string> seen) => ImportPacket(packet, seen);
    internal void DebugImportChat(JsonObject payload) => ImportChat(payload, new JsonObject());
    internal void DebugImportCallSignal(string kind, JsonObject payload) => ImportCallSignal(kind, payload);
    /// <summary>
    /// Replaces any current ActiveCall with a ringing peer-to-peer call; any kind other than
    /// "video" becomes "voice".
    /// </summary>
    internal LiveCall DebugBeginOutgoingCall(string peer, string callId, string kind = "voice")
    {
        var normalized = SeltaniaCrypto.AnyMailAddress(peer);
        ActiveCall = new LiveCall
        {
            Id = callId,
            Peer = normalized,
            Kind = kind == "video" ? "video" : "voice",
            Direction = "outgoing",
            Status = "ringing",
            Mode = "p2p",
            Participants = [Address, normalized],
        };
        // The leg is opened for the normalized peer address, the same value stored in Peer and
        // Participants.
        ActiveCall.Leg(normalized);
        return ActiveCall;
    }
}
