using System.Text;
using System.Text.RegularExpressions;
using BribeRio.Guard.Core.Model;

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
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd('\r');
            if (line.Length == 0) break;
            if (line[0] is ' ' or '\t') continue;
            var colon = line.IndexOf(':');
            // The last line has no line end when the head cut it off; it is not judged then.
            if (colon <= 0 || line.AsSpan(0, colon).ContainsAny(" \t")) { if (i == lines.Length - 1) break; return false; }
            var name = line[..colon].ToLowerInvariant();
            if (Array.IndexOf(MailHeaders, name) < 0) continue;
            known++;
            anchor |= name is "from" or "received" or "message-id" or "date";
        }
        return known >= 2 && anchor;
    }

    /// <summary>
    /// Reads a saved mail with the MIME reader of <see cref="MsgInspector"/>. Never throws for bad
    /// content; what could not be read is in <see cref="MailMessage.Unchecked"/> with MAIL_* codes.
    /// </summary>
    /// <param name="maxAttachmentBytes">Per attachment limit, checked against the decoded data.</param>
    /// <param name="maxAttachments">Budget for attachments and nested mails across all levels.</param>
    /// <param name="maxDepth">How many message/rfc822 levels are opened.</param>
    public static MailMessage Parse(byte[] content, long maxAttachmentBytes, int maxAttachments, int maxDepth)
    {
        var msg = new MailMessage();
        // The MIME path of the reader never touches the compound file or its storages. What was
        // read before a failure is kept.
        MsgInspector.Section(msg, "MAIL_BOUNDARY", () => MsgInspector.ReadMime(new MsgInspector.Reader
        {
            Cf = null!,
            MaxAttachmentBytes = maxAttachmentBytes,
            MaxAttachments = maxAttachments,
            MaxDepth = maxDepth,
            Children = [],
        }, content, msg, 0, 0, messageHeaders: true));
        Translate(msg);
        return msg;
    }

    /// <summary>
    /// Gives the reader's MSG codes their MAIL names and notes the attachments that are checked
    /// only as a whole: TNEF wrappers and PGP/MIME encryption. Nested mails are done alike.
    /// </summary>
    private static void Translate(MailMessage msg)
    {
        for (var i = 0; i < msg.Unchecked.Count; i++)
        {
            var part = msg.Unchecked[i];
            // The value after the first colon (an attachment name) is kept.
            var colon = part.Detail.IndexOf(':');
            var code = colon < 0 ? part.Detail : part.Detail[..colon];
            var mail = code switch
            {
                "MSG_MIME_BOUNDARY" => "MAIL_BOUNDARY",
                "MSG_MIME_PARTS" or "MSG_ATTACH_COUNT" => "MAIL_PARTS",
                "MSG_MIME_DEPTH" or "MSG_DEPTH" => "MAIL_DEPTH",
                "MSG_ATTACH_SIZE" => "MAIL_ATTACHMENT",
                // Enveloped CMS is an encrypted mail; any other unreadable CMS wraps signed content.
                "MSG_SMIME" => part.Reason == UncheckedReason.Encrypted ? "MAIL_SMIME" : "MAIL_SMIME_SIGNED",
                _ => null,
            };
            if (mail is not null)
                msg.Unchecked[i] = part with { Detail = mail + (colon < 0 ? "" : part.Detail[colon..]) };
        }
        foreach (var attachment in msg.Attachments)
        {
            if (attachment.Embedded is { } inner)
                Translate(inner);
            else if (attachment.ContentType is "application/ms-tnef" or "application/vnd.ms-tnef" ||
                     attachment.Name.Equals("winmail.dat", StringComparison.OrdinalIgnoreCase))
                msg.Unchecked.Add(new UncheckedPart(UncheckedReason.Unsupported, "MAIL_TNEF"));
            // The control part of multipart/encrypted (RFC 3156); the data part beside it stays
            // an attachment.
            else if (attachment.ContentType == "application/pgp-encrypted")
                msg.Unchecked.Add(new UncheckedPart(UncheckedReason.Encrypted, "MAIL_ENCRYPTED"));
        }
    }

    /// <summary>
    /// Passwords a mail announces for its archives ("Das Passwort lautet: X", "Kennwort: X",
    /// "password is X"): the word after the phrase without quotes, and when it ends in
    /// punctuation also without that. Distinct, at most max.
    /// </summary>
    public static IReadOnlyList<string> PasswordCandidates(string text, int max)
    {
        var result = new List<string>();
        foreach (Match match in PasswordRegex().Matches(text))
        {
            var word = match.Groups["p"].Value;
            foreach (var candidate in new[] { Unquote(word), Unquote(word.TrimEnd('.', ',', ';', '!', '?', ')')) })
            {
                if (result.Count >= max)
                    return result;
                if (candidate.Length > 0 && !result.Contains(candidate))
                    result.Add(candidate);
            }
        }
        return result;

        static string Unquote(string s) => s.Trim('"', '\'', '„', '“', '”', '‚', '‘', '’', '«', '»');
    }

    /// <summary>
    /// Lenient base64 with MsgInspector's decoder (characters outside the alphabet are skipped,
    /// padding ends the data), cut to at most maxBytes.
    /// </summary>
    public static byte[] DecodeBase64(byte[] ascii, long maxBytes)
    {
        var bytes = MsgInspector.DecodeBase64(Encoding.Latin1.GetString(ascii));
        return bytes.Length > maxBytes ? bytes[..(int)maxBytes] : bytes;
    }

    /// <summary>
    /// The keyword, then a colon within the line ("Passwort für das Archiv: X") or a verb ("lautet X",
    /// "is X"); the password may stand on the next line.
    /// </summary>
    [GeneratedRegex(@"\b(?:passwor[dt]|kennwort|pwd?)\b(?:[^:=\r\n]{0,40}?[:=]|[^:=\r\n]{0,40}?\b(?:lautet|ist|is|heißt|heisst)\b)\s*(?<p>\S{1,64})",
        RegexOptions.IgnoreCase, 2000)]
    private static partial Regex PasswordRegex();
}
