/*
 * Tests that drive MainWindowViewModel through real .eml files written to temp folders. They cover
 * the start state, header and attachment loading, the three body modes, the remote-content switch,
 * attachment marks, saving, closing the preview, clearing the viewer, and the log file. Each test
 * builds its own view model with TestMail.CreateViewModel.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;
using NorvoVo.Models;
using NorvoVo.Services;
using NorvoVo.ViewModels;
using Xunit;

namespace NorvoVo.Tests;

public class MainWindowViewModelTests
{
    /// <summary>
    /// Shapes a UTF-8 text attachment as the tuple that TestMail.Message takes.
    /// </summary>
    private static (string Name, string Type, byte[] Content) TextFile(string name, string text) => (name, "text/plain", Encoding.UTF8.GetBytes(text));

    [Fact]
    public void Start_ShowsPlaceholderAndReadyStatus()
    {
        // No file has been loaded, so this shows the state the constructor leaves.
        MainWindowViewModel viewModel = TestMail.CreateViewModel();

        Assert.Contains("Open an .eml file to start.", viewModel.HtmlBodyForRendering);
        // Remote content starts allowed, and the status text says so.
        Assert.Equal("Ready. Remote resources are allowed by default.", viewModel.StatusMessage);
        Assert.True(viewModel.AllowRemoteContent);
        Assert.True(viewModel.IsRenderedBodyMode);
    }

    [Fact]
    public void LoadFile_ShowsHeadersAttachmentsAndStatus()
    {
        // Two text attachments, so both the list order and the count in the status line can be
        // checked.
        MimeMessage message = TestMail.Message("Quarterly report", "Numbers inside.", null, TextFile("a.txt", "one"), TextFile("b.txt", "two"));
        message.Cc.Add(MailboxAddress.Parse("carol@example.com"));
        message.Bcc.Add(MailboxAddress.Parse("dave@example.com"));
        // A fixed UTC date. The view model shows it in local time.
        message.Date = new DateTimeOffset(2026, 3, 4, 5, 6, 7, TimeSpan.Zero);
        string path = TestMail.Write(message, "report.eml");
        MainWindowViewModel viewModel = TestMail.CreateViewModel();

        viewModel.LoadFile(path);

        Assert.Equal(path, viewModel.FilePath);
        Assert.Equal("Quarterly report", viewModel.Subject);
        Assert.Equal("alice@example.com", viewModel.From);
        Assert.Equal("bob@example.com", viewModel.To);
        Assert.Equal("carol@example.com", viewModel.Cc);
        Assert.Equal("dave@example.com", viewModel.Bcc);
        // The expected value is converted to local time the same way the view model does it, so
        // the test passes in any time zone.
        Assert.Equal(message.Date.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss"), viewModel.DateText);
        Assert.Equal(["a.txt", "b.txt"], viewModel.Attachments.Select(attachment => attachment.FileName));
        // Loading selects the first attachment.
        Assert.Same(viewModel.Attachments[0], viewModel.SelectedAttachment);
        Assert.Equal("Loaded 'report.eml'. Attachments: 2.", viewModel.StatusMessage);

        // A blank subject and a missing date.
        MimeMessage bare = TestMail.Message("  ", "Body", null);
        bare.Headers.Remove(HeaderId.Date);
        // Reuses the same view model, so this also checks that a second load replaces every field
        // from the first.
        viewModel.LoadFile(TestMail.Write(bare));

        // A subject made only of spaces counts as blank.
        Assert.Equal("(No subject)", viewModel.Subject);
        Assert.Equal(string.Empty, viewModel.DateText);
        Assert.Empty(viewModel.Attachments);
        // With no attachments, nothing is selected.
        Assert.Null(viewModel.SelectedAttachment);
    }

    [Fact]
    public void BodyModes_ShowHtmlPlainTextAndRawSource()
    {
        // A message with both a text part and an HTML part.
        string path = TestMail.Write(TestMail.Message("Modes", "Plain <words>", "<p>Rich</p>"));
        MainWindowViewModel viewModel = TestMail.CreateViewModel();
        viewModel.LoadFile(path);

        Assert.Contains("<p>Rich</p>", viewModel.HtmlBodyForRendering);
        // In rendered mode, the text body is empty.
        Assert.Equal(string.Empty, viewModel.CurrentTextBody);

        viewModel.SetPlainTextModeCommand.Execute(null);
        Assert.False(viewModel.IsRenderedBodyMode);
        // TrimEnd ignores any trailing whitespace after the body text.
        Assert.Equal("Plain <words>", viewModel.CurrentTextBody.TrimEnd());

        viewModel.SetRawSourceModeCommand.Execute(null);
        // Raw source mode shows the file's text exactly as it was read.
        Assert.Equal(File.ReadAllText(path), viewModel.CurrentTextBody);

        // Plain text mode stays on across the next load.
        viewModel.SetPlainTextModeCommand.Execute(null);
        viewModel.LoadFile(TestMail.Write(TestMail.Message("Html only", null, "<p>Rich</p>")));
        // An HTML-only message shows this placeholder instead of an empty text body.
        Assert.Equal("No plain text body found.", viewModel.CurrentTextBody);

        // A message with only text is rendered as its encoded text.
        viewModel.SetRenderedModeCommand.Execute(null);
        viewModel.LoadFile(TestMail.Write(TestMail.Message("Text only", "a < b", null)));
        // The rendered mode chosen before the load stays in effect after it.
        Assert.True(viewModel.IsRenderedBodyMode);
        Assert.Contains("a &lt; b", viewModel.HtmlBodyForRendering);
    }

    [Fact]
    public void AllowRemoteContent_RebuildsBodyAndOpenPreview()
    {
        // The HTML holds a head style, a remote image and a script. Only the html, head and body
        // tags are stripped, so the style and script pass through, and the page policy has to
        // block them.
        const string Html = "<html><head><style>p{color:red}</style></head><body><img src=\"https://example.com/a.png\"><script>alert(1)</script></body></html>";
        byte[] attached = TestMail.Bytes(TestMail.Message("Inner", null, Html));
        // The outer message carries the same HTML and also attaches the inner message as
        // message/rfc822.
        string path = TestMail.Write(TestMail.Message("Outer", null, Html, ("inner.eml", "message/rfc822", attached)));
        MainWindowViewModel viewModel = TestMail.CreateViewModel();
        viewModel.LoadFile(path);
        // Remote content is allowed by default, so the body gets the policy that allows http and
        // https.
        Assert.Contains("img-src data: http: https:", viewModel.HtmlBodyForRendering);

        // Turning remote content off rebuilds the body straight away with the blocked policy.
        viewModel.AllowRemoteContent = false;

        Assert.Equal("Remote resources are blocked for this email view.", viewModel.StatusMessage);
        // Called with a null parameter, the command still produces a preview here. The only
        // attachment is the one selected after loading.
        viewModel.PreviewAttachmentCommand.Execute(null);
        foreach (string page in new[] { viewModel.HtmlBodyForRendering, viewModel.AttachmentPreviewHtml })
        {
            Assert.Contains("content=\"default-src 'none'; img-src data:; style-src 'unsafe-inline' data:; font-src data:; media-src data:\"", page);
            // The style survives in both pages, because the sanitizer drops only the tags and not
            // their contents.
            Assert.Contains("p{color:red}", page);
        }

        // The open preview is rebuilt with the new setting.
        viewModel.AllowRemoteContent = true;

        Assert.Contains("img-src data: http: https:", viewModel.HtmlBodyForRendering);
        // Turning the setting back on changes the preview as well as the body, and the preview tab
        // stays open.
        Assert.Contains("img-src data: http: https:", viewModel.AttachmentPreviewHtml);
        Assert.True(viewModel.IsPreviewTabOpen);
    }

    [Fact]
    public void MarkAllAndClearMarks_SetEveryAttachment()
    {
        MainWindowViewModel viewModel = TestMail.CreateViewModel();
        // With no attachments loaded, there is nothing to mark.
        Assert.False(viewModel.MarkAllAttachmentsCommand.CanExecute(null));
        viewModel.LoadFile(TestMail.Write(TestMail.Message("Marks", "x", null, TextFile("a.txt", "1"), TextFile("b.txt", "2"))));
        Assert.True(viewModel.MarkAllAttachmentsCommand.CanExecute(null));

        viewModel.MarkAllAttachmentsCommand.Execute(null);
        Assert.All(viewModel.Attachments, attachment => Assert.True(attachment.IsMarked));

        viewModel.ClearAttachmentMarksCommand.Execute(null);
        Assert.All(viewModel.Attachments, attachment => Assert.False(attachment.IsMarked));
    }

    [Fact]
    public void Attachment_SavesAndWritesItsDecodedContent()
    {
        // The bytes sit at both ends of the byte range, so any change made while encoding or
        // decoding would show.
        byte[] content = [0, 1, 2, 255, 254];
        MainWindowViewModel viewModel = TestMail.CreateViewModel();
        viewModel.LoadFile(TestMail.Write(TestMail.Message("Save", "x", null, ("data.bin", "application/octet-stream", content))));
        AttachmentViewModel attachment = viewModel.Attachments[0];
        // The saved file goes next to the temp .eml, inside that test's own folder.
        string path = Path.Combine(Path.GetDirectoryName(viewModel.FilePath)!, "saved.bin");

        attachment.SaveTo(path);
        using var stream = new MemoryStream();
        attachment.WriteTo(stream);

        Assert.Equal(content, File.ReadAllBytes(path));
        Assert.Equal(content, stream.ToArray());
        Assert.Equal(5, attachment.SizeBytes);
        // 5 is below 1024, so no division happens and the unit stays B.
        Assert.Equal("5 B", attachment.SizeText);
    }

    [Fact]
    public void ClosePreview_ReturnsToBodyTab()
    {
        MainWindowViewModel viewModel = TestMail.Preview("note.txt", "text/plain", Encoding.UTF8.GetBytes("hi"));
        // Previewing switches to the preview tab, at index 1.
        Assert.Equal(1, viewModel.SelectedContentTabIndex);

        viewModel.ClosePreviewCommand.Execute(null);

        Assert.False(viewModel.IsPreviewTabOpen);
        Assert.Equal(0, viewModel.SelectedContentTabIndex);
        // Closing the preview clears its file path and disables the close command.
        Assert.Equal(string.Empty, viewModel.AttachmentPreviewFilePath);
        Assert.Equal("Attachment preview closed.", viewModel.StatusMessage);
        Assert.False(viewModel.ClosePreviewCommand.CanExecute(null));
    }

    [Fact]
    public void Clear_RestoresTheStartState()
    {
        MainWindowViewModel viewModel = TestMail.Preview("note.txt", "text/plain", Encoding.UTF8.GetBytes("hi"));
        // A fresh view model is the baseline, so the test does not hard-code the start texts.
        MainWindowViewModel fresh = TestMail.CreateViewModel();

        viewModel.ClearCommand.Execute(null);

        Assert.Equal(fresh.FilePath, viewModel.FilePath);
        Assert.Equal(fresh.Subject, viewModel.Subject);
        Assert.Equal(fresh.HtmlBodyForRendering, viewModel.HtmlBodyForRendering);
        Assert.Equal(string.Empty, viewModel.From);
        Assert.Empty(viewModel.Attachments);
        Assert.False(viewModel.IsPreviewTabOpen);
        Assert.Equal(0, viewModel.SelectedContentTabIndex);
        Assert.Equal("Viewer cleared.", viewModel.StatusMessage);
        // After clearing, no attachments are marked, so zip saving is disabled.
        Assert.False(viewModel.SaveMarkedAttachmentsToZipCommand.CanExecute(null));
    }

    [Fact]
    public void AppLogService_AppendsEntries()
    {
        // A unique marker, so entries left in the shared log file by earlier runs cannot satisfy
        // the checks.
        string marker = Guid.NewGuid().ToString("N");

        AppLogService.Error("Error " + marker, new InvalidOperationException("boom " + marker));
        AppLogService.Warning("Warning " + marker);

        string log = File.ReadAllText(AppLogService.LogFilePath);
        Assert.Contains($"[ERROR] Error {marker}", log);
        // The log carries the exception's full type name before its message.
        Assert.Contains($"System.InvalidOperationException: boom {marker}", log);
        Assert.Contains($"[WARN] Warning {marker}", log);
    }
}
