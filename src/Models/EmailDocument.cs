/*
 * A loaded message: its parsed form, an HTML body ready to render, the plain text, the file's raw
 * text and the decoded attachments.
 */
using System.Collections.Generic;
using MimeKit;

namespace NorvoVo.Models;

public sealed class EmailDocument
{
    public required string FilePath { get; init; }
    public required MimeMessage Message { get; init; }
    public required string HtmlBody { get; init; }
    public required string PlainTextBody { get; init; }
    public required string RawSource { get; init; }
    public required IReadOnlyList<EmailAttachment> Attachments { get; init; }
}
