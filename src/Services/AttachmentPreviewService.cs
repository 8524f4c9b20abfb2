/*
 * Turns an email attachment into a preview result for the viewer. The attachment is first written
 * to its own temporary folder, and then its content type and file extension pick one renderer.
 * Images become a self-contained HTML page with a base64 data URI, and PDFs are passed on by path.
 * Nested .eml messages go through EmailFileService and get a header block. DOCX and XLSX packages
 * are unzipped and converted to simple HTML by the nested extractor, and text-like files are
 * decoded as text. Every result carries the temporary path so the file can still be opened
 * externally, and an exception during rendering becomes an Unsupported result instead of
 * propagating.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using NorvoVo.Configuration;
using NorvoVo.Models;
using NorvoVo.ViewModels;

namespace NorvoVo.Services;

public sealed class AttachmentPreviewService
{
    /// <summary>
    /// Used to parse attached .eml files into a message and its HTML body.
    /// </summary>
    private readonly EmailFileService _emailFileService;

    public AttachmentPreviewService(EmailFileService emailFileService)
    {
        _emailFileService = emailFileService;
    }

    /// <summary>
    /// The attachment is written to disk before the try block, so a failure while saving reaches
    /// the caller, while any later failure is turned into a result. The checks run in a fixed order
    /// and the first match wins. A file with an image/ content type is treated as an image whatever
    /// its extension, and DOCX and XLSX are recognised by extension alone. allowRemoteContent is
    /// passed on only to the nested email loader.
    /// </summary>
    public AttachmentPreviewResult BuildPreview(AttachmentViewModel attachment, bool allowRemoteContent)
    {
        var tempFilePath = SaveAttachmentToTempFile(attachment);
        // Both values are lowercased once so the comparisons below can use plain equality.
        var extension = Path.GetExtension(tempFilePath).ToLowerInvariant();
        var contentType = attachment.ContentType.ToLowerInvariant();

        try
        {
            if (contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                || extension is ".png" or ".jpg" or ".gif" or ".bmp" or ".svg" or ".jpeg" or ".webp")
            {
                return BuildImagePreview(attachment.FileName, tempFilePath);
            }

            // PDFs are not converted; the viewer gets only the temporary file path to render.
            if (contentType == "application/pdf" || extension == ".pdf")
            {
                return new AttachmentPreviewResult
                {
                    Title = attachment.FileName,
                    Kind = AttachmentPreviewKind.Pdf,
                    FilePath = tempFilePath,
                    Text = "PDF preview"
                };
            }

            if (extension == ".eml" || contentType == "message/rfc822")
            {
                return BuildEmbeddedEmailPreview(attachment.FileName, tempFilePath, allowRemoteContent);
            }

            if (extension == ".docx")
            {
                var html = OfficePreviewExtractor.ExtractDocxHtml(tempFilePath);
                return new AttachmentPreviewResult
                {
                    Title = attachment.FileName,
                    Kind = AttachmentPreviewKind.Html,
                    Html = html,
                    FilePath = tempFilePath,
                    Text = "DOCX preview"
                };
            }

            if (extension == ".xlsx")
            {
                var html = OfficePreviewExtractor.ExtractXlsxHtml(tempFilePath);
                return new AttachmentPreviewResult
                {
                    Title = attachment.FileName,
                    Kind = AttachmentPreviewKind.Html,
                    Html = html,
                    FilePath = tempFilePath,
                    Text = "XLSX preview"
                };
            }

            // This check comes after the Office formats, so .docx and .xlsx files sent with a
            // text/ content type still get the HTML renderers.
            if (IsTextLike(extension, contentType))
            {
                var text = ReadTextFile(tempFilePath);
                return BuildTextPreview(attachment.FileName, text, tempFilePath);
            }

            return BuildUnsupportedPreview(attachment, tempFilePath);
        }
        catch (Exception ex)
        {
            // The temporary path is still returned so the user can save or open the file even
            // though the preview could not be built. ex.Message is shown as plain text.
            return new AttachmentPreviewResult
            {
                Title = attachment.FileName,
                Kind = AttachmentPreviewKind.Unsupported,
                FilePath = tempFilePath,
                Text = "Preview failed.\n\n" + ex.Message + "\n\nYou can still save the file or open it with the default Windows application."
            };
        }
    }

    /// <summary>
    /// The nested message is loaded from the same temporary file. Its Subject, From, To and Date
    /// are HTML-encoded into a header section, and a missing subject is shown as (No subject). The
    /// header is spliced in after each literal &lt;body&gt; tag, matched case-insensitively, so
    /// only the exact text &lt;body&gt; receives it.
    /// </summary>
    private AttachmentPreviewResult BuildEmbeddedEmailPreview(string title, string tempFilePath, bool allowRemoteContent)
    {
        var nested = _emailFileService.Load(tempFilePath, allowRemoteContent);
        var headerHtml = $@"<section class=""attached-email-header"">
    <div><strong>Subject:</strong> {Encode(nested.Message.Subject ?? "(No subject)")}</div>
    <div><strong>From:</strong> {Encode(nested.Message.From.ToString())}</div>
    <div><strong>To:</strong> {Encode(nested.Message.To.ToString())}</div>
    <div><strong>Date:</strong> {Encode(nested.Message.Date.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss"))}</div>
</section>
<hr />";

        var mergedHtml = nested.HtmlBody
            .Replace("<body>", "<body>" + headerHtml, StringComparison.OrdinalIgnoreCase);

        return new AttachmentPreviewResult
        {
            Title = title,
            Kind = AttachmentPreviewKind.Html,
            Html = mergedHtml,
            FilePath = tempFilePath,
            Text = "Attached email preview"
        };
    }

    /// <summary>
    /// Reads the whole file into memory and embeds it as a base64 data URI, so the page needs no
    /// file access. The CSS centres the image and caps its height at the viewport minus 32px, which
    /// is the 16px padding on each side. The title is HTML-encoded into the alt attribute.
    /// </summary>
    private static AttachmentPreviewResult BuildImagePreview(string title, string tempFilePath)
    {
        var css = @"html, body { margin: 0; min-height: 100vh; background: #ffffff; color: #111827; }
body { display: grid; place-items: center; padding: 16px; box-sizing: border-box; }
img { max-width: 100%; max-height: calc(100vh - 32px); object-fit: contain; box-shadow: 0 10px 30px rgba(15,23,42,.18); }";

        var mimeType = ResolveImageMimeType(tempFilePath);
        var bytes = File.ReadAllBytes(tempFilePath);
        var dataUri = "data:" + mimeType + ";base64," + Convert.ToBase64String(bytes);
        var html = $@"<!doctype html>
<html>
<head>
  <meta charset=""utf-8"" />
  <meta name=""color-scheme"" content=""light only"" />
  <style>
    {css}
  </style>
</head>
<body><img src=""{dataUri}"" alt=""{Encode(title)}"" /></body>
</html>";

        return new AttachmentPreviewResult
        {
            Title = title,
            Kind = AttachmentPreviewKind.Image,
            Html = html,
            FilePath = tempFilePath,
            Text = "Image preview"
        };
    }

    /// <summary>
    /// Maps the extension to the MIME type used in the data URI. Any extension not listed falls
    /// back to image/png, so an attachment accepted only by its image/ content type, such as a
    /// .tiff file, is labelled image/png.
    /// </summary>
    private static string ResolveImageMimeType(string filePath)
    {
        return Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".webp" => "image/webp",
            ".svg" => "image/svg+xml",
            _ => "image/png"
        };
    }

    private static AttachmentPreviewResult BuildTextPreview(string title, string text, string tempFilePath)
    {
        return new AttachmentPreviewResult
        {
            Title = title,
            Kind = AttachmentPreviewKind.Text,
            Text = text,
            FilePath = tempFilePath
        };
    }

    /// <summary>
    /// Lists the name, content type and size so the user can decide whether to open the file
    /// externally.
    /// </summary>
    private static AttachmentPreviewResult BuildUnsupportedPreview(AttachmentViewModel attachment, string tempFilePath)
    {
        return new AttachmentPreviewResult
        {
            Title = attachment.FileName,
            Kind = AttachmentPreviewKind.Unsupported,
            FilePath = tempFilePath,
            Text = "Embedded preview is not available for this attachment type yet."
                   + "\n\nFile: " + attachment.FileName
                   + "\nType: " + attachment.ContentType
                   + "\nSize: " + attachment.SizeText
                   + "\n\nUse 'Open externally' to preview it with the default Windows application."
        };
    }

    /// <summary>
    /// Any text/ content type counts regardless of extension; otherwise only the listed extensions
    /// do. HTML, XML and RTF files are shown as their raw source text, not rendered.
    /// </summary>
    private static bool IsTextLike(string extension, string contentType)
    {
        if (contentType.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return extension is ".txt" or ".csv" or ".log" or ".xml" or ".htm" or ".html" or ".json" or ".md" or ".ics" or ".rtf";
    }

    private static string ReadTextFile(string filePath)
    {
        try
        {
            // Strict UTF-8 is tried first; on failure the file is reread with the system's ANSI
            // code page, with byte order mark detection allowed to override it.
            return File.ReadAllText(filePath, new UTF8Encoding(false, true));
        }
        catch
        {
            // The code-pages provider makes ANSI code pages such as 1252 available to
            // Encoding.GetEncoding on .NET. The bare catch also takes I/O errors from the first
            // read, which leads to a second read here, and an error from that read goes to
            // BuildPreview's catch.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using var stream = File.OpenRead(filePath);
            using var reader = new StreamReader(stream, Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage), true);
            return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// Each call creates a fresh folder named by a 32-hex-digit GUID under PreviewTempRoot. Because
    /// of this, two attachments with the same name never overwrite each other, and the file keeps
    /// its own name. The files are not deleted here.
    /// </summary>
    private static string SaveAttachmentToTempFile(AttachmentViewModel attachment)
    {
        Directory.CreateDirectory(ViewerOptions.PreviewTempRoot);
        var safeFileName = MakeSafeFileName(attachment.FileName);
        var directory = Path.Combine(ViewerOptions.PreviewTempRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var fullPath = Path.Combine(directory, safeFileName);
        attachment.SaveTo(fullPath);
        return fullPath;
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with an underscore; for example,
    /// "a/b:c.txt" becomes "a_b_c.txt" on Windows. A name that is empty or whitespace after that
    /// becomes attachment.bin.
    /// </summary>
    private static string MakeSafeFileName(string fileName)
    {
        foreach (var invalidChar in Path.GetInvalidFileNameChars())
        {
            fileName = fileName.Replace(invalidChar, '_');
        }

        return string.IsNullOrWhiteSpace(fileName) ? "attachment.bin" : fileName;
    }

    /// <summary>
    /// Null becomes an empty string, so header fields and cell values can be encoded without
    /// checks.
    /// </summary>
    private static string Encode(string value) => System.Net.WebUtility.HtmlEncode(value ?? string.Empty);

    /// <summary>
    /// Reads Office Open XML packages directly as ZIP archives with LINQ to XML and turns them into
    /// simple standalone HTML pages. Missing parts raise InvalidOperationException, which
    /// BuildPreview turns into an Unsupported result.
    /// </summary>
    private static class OfficePreviewExtractor
    {
        /// <summary>
        /// Only direct children of w:body are rendered, as paragraphs and tables in document order.
        /// Section properties and any other wrapper elements are skipped, so content inside them
        /// does not appear.
        /// </summary>
        public static string ExtractDocxHtml(string filePath)
        {
            using var archive = ZipFile.OpenRead(filePath);
            var documentEntry = archive.GetEntry("word/document.xml") ?? throw new InvalidOperationException("The DOCX document.xml part was not found.");
            using var stream = documentEntry.Open();
            var document = XDocument.Load(stream);
            var body = document.Root?.Element(W + "body") ?? throw new InvalidOperationException("The DOCX body part was not found.");
            var sb = new StringBuilder();

            sb.AppendLine("<!doctype html><html><head><meta charset=\"utf-8\" />");
            sb.AppendLine("<meta name=\"color-scheme\" content=\"light only\" />");
            sb.AppendLine("<style>");
            sb.AppendLine("html,body{margin:0;background:#fff;color:#111827;font-family:Calibri,Segoe UI,Arial,sans-serif;font-size:14px;line-height:1.45}");
            sb.AppendLine("body{padding:24px;box-sizing:border-box}");
            sb.AppendLine(".docx-note{color:#6b7280;border:1px solid #e5e7eb;background:#f9fafb;border-radius:8px;padding:10px 12px;margin-bottom:18px;font-family:Segoe UI,Arial,sans-serif;font-size:12px}");
            sb.AppendLine("p{margin:0 0 10px 0;min-height:1em} h1,h2,h3{margin:18px 0 10px 0;line-height:1.2} h1{font-size:26px} h2{font-size:21px} h3{font-size:17px}");
            sb.AppendLine("table{border-collapse:collapse;margin:12px 0;max-width:100%;font-size:13px} td,th{border:1px solid #d1d5db;padding:6px 8px;vertical-align:top;background:#fff;color:#111827}");
            sb.AppendLine(".docx-image-placeholder{display:inline-block;border:1px dashed #9ca3af;color:#6b7280;background:#f3f4f6;border-radius:5px;padding:4px 7px;font-size:12px}");
            sb.AppendLine("</style></head><body>");
            sb.AppendLine("<div class=\"docx-note\">DOCX preview preserves common paragraph, table and inline text formatting. Complex Word layout features may still require opening the file externally.</div>");

            foreach (var element in body.Elements())
            {
                if (element.Name == W + "p")
                {
                    sb.AppendLine(RenderParagraph(element));
                }
                else if (element.Name == W + "tbl")
                {
                    sb.AppendLine(RenderTable(element));
                }
            }

            sb.AppendLine("</body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// Shared strings are loaded first because cells refer to them by index. The worksheet used
        /// is the first archive entry named xl/worksheets/sheet*.xml, in the archive's stored
        /// order. Only its first 100 row elements, matched by local name at any depth, are emitted.
        /// </summary>
        public static string ExtractXlsxHtml(string filePath)
        {
            using var archive = ZipFile.OpenRead(filePath);
            var sharedStrings = ReadSharedStrings(archive);
            var sheetEntry = archive.Entries.FirstOrDefault(entry => entry.FullName.StartsWith("xl/worksheets/sheet", StringComparison.OrdinalIgnoreCase)
                                                                     && entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
            if (sheetEntry == null)
            {
                throw new InvalidOperationException("No XLSX worksheet was found.");
            }

            using var stream = sheetEntry.Open();
            var sheet = XDocument.Load(stream);
            var rows = sheet.Descendants().Where(element => element.Name.LocalName == "row").Take(100);
            var sb = new StringBuilder();
            sb.AppendLine("<!doctype html><html><head><meta charset=\"utf-8\" />");
            sb.AppendLine("<meta name=\"color-scheme\" content=\"light only\" />");
            sb.AppendLine("<style>");
            sb.AppendLine("html,body{margin:0;background:#fff;color:#111827;font-family:Segoe UI,Arial,sans-serif}");
            sb.AppendLine("body{padding:14px;box-sizing:border-box}");
            sb.AppendLine("table{border-collapse:collapse;width:100%;font-size:12px;background:#fff;color:#111827}");
            sb.AppendLine("td,th{border:1px solid #d1d5db;padding:6px;vertical-align:top;background:#fff;color:#111827;min-width:70px}");
            sb.AppendLine(".note{color:#6b7280;background:#f9fafb;border:1px solid #e5e7eb;border-radius:8px;padding:10px 12px;margin-bottom:10px}");
            sb.AppendLine("</style></head><body>");
            sb.AppendLine("<div class=\"note\">Previewing the first worksheet. Maximum 100 rows are shown. The preview surface intentionally stays light for readability.</div>");
            sb.AppendLine("<table>");

            foreach (var row in rows)
            {
                sb.AppendLine("<tr>");
                // Empty cells are left out of the XML, so each cell goes to the column of its
                // reference (r="C1") with empty cells in the gap; a cell without one takes the next.
                var column = 0;
                foreach (var cell in row.Elements().Where(element => element.Name.LocalName == "c"))
                {
                    var reference = cell.Attribute("r")?.Value;
                    // The letters of a reference give a 1-based column number in base 26, reduced
                    // to a 0-based index. For AB12, A gives 1 and B gives 1*26+2 = 28, so the
                    // target is 27. A reference with no letters gives -1.
                    var target = reference == null
                        ? column
                        : reference.TakeWhile(char.IsAsciiLetter).Aggregate(0, (index, letter) => index * 26 + char.ToUpperInvariant(letter) - 'A' + 1) - 1;
                    // Pads with empty cells up to the target. When the target is not ahead of the
                    // current column, as with a repeated or out-of-order reference, nothing is
                    // padded and the cell is simply appended.
                    for (; column < target; column++)
                    {
                        sb.AppendLine("<td></td>");
                    }

                    column++;
                    sb.Append("<td>");
                    sb.Append(Encode(ReadCellValue(cell, sharedStrings)));
                    sb.AppendLine("</td>");
                }
                sb.AppendLine("</tr>");
            }

            sb.AppendLine("</table></body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// The paragraph's style id picks the tag and its w:jc value picks the alignment. A
        /// paragraph with no visible content, whitespace included, gets a non-breaking space so it
        /// still takes up a line.
        /// </summary>
        private static string RenderParagraph(XElement paragraph)
        {
            var paragraphProperties = paragraph.Element(W + "pPr");
            var style = paragraphProperties?.Element(W + "pStyle")?.Attribute(W + "val")?.Value ?? string.Empty;
            var justification = paragraphProperties?.Element(W + "jc")?.Attribute(W + "val")?.Value;
            var tag = ResolveParagraphTag(style);
            var alignment = string.IsNullOrWhiteSpace(justification)
                ? string.Empty
                : " style=\"text-align:" + MapAlignment(justification) + "\"";
            var content = RenderInlineChildren(paragraph);
            if (string.IsNullOrWhiteSpace(content))
            {
                content = "&nbsp;";
            }

            return $"<{tag}{alignment}>{content}</{tag}>";
        }

        /// <summary>
        /// Each w:tr becomes a row and each w:tc becomes one cell; cell spans and table properties
        /// are not read. Paragraphs and nested tables inside a cell are rendered recursively in
        /// order.
        /// </summary>
        private static string RenderTable(XElement table)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<table>");
            foreach (var row in table.Elements(W + "tr"))
            {
                sb.AppendLine("<tr>");
                foreach (var cell in row.Elements(W + "tc"))
                {
                    sb.Append("<td>");
                    foreach (var child in cell.Elements())
                    {
                        if (child.Name == W + "p")
                        {
                            sb.Append(RenderParagraph(child));
                        }
                        else if (child.Name == W + "tbl")
                        {
                            sb.Append(RenderTable(child));
                        }
                    }
                    sb.AppendLine("</td>");
                }
                sb.AppendLine("</tr>");
            }
            sb.AppendLine("</table>");
            return sb.ToString();
        }

        /// <summary>
        /// Only direct w:r children and runs directly inside w:hyperlink are rendered. Hyperlinks
        /// are shown as blue underlined text with no link target, and runs wrapped in any other
        /// element are dropped.
        /// </summary>
        private static string RenderInlineChildren(XElement container)
        {
            var sb = new StringBuilder();
            foreach (var child in container.Elements())
            {
                if (child.Name == W + "r")
                {
                    sb.Append(RenderRun(child));
                }
                else if (child.Name == W + "hyperlink")
                {
                    sb.Append("<span style=\"color:#2563eb;text-decoration:underline\">");
                    foreach (var nested in child.Elements(W + "r"))
                    {
                        sb.Append(RenderRun(nested));
                    }
                    sb.Append("</span>");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Text is HTML-encoded. Tabs become an em space, breaks become a &lt;br /&gt;, and
        /// drawings become a placeholder label. A run that yields nothing returns early, so no
        /// empty styled span is written.
        /// </summary>
        private static string RenderRun(XElement run)
        {
            var sb = new StringBuilder();
            foreach (var child in run.Elements())
            {
                if (child.Name == W + "t")
                {
                    sb.Append(Encode(child.Value));
                }
                else if (child.Name == W + "tab")
                {
                    sb.Append("&emsp;");
                }
                else if (child.Name == W + "br" || child.Name == W + "cr")
                {
                    sb.Append("<br />");
                }
                else if (child.Name == W + "drawing" || child.Name == W + "pict")
                {
                    sb.Append("<span class=\"docx-image-placeholder\">image</span>");
                }
            }

            var text = sb.ToString();
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            var runProperties = run.Element(W + "rPr");
            if (runProperties == null)
            {
                return text;
            }

            var styleParts = new List<string>();
            // Bold, italic and underline are switched on by the presence of the element alone; a
            // w:val attribute on them is not read.
            if (runProperties.Element(W + "b") != null) styleParts.Add("font-weight:700");
            if (runProperties.Element(W + "i") != null) styleParts.Add("font-style:italic");
            if (runProperties.Element(W + "u") != null) styleParts.Add("text-decoration:underline");

            var color = runProperties.Element(W + "color")?.Attribute(W + "val")?.Value;
            // A colour is used only when every character is an ASCII hex digit, so nothing but a
            // hex value can be written into the style attribute. The value auto is skipped.
            if (!string.IsNullOrWhiteSpace(color) && !color.Equals("auto", StringComparison.OrdinalIgnoreCase) && color.All(char.IsAsciiHexDigit))
            {
                styleParts.Add("color:#" + color);
            }

            var highlight = runProperties.Element(W + "highlight")?.Attribute(W + "val")?.Value;
            // The raw highlight name never reaches the style, because MapHighlight always turns it
            // into a fixed hex colour.
            if (!string.IsNullOrWhiteSpace(highlight))
            {
                styleParts.Add("background:" + MapHighlight(highlight));
            }

            var size = runProperties.Element(W + "sz")?.Attribute(W + "val")?.Value;
            // w:sz is in half-points, so 24 gives 12pt and 21 gives 10.5pt. Zero, negative or
            // unparsable sizes are skipped.
            if (int.TryParse(size, out var sizeValue) && sizeValue > 0)
            {
                styleParts.Add("font-size:" + (sizeValue / 2.0).ToString("0.#", CultureInfo.InvariantCulture) + "pt");
            }

            if (styleParts.Count == 0)
            {
                return text;
            }

            return $"<span style=\"{string.Join(';', styleParts)}\">{text}</span>";
        }

        /// <summary>
        /// WordprocessingML main namespace. Every DOCX element and attribute lookup here, including
        /// w:val, is qualified with it.
        /// </summary>
        private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        /// <summary>
        /// Matches by substring on the style id, so Heading1, and also ids such as Heading10 or
        /// MyHeading1Style, map to h1 because that check runs first. Title must match exactly,
        /// while Subtitle may appear anywhere.
        /// </summary>
        private static string ResolveParagraphTag(string style)
        {
            if (style.Contains("Heading1", StringComparison.OrdinalIgnoreCase) || style.Equals("Title", StringComparison.OrdinalIgnoreCase)) return "h1";
            if (style.Contains("Heading2", StringComparison.OrdinalIgnoreCase) || style.Contains("Subtitle", StringComparison.OrdinalIgnoreCase)) return "h2";
            if (style.Contains("Heading3", StringComparison.OrdinalIgnoreCase)) return "h3";
            return "p";
        }

        /// <summary>
        /// both is Word's justified alignment; any other value, such as end, falls back to left.
        /// </summary>
        private static string MapAlignment(string value) => value.ToLowerInvariant() switch
        {
            "center" => "center",
            "right" => "right",
            "both" => "justify",
            _ => "left"
        };

        /// <summary>
        /// Maps Word's named highlight colours to fixed hex backgrounds; any unlisted name falls
        /// back to #fef3c7.
        /// </summary>
        private static string MapHighlight(string value) => value.ToLowerInvariant() switch
        {
            "yellow" => "#fef08a",
            "green" => "#bbf7d0",
            "cyan" => "#a5f3fc",
            "magenta" => "#f0abfc",
            "blue" => "#bfdbfe",
            "red" => "#fecaca",
            "darkblue" => "#1e3a8a",
            "darkcyan" => "#155e75",
            "darkgreen" => "#166534",
            "darkmagenta" => "#86198f",
            "darkred" => "#991b1b",
            "darkyellow" => "#854d0e",
            "black" => "#111827",
            _ => "#fef3c7"
        };

        /// <summary>
        /// Values are stored in the order of the si elements, which is the index that cells with
        /// t="s" refer to. Rich-text entries are flattened by concatenating every t descendant. A
        /// workbook without a shared-strings part gives an empty list.
        /// </summary>
        private static List<string> ReadSharedStrings(ZipArchive archive)
        {
            var values = new List<string>();
            var entry = archive.GetEntry("xl/sharedStrings.xml");
            if (entry == null)
            {
                return values;
            }

            using var stream = entry.Open();
            var document = XDocument.Load(stream);
            foreach (var si in document.Descendants().Where(element => element.Name.LocalName == "si"))
            {
                var textValue = string.Concat(si.Descendants().Where(element => element.Name.LocalName == "t").Select(element => element.Value));
                values.Add(textValue);
            }

            return values;
        }

        /// <summary>
        /// inlineStr cells carry their text in the cell itself. Other cells use their v value: a
        /// valid shared-string index is looked up, and b cells show TRUE for 1 and FALSE otherwise.
        /// Anything else, including numbers and out-of-range indexes, is shown as the stored text
        /// without number formatting.
        /// </summary>
        private static string ReadCellValue(XElement cell, IReadOnlyList<string> sharedStrings)
        {
            var type = cell.Attribute("t")?.Value;
            if (type == "inlineStr")
            {
                return string.Concat(cell.Descendants().Where(element => element.Name.LocalName == "t").Select(element => element.Value));
            }

            var value = cell.Elements().FirstOrDefault(element => element.Name.LocalName == "v")?.Value;
            // An empty or missing v gives an empty cell.
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            if (type == "s" && int.TryParse(value, out var index) && index >= 0 && index < sharedStrings.Count)
            {
                return sharedStrings[index];
            }
            if (type == "b") return value == "1" ? "TRUE" : "FALSE";
            return value;
        }
    }
}
