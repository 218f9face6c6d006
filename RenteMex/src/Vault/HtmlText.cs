/*
 * Turns mail bodies into plain text or into HTML fit for display. DecodeAndStrip isolates the body
 * with ExtractBody, unwinds nested entity encoding, then removes tags and tidies whitespace.
 * FullText, DisplayHtml and AsHtml each pick a message part or a string and send it through these
 * helpers. FromRtf separately converts an RTF subset into paragraph HTML.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace RenteMex.Vault;

public static class HtmlText
{
    public static string Strip(string html) => DecodeAndStrip(html);

    public static string DecodeAndStrip(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var html = ExtractBody(value);
        // Decoding repeats until nothing changes, up to four passes, so doubly encoded tags are
        // stripped too: "&amp;lt;b&amp;gt;Hi" becomes "&lt;b&gt;Hi", then "<b>Hi", and ends as
        // "Hi".
        for (var i = 0; i < 4; i++)
        {
            var decoded = WebUtility.HtmlDecode(html);
            if (decoded == html)
            {
                break;
            }

            html = decoded;
        }

        // Script and style blocks go first, content and all. The backreference makes the closing
        // tag match the opening name.
        html = Regex.Replace(html, @"<(script|style)[^>]*>[\s\S]*?</\1>", " ", RegexOptions.IgnoreCase);
        html = Regex.Replace(html, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
        html = Regex.Replace(html, @"</p\s*>", "\n\n", RegexOptions.IgnoreCase);
        html = Regex.Replace(html, @"<[a-zA-Z/!?][^>]*>", " "); // a tag opens with a name, '/', '!' or '?'; "a < b" is text
        // Spaces before a newline are dropped, three or more newlines fold to one blank line, and
        // runs of spaces or tabs fold to one space.
        html = Regex.Replace(html, @"[ \t]+\n", "\n");
        html = Regex.Replace(html, @"\n{3,}", "\n\n");
        html = Regex.Replace(html, @"[ \t]{2,}", " ");
        return html.Trim();
    }

    public static bool LooksLikeMarkup(string value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && (value.Contains('<') || value.Contains("&lt;") || value.Contains("&amp;") || value.Contains("&gt;"));
    }

    public static string ExtractBody(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return "";
        }

        var value = html.Trim();
        // The capture is greedy, so it runs to the last </body>. Without a body element, only the
        // doctype, the html tags and the head block are removed.
        var body = Regex.Match(value, @"<body[^>]*>([\s\S]*)</body>", RegexOptions.IgnoreCase);
        if (body.Success)
        {
            return body.Groups[1].Value.Trim();
        }

        value = Regex.Replace(value, @"<!doctype[^>]*>", "", RegexOptions.IgnoreCase);
        value = Regex.Replace(value, @"</?html[^>]*>", "", RegexOptions.IgnoreCase);
        value = Regex.Replace(value, @"<head[^>]*>[\s\S]*?</head>", "", RegexOptions.IgnoreCase);
        return value.Trim();
    }

    public static string FullText(MailMessage message)
    {
        var fromHtml = DecodeAndStrip(message.Html);
        // Text is stripped only when it looks like markup; otherwise it is trimmed, with null read
        // as empty.
        var fromText = LooksLikeMarkup(message.Text) ? DecodeAndStrip(message.Text) : (message.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(fromHtml))
        {
            return fromText;
        }

        if (string.IsNullOrWhiteSpace(fromText))
        {
            return fromHtml;
        }

        // When both parts have content the longer result wins, and ties go to the HTML part.
        return fromHtml.Length >= fromText.Length ? fromHtml : fromText;
    }

    public static string DisplayHtml(MailMessage message)
    {
        var source = string.IsNullOrWhiteSpace(message.Html) ? message.Text ?? "" : message.Html;
        var value = ExtractBody(source);
        var markup = value; // as sent: the viewer reads its entities as text

        // Only the plain-text path uses the decoded copy; raw markup is returned undecoded.
        for (var i = 0; i < 3; i++)
        {
            var decoded = WebUtility.HtmlDecode(value);
            if (decoded == value)
            {
                break;
            }

            value = decoded;
        }

        value = value.Trim();
        // A source that holds both '<' and '>' as sent is returned as HTML.
        if (markup.Contains('<') && markup.Contains('>'))
        {
            return markup;
        }

        var text = DecodeAndStrip(value);
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        // Otherwise each stripped line is encoded and wrapped in its own paragraph, and a blank
        // line yields <p></p>.
        return string.Concat(text.Replace("\r\n", "\n").Split('\n')
            .Select(line => "<p>" + WebUtility.HtmlEncode(line) + "</p>"));
    }

    public static string AsHtml(string body)
    {
        var value = (body ?? "").Trim();
        if (value.Length == 0)
        {
            return "";
        }

        // Only strings with a raw '<' and no encoded <p> tag are returned as markup. Others are
        // decoded, stripped and rewrapped line by line, so "&lt;p&gt;Hi&lt;/p&gt;" strips to "Hi"
        // and returns "<p>Hi</p>".
        if (LooksLikeMarkup(value) && !value.Contains("&lt;p&gt;") && value.Contains('<'))
        {
            return ExtractBody(value);
        }

        return string.Concat(DecodeAndStrip(value).Replace("\r\n", "\n").Split('\n')
            .Select(line => "<p>" + WebUtility.HtmlEncode(line) + "</p>"));
    }

    // Converts an RTF subset to HTML: paragraphs and the b/i/u/ulnone formatting.
    // Header groups (font, colour and style tables, {\*...}) are skipped, \uN is
    // taken as that character without its fallback, and \'xx is read in the code
    // page \ansicpg names. Other control words are dropped with their argument;
    // escaped braces and backslashes are kept as literal text.
    public static string FromRtf(string rtf)
    {
        var html = new StringBuilder("<p>");
        var bold = false;
        var italic = false;
        var underline = false;
        var codePage = Encoding.Latin1;
        var fallback = 1;

        var i = 0;
        while (i < rtf.Length)
        {
            var c = rtf[i];
            // A group that opens with \* or a header table is skipped whole by counting brace
            // depth. Each escaped character is stepped over, so \{ and \} do not count. The
            // increment after the loop passes the closing brace, and an unclosed group consumes
            // the rest of the input.
            if (c == '{' && Regex.IsMatch(rtf.AsSpan(i + 1), @"^\\(\*|fonttbl|colortbl|stylesheet)(?![a-z])"))
            {
                for (var depth = 0; i < rtf.Length; i++)
                {
                    if (rtf[i] == '\\') i++;
                    else if (rtf[i] == '{') depth++;
                    else if (rtf[i] == '}' && --depth == 0) break;
                }

                i++;
                continue;
            }

            // Other braces are dropped. Formatting is not saved or restored per group; only
            // control words change it.
            if (c is '{' or '}')
            {
                i++;
                continue;
            }

            if (c == '\\')
            {
                i++;
                if (i >= rtf.Length)
                {
                    break;
                }

                if (rtf[i] is '\\' or '{' or '}')
                {
                    html.Append(EncodeHtml(rtf[i])); // escaped literal
                    i++;
                    continue;
                }

                // \'xx needs two hex digits. The byte is decoded in the current code page and then
                // HTML-encoded.
                if (rtf[i] == '\'' && i + 2 < rtf.Length
                    && int.TryParse(rtf.AsSpan(i + 1, 2), System.Globalization.NumberStyles.HexNumber,
                        null, out var code))
                {
                    html.Append(WebUtility.HtmlEncode(codePage.GetString([(byte)code]))); // a byte in the code page
                    i += 3;
                    continue;
                }

                var start = i;
                while (i < rtf.Length && char.IsLetter(rtf[i]))
                {
                    i++;
                }

                var word = rtf[start..i];
                var negative = false;
                if (i < rtf.Length && rtf[i] == '-')
                {
                    negative = true;
                    i++;
                }

                var digits = i;
                while (i < rtf.Length && char.IsDigit(rtf[i]))
                {
                    i++;
                }

                // With no digits the number is 0. So \b turns bold on, \b0 turns it off, and \b2
                // turns it on.
                var number = int.TryParse(rtf.AsSpan(digits, i - digits), out var n) ? (negative ? -n : n) : 0;
                var on = !negative && (i == digits || number != 0); // \b, \i, \ul on; \b0, \i0, \ul0 off

                if (i < rtf.Length && rtf[i] == ' ')
                {
                    i++;
                }

                switch (word)
                {
                    case "b":
                        Tag(html, ref bold, on, "strong");
                        break;
                    case "i":
                        Tag(html, ref italic, on, "em");
                        break;
                    case "ul":
                        Tag(html, ref underline, on, "u");
                        break;
                    case "ulnone":
                        Tag(html, ref underline, false, "u");
                        break;
                    case "par" or "line":
                        // A paragraph or line break closes all open formatting, u first, then em,
                        // then strong, and does not reopen it.
                        Tag(html, ref underline, false, "u");
                        Tag(html, ref italic, false, "em");
                        Tag(html, ref bold, false, "strong");
                        html.Append("</p><p>");
                        break;
                    case "tab":
                        html.Append("&nbsp;&nbsp;&nbsp;&nbsp;");
                        break;
                    case "ansicpg":
                        // An unsupported code page yields null, and the current one is kept.
                        codePage = CodePagesEncodingProvider.Instance.GetEncoding(number) ?? codePage;
                        break;
                    case "uc":
                        fallback = number;
                        break;
                    case "u":
                        html.Append(EncodeHtml((char)(number < 0 ? number + 65536 : number)));
                        for (var k = 0; k < fallback && i < rtf.Length && rtf[i] is not ('{' or '}'); k++)
                        {
                            i += rtf[i] == '\\' && i + 1 < rtf.Length && rtf[i + 1] == '\'' ? 4 : 1;
                        }

                        break;
                    default:
                        break; // other control words are ignored
                }
            }
            else if (c is '\n' or '\r')
            {
                i++; // structural newlines, not content
            }
            else
            {
                html.Append(EncodeHtml(c));
                i++;
            }
        }

        // Any open formatting and the last paragraph are closed. Empty paragraphs, such as one
        // left by a trailing \par, are removed.
        Tag(html, ref underline, false, "u");
        Tag(html, ref italic, false, "em");
        Tag(html, ref bold, false, "strong");
        html.Append("</p>");
        return html.ToString().Replace("<p></p>", "");
    }

    private static void Tag(StringBuilder html, ref bool on, bool next, string tag)
    {
        // A flag already at the requested value emits nothing, so a repeated \b does not nest
        // tags.
        if (on == next)
        {
            return;
        }

        html.Append(next ? "<" + tag + ">" : "</" + tag + ">");
        on = next;
    }

    private static string EncodeHtml(char c) => c switch
    {
        '<' => "&lt;",
        '>' => "&gt;",
        '&' => "&amp;",
        _ when char.IsSurrogate(c) => c.ToString(), // half of a pair that \uN gives one at a time
        _ => WebUtility.HtmlEncode(c.ToString()),
    };
}
