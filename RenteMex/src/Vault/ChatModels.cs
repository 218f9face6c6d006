using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace RenteMex.Vault;

public sealed class ChatThread
{
    public string Id { get; set; } = "";
    /// <summary>"direct", "group" or "self".</summary>
    public string Kind { get; set; } = "direct";
    public string GroupId { get; set; } = "";
    public string PeerAddress { get; set; } = "";
    public string PeerName { get; set; } = "";
    public string LastPreview { get; set; } = "";
    public bool SelfNote { get; set; }
    public bool Request { get; set; }
    public int Unread { get; set; }
    public long UpdatedAt { get; set; }
    public List<ChatMember> Members { get; set; } = new();

    [JsonIgnore]
    public bool IsGroup => Kind == "group" || !string.IsNullOrEmpty(GroupId);
}

public sealed class ChatMessage
{
    public string Id { get; set; } = "";
    public string ThreadId { get; set; } = "";
    public string Text { get; set; } = "";
    public string SenderName { get; set; } = "";
    /// <summary>"sent", "received", "delivered" or "read".</summary>
    public string Status { get; set; } = "";
    public bool Outgoing { get; set; }
    public long CreatedAt { get; set; }
    public List<MailAttachment> Attachments { get; set; } = new();
}

public sealed class ChatMember
{
    public string Address { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>"admin" or "member".</summary>
    public string Role { get; set; } = "member";
}

/// <summary>The call in progress. A direct call is "p2p"; in a conference this device is the
/// "hub" that mixes, or a "leaf".</summary>
public sealed class LiveCall
{
    public string Id { get; set; } = "";
    /// <summary>An address, or a group id ("grp_…").</summary>
    public string Peer { get; set; } = "";
    public string Kind { get; set; } = "voice";
    public string Direction { get; set; } = "";
    public string Status { get; set; } = "";
    public string Mode { get; set; } = "p2p";
    public string HubAddress { get; set; } = "";
    public List<string> Participants { get; set; } = new();
    public List<CallLeg> Legs { get; } = new();
    public JsonObject? PendingOffer { get; set; }
    public JsonObject? PendingAnswer { get; set; }
    public List<JsonObject> PendingIce { get; } = new();

    public bool IsHub => Mode == "hub";
    public bool IsConference => Mode is "hub" or "leaf";

    /// <summary>The leg for an address (any casing), added when new.</summary>
    public CallLeg Leg(string address)
    {
        var leg = Legs.FirstOrDefault(l => l.Address.Equals(address, StringComparison.OrdinalIgnoreCase));
        if (leg is null) Legs.Add(leg = new CallLeg { Address = address });
        return leg;
    }
}

/// <summary>One remote party of a call and its pending signalling.</summary>
public sealed class CallLeg
{
    public string Address { get; set; } = "";
    public string Status { get; set; } = "ringing";
    public JsonObject? PendingOffer { get; set; }
    public JsonObject? PendingAnswer { get; set; }
    public List<JsonObject> PendingIce { get; } = new();
}
