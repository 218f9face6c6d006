/*
 * Carries one call-signalling event: its kind string and its JSON payload, both fixed at
 * construction.
 */
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Text.Json.Nodes;
using RenteMex.Crypto;
using RenteMex.Session;

namespace RenteMex.Session;

public sealed class CallSignalEventArgs : EventArgs {
    public CallSignalEventArgs(string kind, JsonObject payload) { Kind = kind; Payload = payload; }
    public string Kind { get; }
    public JsonObject Payload { get; }
}
