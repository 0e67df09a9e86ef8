using System.Text;

namespace BribeRio.Guard.Core.Content;

/// <summary>
/// Reads saved mails (.eml, RFC 5322/MIME).
/// </summary>
public static partial class MailInspector
{
    private static readonly string[] MailHeaders =
    [
        "from", "to", "cc", "subject", "date", "received", "return-path", "message-id",
        "mime-version", "delivered-to", "reply-to", "sender", "content-type", "x-mailer",
        "authentication-results", "dkim-signature", "x-originating-ip", "thread-topic",
    ];

    /// <summary>
    /// A header block: every unfolded line up to the first blank one is "Name: value", and at
    /// least two of the names are mail headers, among them From, Received, Message-ID or Date.
    /// </summary>
    public static bool LooksLikeMail(ReadOnlySpan<byte> head)
    {
        var text = Encoding.Latin1.GetString(head[..Math.Min(head.Length, 16 * 1024)]);
        int known = 0;
        bool anchor = false;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length == 0) break;
            if (line[0] is ' ' or '\t') continue;
            var colon = line.IndexOf(':');
            if (colon <= 0 || line.AsSpan(0, colon).ContainsAny(" \t")) return false;
            var name = line[..colon].ToLowerInvariant();
            if (Array.IndexOf(MailHeaders, name) < 0) continue;
            known++;
            anchor |= name is "from" or "received" or "message-id" or "date";
        }
        return known >= 2 && anchor;
    }
}
