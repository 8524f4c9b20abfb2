using System.IO;
using System.Linq;
using MimeKit;
using NorvoVo.Models;

namespace NorvoVo.Services;

public sealed class EmailFileService
{
    /// <summary>
    /// Parses the file; a missing or unreadable file throws, and the caller reports it.
    /// </summary>
    public EmailDocument Load(string filePath, bool allowRemoteContent)
    {
        string rawSource = File.ReadAllText(filePath);
        MimeMessage message = MimeMessage.Load(filePath);
        string plainTextBody = message.TextBody ?? string.Empty;

        return new EmailDocument
        {
            FilePath = filePath,
            Message = message,
            HtmlBody = message.HtmlBody is { } htmlBody
                ? HtmlBodySanitizer.Sanitize(htmlBody, allowRemoteContent)
                : HtmlBodySanitizer.BuildHtmlFromPlainText(plainTextBody),
            PlainTextBody = plainTextBody,
            RawSource = rawSource,
            Attachments = message.Attachments.Select(ToAttachment).ToList()
        };
    }

    private static EmailAttachment ToAttachment(MimeEntity entity)
    {
        using var content = new MemoryStream();
        string? fileName = entity.ContentDisposition?.FileName ?? entity.ContentType.Name;

        // An attached message is saved whole, as an .eml file, so its preview can load it again.
        if (entity is MessagePart messagePart)
        {
            messagePart.Message?.WriteTo(content);
            fileName ??= "attachment.eml";
        }
        else if (entity is MimePart part)
        {
            part.Content?.DecodeTo(content);
        }

        return new EmailAttachment
        {
            FileName = fileName ?? string.Empty,
            ContentType = entity.ContentType.MimeType,
            Content = content.ToArray()
        };
    }
}
