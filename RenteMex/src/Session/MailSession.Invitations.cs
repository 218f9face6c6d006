/*
 * Queues device-sync packets, sends purge requests, answers calendar invitations and applies
 * inbound invitation mail to the local calendar. QueueProfileSync builds a settings snapshot and
 * passes it to QueueSync, which wraps any content in a versioned body, records the operation as
 * already seen and puts the packet in the store's outbox. Inbound invitations are pulled out of
 * remote JSON by InvitationFromRemote and applied by ApplyInboundCalendarInvitation, which sends
 * METHOD:REPLY to ApplyInboundCalendarReply and otherwise adds, replaces or removes entries in
 * Store.CalendarEvents. Both apply paths save and raise once, only when something changed.
 * _purgeLock guards the purge manifest and pending list, which are read back through copies.
 */
using System.Text.Json.Nodes;
using RenteMex.Calendar;
using RenteMex.Crypto;
using RenteMex.Protocol;
using RenteMex.Vault;

namespace RenteMex.Session;

public sealed partial class MailSession
{
    /// <summary>
    /// Snapshots every alias profile, keyed by its alias, together with the blocked, approved and
    /// declined address lists, the vacation settings and the trash retention. The profile's own
    /// updatedAt is the moment of queuing, while settingsUpdatedAt carries the stored settings
    /// timestamp.
    /// </summary>
    private void QueueProfileSync()
    {
        var profiles = new JsonObject();
        foreach (var kv in Store.Settings.AliasProfiles)
        {
            profiles[kv.Key] = new JsonObject
            {
                ["displayName"] = kv.Value.DisplayName,
                ["signatureHtml"] = kv.Value.SignatureHtml,
                ["signatureEnabled"] = kv.Value.SignatureEnabled,
                ["disposable"] = kv.Value.Disposable,
                ["updatedAt"] = kv.Value.UpdatedAt,
            };
        }
        // Each address list is copied into a fresh JsonArray, so the sync document does not share
        // nodes with the settings.
        var blocked = new JsonArray();
        foreach (var s in Store.Settings.BlockedSenders) blocked.Add(s);
        var approved = new JsonArray();
        foreach (var s in Store.Settings.ApprovedAddresses) approved.Add(s);
        var declined = new JsonArray();
        foreach (var s in Store.Settings.DeclinedAddresses) declined.Add(s);
        QueueSync("mail-sync-profile", new JsonObject
        {
            ["profile"] = new JsonObject
            {
                ["displayName"] = DisplayName,
                ["updatedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["aliasProfiles"] = profiles,
                ["blockedSenders"] = blocked,
                ["approvedContactsOnly"] = Store.Settings.ApprovedContactsOnly,
                ["approvedAddresses"] = approved,
                ["declinedAddresses"] = declined,
                ["autoPurgeTrashAfterDays"] = Store.Settings.AutoPurgeTrashAfterDays,
                ["vacation"] = new JsonObject
                {
                    ["enabled"] = Store.Settings.Vacation.Enabled,
                    ["startAt"] = Store.Settings.Vacation.StartAt,
                    ["endAt"] = Store.Settings.Vacation.EndAt,
                    ["subject"] = Store.Settings.Vacation.Subject,
                    ["html"] = Store.Settings.Vacation.Html,
                    ["updatedAt"] = Store.Settings.Vacation.UpdatedAt,
                    ["lastSent"] = LastSentJson(),
                },
                ["settingsUpdatedAt"] = Store.Settings.UpdatedAt,
            },
        }, "live");
    }

    /// <summary>
    /// Sends to this account's own mailboxes, in order: accountId, mailboxId, the device mailbox,
    /// then any extras. Empty entries are dropped and later duplicates removed, so accountId "a",
    /// mailboxId "a" and device mailbox "d" give ["a","d"].
    /// </summary>
    private void QueueSync(string kind, JsonObject content, string lane = "live",
        IEnumerable<string>? extraMailboxes = null)
    {
        var route = SeltaniaCrypto.PublicMailProfile(Profile);
        var mailboxes = new JsonArray();
        foreach (var mailbox in new[] { SeltaniaCrypto.Str(Profile, "accountId"), SeltaniaCrypto.Str(Profile, "mailboxId"), Store.DeviceMailboxId }
                     .Concat(extraMailboxes ?? Array.Empty<string>()).Where(s => !string.IsNullOrEmpty(s)).Distinct())
            mailboxes.Add(mailbox);
        // The first listed mailbox becomes the primary mailboxId; it is cloned because that node
        // already belongs to the array.
        route["mailboxId"] = mailboxes[0]?.DeepClone();
        route["mailboxIds"] = mailboxes;
        // The route holds this device's own mailbox, so the packet comes back here too: the
        // operation is marked seen at once, and the echo cannot replace newer local state.
        var operationId = "mailsync_" + SeltaniaCrypto.RandomId(18);
        lock (Store) Store.SeenOperations.Add(operationId);
        // Header fields come first, and the content is copied over them afterwards, so a content
        // key with the same name, such as "lane", replaces the header value.
        var body = new JsonObject
        {
            ["v"] = 1,
            ["protocol"] = 2,
            ["operationId"] = operationId,
            ["sourceDeviceId"] = Store.DeviceId,
            ["sentAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["lane"] = lane,
        };
        // Each node is deep-cloned because a JsonNode can have only one parent and the originals
        // still belong to content.
        foreach (var kv in content) body[kv.Key] = kv.Value?.DeepClone();
        var packet = SeltaniaCrypto.CreateMailPacket(Profile, route, "device-sync", kind, body);
        // The outbox entry reuses the packet id as its own id and starts with zero attempts and a
        // sendAt of 0.
        Store.EnqueueOutbox(new JsonObject
        {
            ["id"] = packet["id"]!.DeepClone(),
            ["packet"] = packet,
            ["transport"] = "sync",
            ["syncKind"] = kind,
            ["lane"] = lane,
            ["attempts"] = 0, ["sendAt"] = 0,
        });
        // Records the kind with the millisecond time it was queued, for example
        // "mail-sync-profile@1234".
        _sentKinds.Add($"{kind}@{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}");
    }

    /// <summary>
    /// Returns silently when cleaning leaves no ids, or when building the manifest throws or yields
    /// null, so nothing is recorded or sent in those cases. The id list is capped at
    /// MailPurgeRequest.MaxThreadIds before building.
    /// </summary>
    private void QueueMailPurgeForThreads(IEnumerable<string> threadIds)
    {
        var ids = MailPurgeRequest.Clean(threadIds, MailPurgeRequest.MaxThreadIds);
        if (ids.Count == 0)
            return;
        JsonObject? manifest;
        try
        {
            manifest = MailPurgeRequest.Build(Profile, ids);
        }
        catch
        {
            return;
        }
        if (manifest == null)
            return;

        lock (_purgeLock)
        {
            // Keeps a private copy of the manifest for DebugLastPurgeManifest, so later edits to
            // the sent manifest do not reach it.
            _lastPurgeManifest = manifest.DeepClone().AsObject();
            foreach (var id in ids)
            {
                // A linear, case-sensitive check keeps each thread id in the pending list once.
                if (!_purgePending.Contains(id, StringComparer.Ordinal))
                    _purgePending.Add(id);
            }
            // Caps the list at 512 by dropping the oldest entries from the front: 510 pending plus
            // 5 new distinct ids gives 515, so the first 3 are removed.
            while (_purgePending.Count > 512)
                _purgePending.RemoveAt(0);
        }

        // The URL and mailbox are read here, before the background task starts, so the send uses
        // the values current at queuing time. A missing profile mailboxId falls back to AccountId.
        var controlUrl = Record.ControlUrl;
        var mailbox = SeltaniaCrypto.Str(Profile, "mailboxId");
        if (string.IsNullOrEmpty(mailbox))
            mailbox = AccountId;
        // Fire-and-forget: the caller does not wait for the send, and a failed send is swallowed
        // without a retry or a change to the pending list.
        _ = Task.Run(async () =>
        {
            try
            {
                await MailPurgeClient.SendAsync(controlUrl, mailbox, manifest);
            }
            catch
            {
                // Best-effort.
            }
        });
    }

    /// <summary>
    /// Returns a deep copy taken under the lock, so a caller cannot change the stored manifest.
    /// </summary>
    internal JsonObject? DebugLastPurgeManifest
    {
        get
        {
            lock (_purgeLock)
                return _lastPurgeManifest?.DeepClone().AsObject();
        }
    }

    /// <summary>
    /// Returns a snapshot list, so later queuing does not change what the caller holds.
    /// </summary>
    internal IReadOnlyList<string> DebugPurgePending
    {
        get
        {
            lock (_purgeLock)
                return _purgePending.ToList();
        }
    }

    // Accept, tentatively accept, or decline a calendar event. Updates the local
    // event's own attendance status and emails the organizer a METHOD:REPLY
    // carrying the matching PARTSTAT so their calendar reflects the answer.
    public async Task RsvpCalendarAsync(CalendarEvent ev, string status, CancellationToken ct = default)
    {
        // Only the exact lowercase values are accepted; "Accepted" or an empty string throws
        // before anything changes.
        var normalized = status is "accepted" or "tentative" or "declined" ? status : "";
        if (string.IsNullOrEmpty(normalized))
            throw new SeltaniaException("Choose Accept, Tentative, or Decline.");
        var partstat = normalized == "accepted" ? "ACCEPTED" : normalized == "declined" ? "DECLINED" : "TENTATIVE";
        var selfEmail = Address.Trim().ToLowerInvariant();
        var selfName = DisplayName;
        // Builds new attendee objects rather than editing the event's own, giving this account's
        // entry, matched case-insensitively, the new status.
        var attendees = ev.Attendees.Select(a => new CalendarAttendee
        {
            Email = a.Email,
            Name = a.Name,
            Status = a.Email.Equals(selfEmail, StringComparison.OrdinalIgnoreCase) ? normalized : a.Status,
            Role = a.Role,
            InvitationId = a.InvitationId,
            Verified = a.Verified,
        }).ToList();
        // If this account is not on the list, it is added as a required attendee with the chosen
        // status.
        if (!attendees.Any(a => a.Email.Equals(selfEmail, StringComparison.OrdinalIgnoreCase)))
            attendees.Add(new CalendarAttendee { Email = selfEmail, Name = selfName, Status = normalized, Role = "required" });
        ev.Attendees = attendees;
        ev.RsvpStatus = normalized;
        ev.InvitationState = normalized;
        // declined maps to cancelled, tentative to tentative and accepted to confirmed.
        ev.Status = normalized == "declined" ? "cancelled" : normalized == "tentative" ? "tentative" : "confirmed";
        ev.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The local change is stored before any mail is sent, so it stays even when there is no
        // organizer to notify or the send fails.
        UpsertCalendar(ev);

        var organizer = (ev.Organizer ?? "").Trim().ToLowerInvariant();
        // No reply is sent when the organizer is unknown or is this account itself.
        if (string.IsNullOrEmpty(organizer) || organizer.Equals(selfEmail, StringComparison.OrdinalIgnoreCase))
            return;
        var reply = Ics.BuildRsvp(ev, partstat, selfEmail, selfName);
        if (string.IsNullOrEmpty(reply))
            return;
        var verb = partstat == "ACCEPTED" ? "Accepted" : partstat == "DECLINED" ? "Declined" : "Tentative";
        // Start time converted to wall time in the event's time zone, formatted with the full date
        // and short time pattern of the current culture.
        var when = CalendarMath.UtcToWall(ev.StartMs, ev.Timezone).ToString("f");
        // The subject falls back to "Meeting" for a blank title and is cut to 240 characters; the
        // body line uses the raw title.
        var subject = $"{verb}: {(string.IsNullOrWhiteSpace(ev.Title) ? "Meeting" : ev.Title)}";
        if (subject.Length > 240) subject = subject[..240];
        var icsBytes = System.Text.Encoding.UTF8.GetBytes(reply);
        // Size and the SHA-256 hash (lowercase hex) are both taken over the UTF-8 bytes, not the
        // character count.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(icsBytes)).ToLowerInvariant();
        var documentId = "att_" + SeltaniaCrypto.RandomId(12);
        // Replies from the event's identity address only when it is one of this account's From
        // addresses; otherwise the primary address is used.
        var from = ev.IdentityAddress is { Length: > 0 } fa && FromAddresses.Contains(fa, StringComparer.OrdinalIgnoreCase) ? fa : Address;
        // Goes to the organizer alone, with no Cc or Bcc. The full ICS travels as one inline
        // chunk, while the CalendarInvitation copy is cut to 98,304 characters.
        await SendAsync(from, new[] { organizer }, Array.Empty<string>(), Array.Empty<string>(),
            subject, $"{verb}: {ev.Title}\nWhen: {when}", "", "", 0, ct,
            new[] {
                new MailAttachment {
                    Id = documentId,
                    Name = "invite-reply.ics",
                    Type = "text/calendar",
                    Size = icsBytes.Length,
                    Hash = hash,
                    Mode = "inline",
                    DataB64 = Convert.ToBase64String(icsBytes),
                    ChunkSize = 32768,
                    TotalChunks = 1,
                },
            },
            new CalendarInvitation {
                Ics = reply.Length > 98304 ? reply[..98304] : reply,
                Method = "REPLY",
                Filename = "invite-reply.ics",
            });
    }

    /// <summary>
    /// updatedAt is always the time of serialising, not the message's stored value, and
    /// originDeviceId marks this device as the source.
    /// </summary>
    private JsonObject MessageJson(MailMessage message, bool sentAsAlias)
    {
        var json = new JsonObject
        {
            ["v"] = 1,
            ["id"] = message.Id,
            ["threadId"] = message.ThreadId,
            ["senderId"] = AccountId,
            ["senderAddress"] = message.FromAddress, ["senderName"] = message.FromName, ["senderPrimaryAddress"] = Address,
            ["sentAsAlias"] = sentAsAlias,
            ["to"] = ToArray(message.To), ["cc"] = ToArray(message.Cc), ["bcc"] = ToArray(message.Bcc),
            ["subject"] = message.Subject, ["html"] = message.Html, ["text"] = message.Text,
            ["direction"] = message.Outgoing ? "outgoing" : "incoming", ["outgoing"] = message.Outgoing,
            ["receivedAs"] = message.ReceivedAs, ["archive"] = message.Archived, ["trash"] = message.Trash,
            ["starred"] = message.Starred, ["placementAt"] = message.PlacementAt, ["status"] = message.Status,
            ["createdAt"] = message.CreatedAt, ["updatedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["originDeviceId"] = Store.DeviceId,
            ["attachments"] = AttachmentArray(message.Attachments),
        };
        // The same invitation is written under both calendarInvitation and calendarReply, the two
        // object keys InvitationFromRemote reads.
        var invitation = InvitationJson(message.CalendarInvitation);
        if (invitation != null)
        {
            json["calendarInvitation"] = invitation;
            json["calendarReply"] = invitation.DeepClone();
        }
        return json;
    }

    /// <summary>
    /// Returns null unless the trimmed text contains BEGIN:VCALENDAR. The text is trimmed before it
    /// is cut to 98,304 characters. A given method is upper-cased, otherwise it is read from the
    /// ICS, and a blank filename becomes invite.ics, capped at 120 characters.
    /// </summary>
    private static JsonObject? InvitationJson(CalendarInvitation? invitation)
    {
        var ics = invitation?.Ics?.Trim() ?? "";
        if (ics.Length == 0 || !ics.Contains("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase))
            return null;
        if (ics.Length > 98_304)
            ics = ics[..98_304];
        var method = string.IsNullOrWhiteSpace(invitation!.Method)
            ? Ics.MethodOf(ics)
            : invitation.Method!.Trim().ToUpperInvariant();
        var filename = string.IsNullOrWhiteSpace(invitation.Filename) ? "invite.ics" : invitation.Filename!.Trim();
        if (filename.Length > 120)
            filename = filename[..120];
        return new JsonObject
        {
            ["ics"] = ics,
            ["method"] = method,
            ["filename"] = filename,
        };
    }

    private static CalendarInvitation? InvitationFromRemote(JsonObject remote)
    {
        // An invitation may arrive as a calendarInvitation or calendarReply
        // object, as raw ICS text, or as a calendar attachment.
        var raw = remote["calendarInvitation"] as JsonObject ?? remote["calendarReply"] as JsonObject;
        var ics = raw?["ics"]?.ToString()
            ?? remote["calendarInvitationIcs"]?.ToString()
            ?? "";
        ics = ics.Trim();
        if (ics.Length == 0)
        {
            // Attachments are scanned only when no ICS text was found, and the first one that
            // decodes to VCALENDAR text wins. Its method is used as MethodOf returns it, and its
            // name is not length-capped.
            foreach (var attachment in ParseAttachments(remote["attachments"]))
            {
                if (!LooksLikeCalendarAttachment(attachment) || string.IsNullOrEmpty(attachment.DataB64))
                    continue;
                try
                {
                    // FromBase64String throws on malformed input, and the catch below moves on to
                    // the next attachment.
                    var decoded = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(attachment.DataB64)).Trim();
                    if (decoded.Contains("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase))
                    {
                        return new CalendarInvitation
                        {
                            Ics = decoded.Length > 98_304 ? decoded[..98_304] : decoded,
                            Method = Ics.MethodOf(decoded),
                            Filename = string.IsNullOrWhiteSpace(attachment.Name) ? "invite.ics" : attachment.Name,
                        };
                    }
                }
                catch
                {
                    // Not decodable; try the next attachment.
                }
            }
            return null;
        }
        // Non-empty text without BEGIN:VCALENDAR returns null at once; attachments are not
        // consulted in that case.
        if (!ics.Contains("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase))
            return null;
        if (ics.Length > 98_304)
            ics = ics[..98_304];
        var method = raw?["method"]?.ToString();
        if (string.IsNullOrWhiteSpace(method))
            method = Ics.MethodOf(ics);
        return new CalendarInvitation
        {
            Ics = ics,
            Method = method!.Trim().ToUpperInvariant(),
            Filename = string.IsNullOrWhiteSpace(raw?["filename"]?.ToString()) ? "invite.ics" : raw!["filename"]!.ToString(),
        };
    }

    /// <summary>
    /// Any one test is enough: "invite.ICS" with an empty type counts, and so does a type of
    /// "text/calendar; charset=utf-8".
    /// </summary>
    private static bool LooksLikeCalendarAttachment(MailAttachment att)
    {
        var name = att.Name ?? "";
        var type = att.Type ?? "";
        return name.EndsWith(".ics", StringComparison.OrdinalIgnoreCase)
            || type.Contains("text/calendar", StringComparison.OrdinalIgnoreCase)
            || type.Contains("application/ics", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Apply an inbound METHOD:REQUEST, METHOD:CANCEL or METHOD:REPLY so the invite
    /// is reflected as a real event in the recipient's calendar.
    /// </summary>
    internal bool ApplyInboundCalendarInvitation(MailMessage message)
    {
        var invitation = message.CalendarInvitation;
        var ics = invitation?.Ics?.Trim() ?? "";
        // Mail without calendar text, or with no parsable events, changes nothing and returns
        // false.
        if (ics.Length == 0 || !ics.Contains("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase))
            return false;
        var method = string.IsNullOrWhiteSpace(invitation?.Method)
            ? Ics.MethodOf(ics)
            : invitation!.Method!.Trim().ToUpperInvariant();
        var parsed = Ics.Parse(ics, "personal");
        if (parsed.Count == 0)
            return false;
        var sender = (message.FromAddress ?? "").Trim().ToLowerInvariant();

        // METHOD:REPLY must update the organizer's own event, not create a
        // disconnected reply record. A reply only speaks for its sender.
        if (method == "REPLY")
        {
            // Drops every attendee except the sender, so an empty sender leaves no responders and
            // the reply updates nothing.
            foreach (var reply in parsed)
            {
                reply.Attendees = reply.Attendees
                    .Where(a => sender.Length > 0 && (a.Email ?? "").Trim().Equals(sender, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            return ApplyInboundCalendarReply(parsed);
        }

        var changed = false;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The address the mail arrived at, falling back to the primary address, decides which
        // identity owns the event.
        var recipient = !string.IsNullOrWhiteSpace(message.ReceivedAs)
            ? message.ReceivedAs!.Trim().ToLowerInvariant()
            : Address;
        foreach (var incoming in parsed)
        {
            var uid = incoming.SourceEventId ?? "";
            // An event with no id gets one derived from its UID through StableInviteEventId, so
            // matching below can find an earlier copy of the same UID.
            if (string.IsNullOrEmpty(incoming.Id) && !string.IsNullOrEmpty(uid))
                incoming.Id = Ics.StableInviteEventId(uid);
            incoming.Source = "ics";
            incoming.UpdatedAt = now;
            incoming.InvitationState = method == "CANCEL" ? "cancelled" : "received";
            var rsvp = incoming.RsvpStatus;
            // Any other RSVP value, null included, becomes needs-action.
            if (rsvp != "accepted" && rsvp != "declined" && rsvp != "tentative")
                incoming.RsvpStatus = "needs-action";
            // Scope this event to the mailbox address it was sent to.
            if (!string.IsNullOrEmpty(recipient) && FromAddresses.Contains(recipient, StringComparer.OrdinalIgnoreCase))
                incoming.IdentityAddress = recipient;
            else if (string.IsNullOrEmpty(incoming.IdentityAddress))
                incoming.IdentityAddress = Address;

            // A cancel removes each match whose organizer is the sender. It is never added as an
            // event, and it counts as a change only if something was removed.
            if (method == "CANCEL")
            {
                var before = Store.CalendarEvents.Count;
                Store.CalendarEvents.RemoveAll(e =>
                    (e.Id == incoming.Id
                    || (!string.IsNullOrEmpty(uid) && e.SourceEventId == uid)
                    || Ics.EventMatchesUid(e, uid))
                    && IsOrganizedBy(e, sender));
                if (Store.CalendarEvents.Count != before)
                    changed = true;
                continue;
            }

            // Only the first event matching by id, source UID or EventMatchesUid is considered.
            var index = Store.CalendarEvents.FindIndex(e =>
                e.Id == incoming.Id || (!string.IsNullOrEmpty(uid) && e.SourceEventId == uid) || Ics.EventMatchesUid(e, uid));
            if (index >= 0)
            {
                var existing = Store.CalendarEvents[index];
                // Only the event's organizer updates it, as only the organizer cancels it.
                if (!IsOrganizedBy(existing, sender))
                    continue;
                // Ignore a stale (lower sequence) update so a late delivery
                // doesn't roll a meeting back to an earlier version.
                if (existing.Sequence > incoming.Sequence)
                    continue;
                // This account counts as host when the stored meeting has a host token or URL, or
                // when the organizer is one of this account's From addresses.
                var hostExisting = !string.IsNullOrEmpty(existing.Meeting?.HostToken)
                    || !string.IsNullOrEmpty(existing.Meeting?.HostUrl)
                    || (!string.IsNullOrEmpty(existing.Organizer)
                        && FromAddresses.Contains(existing.Organizer, StringComparer.OrdinalIgnoreCase));
                // The incoming event replaces the stored one but keeps its creation time and
                // identity address.
                incoming.CreatedAt = existing.CreatedAt > 0 ? existing.CreatedAt : now;
                incoming.IdentityAddress = existing.IdentityAddress.Length > 0 ? existing.IdentityAddress : incoming.IdentityAddress;
                if (hostExisting)
                {
                    // The host owns its own RSVP answer; keep it across
                    // re-deliveries/updates.
                    incoming.InvitationState = existing.InvitationState;
                    incoming.Meeting ??= existing.Meeting;
                    incoming.RsvpStatus = existing.RsvpStatus;
                }
                // The whole event object is replaced, so any stored field not carried over above
                // is lost.
                Store.CalendarEvents[index] = incoming;
            }
            else
            {
                incoming.CreatedAt = now;
                Store.CalendarEvents.Add(incoming);
            }
            // Any accepted update or insert counts as a change, even when its content equals the
            // stored event.
            changed = true;
        }
        // Saves and raises once for the whole batch, not once per event.
        if (changed)
        {
            Store.Save();
            Raise();
        }
        return changed;
    }

    /// <summary>
    /// Finds the organizer's event by the reply's UID or id. Only accepted, declined and tentative
    /// answers are applied; a reply with none of these is skipped.
    /// </summary>
    private bool ApplyInboundCalendarReply(IReadOnlyList<CalendarEvent> replies)
    {
        var changed = false;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var reply in replies)
        {
            var uid = reply.SourceEventId ?? "";
            var index = Store.CalendarEvents.FindIndex(e =>
                Ics.EventMatchesUid(e, uid) || Ics.EventMatchesUid(e, reply.Id));
            if (index < 0)
                continue;

            var existing = Store.CalendarEvents[index];
            var responders = reply.Attendees.Where(a =>
                a.Status is "accepted" or "declined" or "tentative").ToList();
            if (responders.Count == 0)
                continue;

            // Attendees are rebuilt as new objects before statuses are changed.
            var attendees = existing.Attendees.Select(a => new CalendarAttendee
            {
                Email = a.Email,
                Name = a.Name,
                Status = a.Status,
                Role = a.Role,
                InvitationId = a.InvitationId,
                Verified = a.Verified,
            }).ToList();
            foreach (var responder in responders)
            {
                // Emails are matched case-insensitively; when two responders share an email, the
                // later one's status is kept.
                var attendeeIndex = attendees.FindIndex(a => a.Email.Equals(responder.Email, StringComparison.OrdinalIgnoreCase));
                if (attendeeIndex >= 0)
                {
                    attendees[attendeeIndex].Status = responder.Status;
                }
                else
                {
                    // An unknown responder is added to the event, with role required when the
                    // reply gives none.
                    attendees.Add(new CalendarAttendee
                    {
                        Email = responder.Email,
                        Name = responder.Name,
                        Status = responder.Status,
                        Role = string.IsNullOrEmpty(responder.Role) ? "required" : responder.Role,
                    });
                }
            }
            existing.Attendees = attendees;
            existing.UpdatedAt = now;
            Store.CalendarEvents[index] = existing;
            changed = true;
        }
        if (changed)
        {
            Store.Save();
            Raise();
        }
        return changed;
    }

    /// <summary>
    /// An empty sender never matches. Only the organizer is trimmed here; callers pass a sender
    /// that is already trimmed and lowercased.
    /// </summary>
    private static bool IsOrganizedBy(CalendarEvent ev, string sender)
    {
        var organizer = (ev.Organizer ?? "").Trim();
        return sender.Length > 0 && organizer.Equals(sender, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each recipient gets an independent deep copy with the Bcc list emptied and visibleTo set to
    /// that recipient.
    /// </summary>
    private static JsonObject OutboundCopy(JsonObject message, string recipient)
    {
        var copy = message.DeepClone().AsObject();
        copy["bcc"] = new JsonArray();
        copy["visibleTo"] = recipient;
        return copy;
    }

    // The gateway's copy: it delivers to the internet recipients listed in "recipients" (Bcc ones
    // included), and like every outbound copy it carries no Bcc list.
    private static JsonObject ExternalMessage(JsonObject message, List<string> external)
    {
        // Deep-cloned like OutboundCopy, so clearing bcc here leaves the source message untouched.
        var copy = message.DeepClone().AsObject();
        copy["bcc"] = new JsonArray();
        copy["recipients"] = ToArray(external);
        return copy;
    }
}
