using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using RenteMex.Crypto;
using RenteMex.Meshes;
using RenteMex.Protocol;
using RenteMex.Security;
using RenteMex.Vault;

namespace RenteMex.Session;

public sealed partial class MailSession {
    private sealed partial record PendingSend(
        string From,
        List<string> To,
        List<string> Cc,
        List<string> Bcc,
        string Subject,
        string Body,
        string ThreadId,
        string ReplaceDraftId,
        long SendAt,
        List<MailAttachment> Attachments,
        bool AskConfirm);
}
