namespace RenteMex.Calls;

/// <summary>
/// Shared user-visible copy for incoming / missed-call notifications (tray, toast).
/// </summary>
public static class CallAnnounce
{
    /// <summary>
    /// Only "video" in any letter case gets the video title; null, empty or any other kind falls
    /// back to voice.
    /// </summary>
    public static string IncomingTitle(string kind) =>
        string.Equals(kind, "video", StringComparison.OrdinalIgnoreCase) ? "Incoming video call" : "Incoming voice call";

    public static string IncomingBody(string from)
    {
        // Null and whitespace-only senders collapse to empty, so the toast never shows a bare
        // "from ".
        var who = (from ?? "").Trim();
        return string.IsNullOrEmpty(who) ? "Someone is calling you" : $"from {who}";
    }

    public static string IncomingStatus(string kind, string from)
    {
        var who = (from ?? "").Trim();
        return string.IsNullOrEmpty(who) ? IncomingTitle(kind) : $"{IncomingTitle(kind)} from {who}";
    }

    /// <summary>Windows toast payload (tray + WinRT) for an incoming ring.</summary>
    public static string IncomingToastXml(string kind, string from)
    {
        // Both strings are XML-escaped because the sender name lands inside toast markup; an
        // unescaped "<" or "&" would break the payload.
        var title = Esc(IncomingTitle(kind));
        var body = Esc(IncomingBody(from));
        return "<toast scenario=\"incomingCall\" duration=\"long\"><visual><binding template=\"ToastGeneric\">" +
               $"<text>{title}</text><text>{body}</text>" +
               "</binding></visual><audio silent=\"true\"/></toast>";
    }

    public static string OutgoingCalling() => "Calling…";

    public static string NoAnswer() => "No answer.";

    /// <summary>
    /// Any reason other than "unavailable" (including null) reads as busy.
    /// </summary>
    public static string DeclineCopy(string? reason) =>
        string.Equals(reason?.Trim(), "unavailable", StringComparison.OrdinalIgnoreCase)
            ? "Unavailable"
            : "Busy";

    public static string UnavailableCopy() => "Unavailable";

    public static string EndedCopy() => "Call ended";

    private static string Esc(string value) =>
        value.Replace("&", "&amp;", StringComparison.Ordinal)
             .Replace("<", "&lt;", StringComparison.Ordinal)
             .Replace(">", "&gt;", StringComparison.Ordinal)
             .Replace("\"", "&quot;", StringComparison.Ordinal);
}
