/*
 * Each test loads a message carrying one attachment and previews it through TestMail.Preview. The
 * tests then check which preview kind was chosen and what text or HTML it produced. Several cases
 * use application/octet-stream as the type, so those cases differ only in file name and bytes.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using NorvoVo.Models;
using NorvoVo.ViewModels;
using Xunit;

namespace NorvoVo.Tests;

public class AttachmentPreviewTests
{
    private const string Word = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private const string Sheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    /// <summary>
    /// Builds a minimal word/document.xml with one paragraph and one run, wrapping the given run
    /// properties and text.
    /// </summary>
    private static string Docx(string runProperties, string text) => $"<w:document xmlns:w=\"{Word}\"><w:body><w:p><w:r>{runProperties}<w:t>{text}</w:t></w:r></w:p></w:body></w:document>";

    /// <summary>
    /// Checks that the preview tab is open and selected at index 1, and that the kind matches. It
    /// looks for the expected string in the preview text for the Text, Unsupported and Pdf kinds,
    /// and in the preview HTML for the other kinds. It also checks that the preview file exists on
    /// disk.
    /// </summary>
    private static void AssertPreview(MainWindowViewModel viewModel, AttachmentPreviewKind kind, string expected)
    {
        Assert.True(viewModel.IsPreviewTabOpen);
        Assert.Equal(1, viewModel.SelectedContentTabIndex);
        Assert.Equal(kind, viewModel.AttachmentPreviewKind);
        Assert.Contains(expected, kind is AttachmentPreviewKind.Text or AttachmentPreviewKind.Unsupported or AttachmentPreviewKind.Pdf
            ? viewModel.AttachmentPreviewText
            : viewModel.AttachmentPreviewHtml);
        Assert.True(System.IO.File.Exists(viewModel.AttachmentPreviewFilePath));
    }

    [Fact]
    public void Preview_ShowsEachKind()
    {
        // The image is embedded in the page as a base64 data URI of its four bytes.
        AssertPreview(TestMail.Preview("dot.png", "image/png", [137, 80, 78, 71]), AttachmentPreviewKind.Image, "data:image/png;base64,iVBORw==");
        AssertPreview(TestMail.Preview("paper.pdf", "application/pdf", Encoding.ASCII.GetBytes("%PDF-1.4")), AttachmentPreviewKind.Pdf, "PDF preview");
        // The bold run property in the docx is expected to come out as a span with font-weight
        // 700.
        AssertPreview(TestMail.Preview("doc.docx", "application/octet-stream", TestMail.Zip("word/document.xml", Docx("<w:rPr><w:b/></w:rPr>", "Hello docx"))),
            AttachmentPreviewKind.Html, "<p><span style=\"font-weight:700\">Hello docx</span></p>");
        AssertPreview(TestMail.Preview("notes.md", "application/octet-stream", Encoding.UTF8.GetBytes("# Notes")), AttachmentPreviewKind.Text, "# Notes");
        // An unknown type still gets a preview, one that reports the attachment's size.
        AssertPreview(TestMail.Preview("tool.exe", "application/octet-stream", [1, 2, 3]), AttachmentPreviewKind.Unsupported, "Size: 3 B");
        // Bytes that are not a zip archive, under a .docx name, fall back to Unsupported with a
        // failure note.
        AssertPreview(TestMail.Preview("broken.docx", "application/octet-stream", [1, 2, 3]), AttachmentPreviewKind.Unsupported, "Preview failed.");

        MainWindowViewModel sheet = TestMail.Preview("book.xlsx", "application/octet-stream", TestMail.Zip("xl/worksheets/sheet1.xml",
            $"<worksheet xmlns=\"{Sheet}\"><sheetData><row r=\"1\"><c r=\"A1\" t=\"inlineStr\"><is><t>Name</t></is></c><c r=\"C1\" t=\"inlineStr\"><is><t>City</t></is></c></row></sheetData></worksheet>"));
        // The empty B1 is left out of the XML and still gets its column.
        AssertPreview(sheet, AttachmentPreviewKind.Html, "<td>Name</td>\n<td></td>\n<td>City</td>".Replace("\n", System.Environment.NewLine));
    }

    [Fact]
    public void Preview_OfAttachedEmail_PutsItsHeaderOnceOverItsBody()
    {
        // The inner message has only an HTML body, and that body carries its own html and body
        // tags.
        byte[] attached = TestMail.Bytes(TestMail.Message("Inner subject", null, "<html><body><p>Inner body</p></body></html>"));

        MainWindowViewModel viewModel = TestMail.Preview("forwarded.eml", "message/rfc822", attached);

        AssertPreview(viewModel, AttachmentPreviewKind.Html, "<strong>Subject:</strong> Inner subject");
        string html = viewModel.AttachmentPreviewHtml;
        // The header block must appear exactly once, and before the inner body text.
        Assert.Single(Regex.Matches(html, "attached-email-header"));
        Assert.True(html.IndexOf("attached-email-header") < html.IndexOf("Inner body"));
    }

    [Fact]
    public void Preview_OfWindows1252Text_FallsBackToTheAnsiCodePage()
    {
        // The expected text reads the four bytes through the ANSI code page rather than as UTF-8.
        MainWindowViewModel viewModel = TestMail.Preview("data.csv", "text/csv", [0x63, 0x61, 0x66, 0xE9]);

        Assert.Equal("café", viewModel.AttachmentPreviewText);
    }

    [Fact]
    public void Preview_OfDocxFontSize_UsesAPointUnderADecimalCommaCulture()
    {
        // w:sz counts half-points, so 23 becomes 11.5pt. The cs-CZ culture uses a decimal comma,
        // yet the style still needs a point.
        MainWindowViewModel viewModel = TestMail.Preview("doc.docx", "application/octet-stream",
            TestMail.Zip("word/document.xml", Docx("<w:rPr><w:sz w:val=\"23\"/></w:rPr>", "Sized")), "cs-CZ");

        Assert.Contains("<span style=\"font-size:11.5pt\">Sized</span>", viewModel.AttachmentPreviewHtml);
    }
}
