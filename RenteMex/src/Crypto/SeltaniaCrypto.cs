using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RenteMex.Crypto;

/// <summary>JSON, id, base64 and address helpers. The keys, signatures and packets are in
/// SeltaniaCrypto.Keys.cs.</summary>
public static partial class SeltaniaCrypto
{
    private const string NativeDomain = "seltania.com";
    private static readonly Regex NativeLocal = new("^[a-z0-9](?:[a-z0-9._-]{0,62}[a-z0-9])?$");
    private static readonly Regex InternetAddress = new(
        @"^[a-z0-9.!#$%&'*+/=?^_`{|}~-]{1,64}@[a-z0-9](?:[a-z0-9-]*[a-z0-9])?(?:\.[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)+$");

    /// <summary>The member as text, "" when it is missing. Called as a plain static (via
    /// <c>using static</c>) as well as through the extension form below.</summary>
    public static string Str(JsonObject? o, string key) => o?[key]?.ToString() ?? "";

    public static string Str(this JsonNode? node, string key) => Str(node as JsonObject, key);

    /// <summary>A JSON number or numeric string as a long; anything else gives the fallback.</summary>
    public static long Long(JsonNode? node, long fallback = 0)
    {
        var text = node?.GetValueKind() switch
        {
            JsonValueKind.Number => node.ToJsonString(),
            JsonValueKind.String => node.GetValue<string>().Trim(),
            _ => null,
        };
        if (text is null) return fallback;
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return l;
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
               && d > long.MinValue && d < long.MaxValue ? (long)d : fallback;
    }

    /// <summary>A JSON bool, number (non-zero) or "true"/"false"/"1"/"0" string; else the fallback.</summary>
    public static bool Flag(JsonNode? node, bool fallback = false) => node?.GetValueKind() switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => Long(node) != 0,
        JsonValueKind.String => node.GetValue<string>().Trim().ToLowerInvariant() switch
        {
            "true" or "1" or "yes" => true,
            "false" or "0" or "no" => false,
            _ => fallback,
        },
        _ => fallback,
    };

    /// <summary>A random id of <paramref name="length"/> lowercase letters and digits.</summary>
    public static string RandomId(int length) =>
        RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyz0123456789", length);

    /// <summary>One line of user text: control characters out, whitespace collapsed, capped.</summary>
    public static string Clean(string? value, int maxLength)
    {
        var text = Regex.Replace(new string((value ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray()), @"\s+", " ").Trim();
        return text.Length > maxLength ? text[..maxLength].TrimEnd() : text;
    }

    public static string Base64UrlEncode(byte[] data) => Base64Url.EncodeToString(data);

    /// <summary>Base64url with or without padding; throws on '+' or '/', which standard base64
    /// uses.</summary>
    public static byte[] Base64UrlDecode(string? value) => Base64Url.DecodeFromChars(value ?? "");

    public static byte[] Base64Decode(string value) => Convert.FromBase64String(value);

    /// <summary>The address in "Name &lt;addr&gt;" or plain text, native or internet, lowercase;
    /// "" when there is none. A bare username is a native address.</summary>
    public static string AnyMailAddress(string raw)
    {
        var text = raw ?? "";
        var open = text.LastIndexOf('<');
        var close = text.LastIndexOf('>');
        if (open >= 0 && close > open) text = text[(open + 1)..close];
        var native = NormalizeMailAddress(text);
        return native.Length > 0 ? native : NormalizeInternetAddress(text);
    }

    /// <summary>A native address: "bob" or "Bob@Seltania.com" gives "bob@seltania.com"; anything
    /// else gives "".</summary>
    public static string NormalizeMailAddress(string input)
    {
        var text = (input ?? "").Trim().ToLowerInvariant();
        var at = text.LastIndexOf('@');
        var local = at < 0 ? text : text[..at];
        if (at >= 0 && text[(at + 1)..] != NativeDomain) return "";
        return NativeLocal.IsMatch(local) ? local + "@" + NativeDomain : "";
    }

    /// <summary>Any valid internet address, lowercase; "" when invalid.</summary>
    public static string NormalizeInternetAddress(string input)
    {
        var text = (input ?? "").Trim().ToLowerInvariant();
        return InternetAddress.IsMatch(text) ? text : "";
    }

    public static bool IsNativeAddress(string address) => NormalizeMailAddress(address).Length > 0;

    /// <summary>The direct chat thread id for a peer, the same on every device and for any casing
    /// of the address.</summary>
    public static string ChatThreadIdForPeer(string address)
    {
        var normalized = AnyMailAddress(address);
        if (normalized.Length == 0) normalized = (address ?? "").Trim().ToLowerInvariant();
        return "chat_" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)))[..24];
    }

    /// <summary>Recovery words trimmed, lowercased and single-spaced.</summary>
    public static string NormalizeRecoveryWords(string words) =>
        string.Join(' ', (words ?? "").ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
