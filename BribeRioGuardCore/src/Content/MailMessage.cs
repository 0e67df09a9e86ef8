using System.Text;

using BribeRio.Guard.Core.Model;

namespace BribeRio.Guard.Core.Content;

/// <summary>A mail as MsgInspector (.msg) and MailInspector (.eml) read it.</summary>
public sealed class MailMessage
{
    public string? Subject { get; set; }
    public string? From { get; set; }
    public string? To { get; set; }
    public string? Date { get; set; }
    public string? ReplyTo { get; set; }
    public string? AuthenticationResults { get; set; }
    public StringBuilder BodyText { get; } = new();
    public StringBuilder BodyHtml { get; } = new();
    public List<MailAttachment> Attachments { get; } = [];
    public List<UncheckedPart> Unchecked { get; } = [];
}

/// <summary>An attachment; Embedded holds an attached mail.</summary>
public sealed class MailAttachment
{
    public required string Name { get; init; }
    public string? ContentType { get; init; }
    public byte[] Data { get; init; } = [];
    public MailMessage? Embedded { get; init; }
    public bool Inline { get; init; }
}
