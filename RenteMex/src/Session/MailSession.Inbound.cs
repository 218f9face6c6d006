/*
 * Decrypts inbound packets, sends each to a handler chosen by its kind, and stores incoming chat
 * messages and receipts. Delivered mail passes the block list or the approval check, then rules,
 * storage, stored flags, calendar invitations, a vacation reply and a delivery receipt. The
 * remaining sync kinds need payload version 1 and update or delete stored messages, contacts,
 * folders, calendar events, chats and drafts. ImportChat finds or creates the chat thread before
 * adding the message. InboundAuthorization returns "allow", "deny" or "request" for both mail and
 * chat, using the lists in Store.Settings.
 */
namespace RenteMex.Session;
using System.Buffers;using System.Text;using System.Text.Json;using System.Text.Json.Nodes;using System.Text.RegularExpressions;using RenteMex.Crypto;using RenteMex.Vault;
public sealed partial class MailSession{
/// <summary>
/// The seen set is supplied by the caller and is used only to skip operation ids that start with
/// "mailsync_".
/// </summary>
private void ImportPacket(JsonObject packet,HashSet<string> seen){
 var decrypted=SeltaniaCrypto.DecryptMailPacket(Profile,packet,Store.DeviceMailboxId);
 // A packet that fails to decrypt is dropped without any error.
 if(decrypted==null)return;
 var kind=SeltaniaCrypto.Str(decrypted,"kind");
 // A missing or non-object payload becomes an empty object, so later lookups yield null and the
 // packet falls through without throwing.
 var payload=decrypted["payload"] as JsonObject??new JsonObject();
 if(kind=="mail-message"||kind=="mail-external-inbound"){
  if(payload["message"] is JsonObject incoming){
   var imported=FromRemote(incoming,"inbox");
   imported.Outgoing=false;imported.Unread=true;
   // Block-list entries are matched against the lowercased sender. A blocked message is marked
   // junk and trash and skips the approval check, but rules still run on it afterwards.
   if(Store.Settings.BlockedSenders.Contains(imported.FromAddress.ToLowerInvariant())){imported.Junk=true;imported.Trash=true;}
   else ApplyApprovedContacts(imported);
   ApplyRules(imported);
   Store.Upsert(imported);
   ApplyStoredFlags(imported);
   ApplyInboundCalendarInvitation(imported);
   MaybeQueueVacationReply(imported);
   // A delivery receipt goes out for every imported message, including ones just marked junk.
   SendReceiptAsync(imported,"mail-delivered");
  }
  // A mail kind without a "message" object is consumed here and does nothing.
  return;
 }
 if(kind=="mail-file-chunk"){ImportFileChunk(payload);return;}
 if(kind=="mail-chat-file-chunk"){ImportChatFileChunk(payload,packet);return;}
 if(kind=="mail-recall"){ImportRecall(payload);return;}
 if(kind=="mail-delivered"||kind=="mail-read"){ImportReceipt(kind,payload,packet);return;}
 if(kind=="mail-chat-message"){ImportChat(payload,packet,remote:true);return;}
 if(kind=="mail-chat-delivered"||kind=="mail-chat-read"){ImportChatReceipt(kind,payload);return;}
 // Call signals are matched by either of two prefixes, so every "mail-call-*" or "call-*" kind
 // reaches one handler.
 if(kind.StartsWith("mail-call-",StringComparison.Ordinal)||kind.StartsWith("call-",StringComparison.Ordinal)){ImportCallSignal(kind,payload);return;}
 // Only the sync kinds below are version-checked. A missing "v" reads as 0, so such packets are
 // dropped.
 if(SeltaniaCrypto.Long(payload["v"],0L)!=1L)return;
 var operationId=payload["operationId"]?.ToString()??"";
 // The id is recorded before its handler runs, so it counts as seen even if handling then fails.
 // Ids with other prefixes are never deduplicated.
 if(operationId.StartsWith("mailsync_",StringComparison.Ordinal)){if(seen.Contains(operationId))return;seen.Add(operationId);}
 switch(kind){
  case "mail-sync-message":{
   if(payload["message"] is not JsonObject message)return;
   // The folder comes from the message's own outgoing flag: "sent" when true, otherwise "inbox",
   // which is also used when the flag is missing.
   var synced=FromRemote(message,SeltaniaCrypto.Flag(message["outgoing"],false)?"sent":"inbox");
   Store.Upsert(synced);
   ApplyStoredFlags(synced);
   ApplyInboundCalendarInvitation(synced);
   return;}
  case "mail-sync-message-delete":Store.DeleteMessage(payload["messageId"]?.ToString()??"");return;
  case "mail-sync-contact":ImportContactsNode(payload["contact"]??payload["contacts"]);return;
  case "mail-sync-contact-delete":Store.DeleteContact(payload["address"]?.ToString()??"");return;
  case "mail-sync-profile":MergeProfile(payload["profile"] as JsonObject);return;
  // Flags may arrive as a nested "flags" object or as the payload's own fields.
  case "mail-sync-thread":ApplyThreadFlags(SeltaniaCrypto.Str(payload,"threadId"),payload["flags"] as JsonObject??payload);return;
  case "mail-sync-folder":{
   // Only folders whose id starts with "folder_" are accepted, and reserved names are rejected. A
   // folder with no name is saved as "Label".
   if(payload["folder"] is not JsonObject folder||!(folder["id"]?.ToString()??"").StartsWith("folder_",StringComparison.Ordinal))return;
   var name=folder["name"]?.ToString()??"Label";
   if(IsReservedFolderName(name))return;
   Store.SaveFolder(new MailFolder{Id=folder["id"]!.ToString(),Name=name,CreatedAt=SeltaniaCrypto.Long(folder["createdAt"],0L),UpdatedAt=SeltaniaCrypto.Long(folder["updatedAt"],0L)});
   return;}
  case "mail-sync-folder-delete":Store.DeleteFolder(payload["folderId"]?.ToString()??"");return;
  case "mail-sync-join":HandleSyncJoin(payload);return;
  case "mail-sync-blob-manifest":ImportBlobManifest(payload);return;
  case "mail-sync-blob-chunk":ImportBlobChunk(payload);return;
  case "mail-sync-calendar-event":
   if(payload["event"] is JsonObject calendarEvent)ImportCalendarEvent(calendarEvent);
   return;
  case "mail-sync-calendar-event-delete":Store.CalendarEvents.RemoveAll(e=>e.Id==(payload["eventId"]?.ToString()??""));return;
  case "mail-sync-chat-message":ImportChat(payload,packet);return;
  case "mail-sync-chat-message-delete":Store.ChatMessages.RemoveAll(m=>m.Id==(payload["messageId"]?.ToString()??""));return;
  case "mail-sync-chat-thread-delete":{
   var threadId=payload["threadId"]?.ToString()??"";
   Store.ChatMessages.RemoveAll(m=>m.ThreadId==threadId);
   // Deleting a chat thread also removes any thread whose group id matches, so a group is removed
   // by either of its ids.
   Store.ChatThreads.RemoveAll(t=>t.Id==threadId||t.GroupId==threadId);
   return;}
  case "mail-sync-draft":
   if(payload["draft"] is JsonObject draft)MergeDraft(draft);
   return;
  case "mail-sync-draft-delete":ApplyDraftDelete(payload["draftId"]?.ToString()??"",SeltaniaCrypto.Long(payload["deletedAt"],0L));return;
 }
}

/// <summary>
/// remote is true only on the live chat path in ImportPacket. Synced copies take the default of
/// false.
/// </summary>
private void ImportChat(JsonObject payload,JsonObject packet,bool remote=false){
 var msg=payload["message"] as JsonObject??payload;
 var text=msg["text"]?.ToString()??"";
 // A message without an id gets a random one, so the duplicate check on the next line only catches
 // messages that carry an id.
 var id=msg["id"]?.ToString()??"chatmsg_"+SeltaniaCrypto.RandomId(12);
 if(Store.ChatMessages.Any(m=>m.Id==id))return;
 var threadJson=payload["thread"] as JsonObject;
 if(threadJson!=null)MergeChatThread(threadJson);
 var sender=SeltaniaCrypto.AnyMailAddress(msg["senderAddress"]?.ToString()??"");
 // If no mail address can be parsed, the raw senderAddress is used, or else the packet's
 // senderName, trimmed and lowercased.
 if(string.IsNullOrEmpty(sender))sender=(msg["senderAddress"]?.ToString()??packet["senderName"]?.ToString()??"").Trim().ToLowerInvariant();
 // Only this account's own synced copies are outgoing; a chat from another account never is.
 var outgoing=!remote&&(SeltaniaCrypto.Flag(msg["outgoing"],false)||sender.Equals(Address,StringComparison.OrdinalIgnoreCase));
 // An empty text is kept only when the message has an explicit id.
 if(string.IsNullOrWhiteSpace(text)&&string.IsNullOrEmpty(msg["id"]?.ToString()))return;
 var incomingThreadId=msg["threadId"]?.ToString()??threadJson?["id"]?.ToString()??"";
 var groupId=msg["groupId"]?.ToString()??threadJson?["groupId"]?.ToString()??"";
 var selfNote=SeltaniaCrypto.Flag(threadJson?["selfNote"],false)||incomingThreadId=="chat_self"||string.Equals(threadJson?["peerAddress"]?.ToString(),"self",StringComparison.OrdinalIgnoreCase);
 var peerAddress=threadJson?["peerAddress"]?.ToString()??msg["peerAddress"]?.ToString()??"";
 // For outgoing messages the peer is the thread's other party, not the sender, who is this
 // account. A group message has no peer, so it never lands in the sender's direct thread.
 var peer=!string.IsNullOrEmpty(groupId)?"":outgoing?peerAddress:sender;
 // For example, a group message has an empty peer, so the canonical id falls back to its incoming
 // thread id. A direct message from a peer uses the id derived from that peer's address.
 var canonical=selfNote?"chat_self":string.IsNullOrEmpty(peer)?incomingThreadId:SeltaniaCrypto.ChatThreadIdForPeer(peer);
 // A direct chat from a denied sender is dropped before any thread or message is stored.
 var auth=outgoing||selfNote||!string.IsNullOrEmpty(groupId)?"allow":InboundAuthorization(sender);
 if(auth=="deny")return;
 // Lookup order: exact thread id, then group id, then canonical id, then the peer address compared
 // without case.
 var thread=Store.ChatThreads.FirstOrDefault(t=>!string.IsNullOrEmpty(incomingThreadId)&&t.Id==incomingThreadId)
  ??Store.ChatThreads.FirstOrDefault(t=>!string.IsNullOrEmpty(groupId)&&(t.Id==groupId||t.GroupId==groupId))
  ??Store.ChatThreads.FirstOrDefault(t=>!string.IsNullOrEmpty(canonical)&&t.Id==canonical)
  ??Store.ChatThreads.FirstOrDefault(t=>!string.IsNullOrEmpty(peer)&&t.PeerAddress.Equals(peer,StringComparison.OrdinalIgnoreCase));
 if(thread==null&&selfNote)thread=EnsureNotesToSelf();
 if(thread==null){
  // A new thread takes the group id first, then the incoming thread id, then the canonical id. If
  // all are empty, the message is dropped.
  var newId=!string.IsNullOrEmpty(groupId)?groupId:!string.IsNullOrEmpty(incomingThreadId)?incomingThreadId:canonical;
  if(string.IsNullOrEmpty(newId))return;
  thread=new ChatThread{Id=newId,Kind=selfNote?"self":string.IsNullOrEmpty(groupId)?"direct":"group",GroupId=groupId,PeerAddress=selfNote?"self":string.IsNullOrEmpty(groupId)?peer:"",PeerName=selfNote?"Notes to self":msg["senderName"]?.ToString()??peer,SelfNote=selfNote,UpdatedAt=SeltaniaCrypto.Long(msg["createdAt"],DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())};
  Store.ChatThreads.Add(thread);
 }else{
  if(string.IsNullOrEmpty(groupId)&&!string.IsNullOrEmpty(peer)&&!selfNote)thread.PeerAddress=peer;
  // The peer name is only refreshed from incoming direct messages, never from this account's own
  // copies.
  if(!thread.IsGroup&&!selfNote&&!string.IsNullOrWhiteSpace(msg["senderName"]?.ToString())&&!outgoing)thread.PeerName=msg["senderName"]!.ToString();
  if(selfNote)thread.SelfNote=true;
 }
 // A group message carries its members, so whoever receives it can reply to all of them.
 if(thread.IsGroup&&msg["members"] is JsonArray members&&members.Count>0)thread.Members=members.Deserialize<List<ChatMember>>(JsonSerializerOptions.Web)!;
 // Without a senderName, the sender is this account's address for outgoing messages and the
 // resolved sender otherwise.
 Store.ChatMessages.Add(new ChatMessage{Id=id,ThreadId=thread.Id,Text=text,Outgoing=outgoing,SenderName=msg["senderName"]?.ToString()??(outgoing?Address:sender),CreatedAt=SeltaniaCrypto.Long(msg["createdAt"],DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),Status=outgoing?"sent":"received",Attachments=ParseAttachments(msg["attachments"])});
 thread.LastPreview=text;
 // An archived message from the transfer file is no new arrival: the thread keeps the unread count it carried.
 if(!outgoing&&payload["archived"]==null)thread.Unread++;
 if(!outgoing&&!thread.IsGroup&&!thread.SelfNote){
  // The increment above is undone for requests, so they show no unread count.
  if(auth=="request"){thread.Request=true;thread.Unread=0;}
  else thread.Request=false;
 }
 // UpdatedAt is set to the import time, not the message's createdAt as when the thread is first
 // created.
 thread.UpdatedAt=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
 // Requests still receive a delivery receipt. Group threads have an empty peer address, so
 // SendChatReceiptAsync returns at once for them.
 if(!thread.SelfNote&&!outgoing)SendChatReceiptAsync(thread,"mail-chat-delivered");
}

private JsonObject ChatThreadJson(ChatThread t){
 return new JsonObject{["id"]=t.Id,["kind"]=t.Kind,["peerAddress"]=t.PeerAddress,["peerName"]=t.PeerName,["groupId"]=t.GroupId,["lastPreview"]=t.LastPreview,["unread"]=t.Unread,["selfNote"]=t.SelfNote,["request"]=t.Request,["updatedAt"]=t.UpdatedAt};
}
private JsonObject ChatMessageJson(ChatMessage m){
 // senderAddress is always this account's address, whatever the message's Outgoing value.
 return new JsonObject{["v"]=2,["id"]=m.Id,["threadId"]=m.ThreadId,["text"]=m.Text,["outgoing"]=m.Outgoing,["status"]=m.Status,["createdAt"]=m.CreatedAt,["senderAddress"]=Address,["senderName"]=m.SenderName,["attachments"]=AttachmentArray(m.Attachments)};
}
private void QueueChatSync(ChatThread thread,ChatMessage message){
 // The sync is queued first, then outbox processing is started without awaiting it.
 QueueSync("mail-sync-chat-message",new JsonObject{["message"]=ChatMessageJson(message),["thread"]=ChatThreadJson(thread)},"live",null);
 ProcessOutboxAsync(default);
}
private void ImportChatReceipt(string kind,JsonObject payload){
 var id=payload["messageId"]?.ToString()??"";
 // Receipts only change this account's outgoing messages. An unknown id is ignored and nothing is
 // saved.
 var message=Store.ChatMessages.FirstOrDefault(m=>m.Id==id&&m.Outgoing);
 if(message==null)return;
 message.Status=kind=="mail-chat-read"?"read":"delivered";
 Store.Save();
 Raise();
}
private async Task SendChatReceiptAsync(ChatThread thread,string kind){
 if(thread.SelfNote||string.IsNullOrEmpty(thread.PeerAddress))return;
 try{
  // The second argument is true when the peer address is not a native address.
  var recipient=await ResolvePeerAsync(thread.PeerAddress,!SeltaniaCrypto.IsNativeAddress(thread.PeerAddress),default);
  // The receipt names the newest incoming message in the thread, or an empty id when there is
  // none.
  var last=Store.ChatMessages.LastOrDefault(m=>m.ThreadId==thread.Id&&!m.Outgoing);
  var packet=SeltaniaCrypto.CreateMailPacket(Profile,recipient,thread.Id,kind,new JsonObject{["messageId"]=last?.Id??"",["threadId"]=thread.Id,["at"]=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()});
  Store.EnqueueOutbox(new JsonObject{["id"]=packet["id"]!.DeepClone(),["packet"]=packet,["recipientAddress"]=thread.PeerAddress,["transport"]="native",["kind"]=kind,["attempts"]=0,["sendAt"]=0});
  _=ProcessOutboxAsync(default);
 }catch{}
}
/// <summary>
/// Returns "allow", "deny" or "request". A blocked sender is denied first, whatever the other
/// settings. Otherwise empty strings and values without '@' are allowed, and approval is checked
/// before the declined list, so an approved address wins.
/// </summary>
private string InboundAuthorization(string address){
 // Null becomes empty, and the address is trimmed and lowercased before every list lookup, so list
 // entries must be stored in lowercase to match.
 var addr=(address??"").Trim().ToLowerInvariant();
 if(Store.Settings.BlockedSenders.Contains(addr))return "deny";
 if(!Store.Settings.ApprovedContactsOnly)return "allow";
 if(string.IsNullOrEmpty(addr)||!addr.Contains('@'))return "allow";
 if(addr.Equals(Address,StringComparison.OrdinalIgnoreCase))return "allow";
 if(Store.Settings.ApprovedAddresses.Contains(addr))return "allow";
 // Declined senders are denied without creating a request.
 if(Store.Settings.DeclinedAddresses.Contains(addr))return "deny";
 return "request";
}
private void ApproveAddresses(IEnumerable<string> addresses){
 // Entries without '@' are discarded. If none remain, settings are not changed and no profile sync
 // is queued.
 var list=addresses.Select(a=>(a??"").Trim().ToLowerInvariant()).Where(a=>a.Contains('@')).ToList();
 if(list.Count==0)return;
 foreach(var addr in list){
  if(!Store.Settings.ApprovedAddresses.Contains(addr))Store.Settings.ApprovedAddresses.Add(addr);
  // Approving an address also removes it from the declined list, so a later check on it returns
  // "allow".
  Store.Settings.DeclinedAddresses.RemoveAll(s=>s==addr);
 }
 // The approved list is capped at 500, keeping the newest entries; the earliest are dropped.
 if(Store.Settings.ApprovedAddresses.Count>500)Store.Settings.ApprovedAddresses=Store.Settings.ApprovedAddresses.TakeLast(500).ToList();
 Store.Settings.UpdatedAt=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
 // Settings changes are shared through the profile sync, together with the new UpdatedAt.
 QueueProfileSync();
}
/// <summary>
/// A denied sender's mail is marked junk and trash. A request has junk, archived and trash cleared
/// and its Request flag set, while allowed mail is left unchanged.
/// </summary>
private void ApplyApprovedContacts(MailMessage imported){
 var auth=InboundAuthorization(imported.FromAddress);
 if(auth=="allow")return;
 if(auth=="deny"){imported.Junk=true;imported.Trash=true;imported.Request=false;return;}
 imported.Request=true;imported.Junk=false;imported.Archived=false;imported.Trash=false;
}
}
