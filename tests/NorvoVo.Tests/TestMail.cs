/*
 * Test helpers. Each written message goes into its own GUID-named folder under the temp path, so
 * tests never share files. Bytes and Zip build attachment payloads in memory. Preview combines
 * these steps into a view model that has loaded a message and previewed its attachment.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using MimeKit;
using NorvoVo.Services;
using NorvoVo.ViewModels;

namespace NorvoVo.Tests;

/// <summary>
/// Builds the view model as App does, and writes small messages to .eml files for it to load.
/// </summary>
internal static class TestMail
{
    public static MainWindowViewModel CreateViewModel()
    {
        var emailFileService = new EmailFileService();
        // Wired the same way as App.OnStartup: one EmailFileService is shared by the view model
        // and the preview service.
        return new MainWindowViewModel(emailFileService, new DialogService(), new AttachmentPreviewService(emailFileService));
    }

    /// <summary>
    /// Every message is from alice and to bob. A null text or html argument leaves that body part
    /// out, so a test can build messages with only text, only HTML, or both.
    /// </summary>
    public static MimeMessage Message(string subject, string? text, string? html, params (string Name, string Type, byte[] Content)[] attachments)
    {
        var builder = new BodyBuilder { TextBody = text, HtmlBody = html };
        foreach (var (name, type, content) in attachments)
        {
            // The type string is parsed into a full content type, so a value such as
            // message/rfc822 gives the matching attachment type.
            builder.Attachments.Add(name, content, ContentType.Parse(type));
        }

        var message = new MimeMessage { Subject = subject, Body = builder.ToMessageBody() };
        message.From.Add(MailboxAddress.Parse("alice@example.com"));
        message.To.Add(MailboxAddress.Parse("bob@example.com"));
        return message;
    }

    public static string Write(MimeMessage message, string fileName = "mail.eml")
    {
        // A new GUID folder on every call, so the same file name, such as mail.eml, never collides
        // between tests.
        string path = Path.Combine(Path.GetTempPath(), "norvovo-tests", Guid.NewGuid().ToString("N"), fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        message.WriteTo(path);
        return path;
    }

    public static byte[] Bytes(MimeMessage message)
    {
        using var stream = new MemoryStream();
        message.WriteTo(stream);
        return stream.ToArray();
    }

    public static byte[] Zip(string entryName, string content)
    {
        using var stream = new MemoryStream();
        // The archive must be disposed before ToArray so its central directory gets written.
        // ToArray still works after the archive has closed the MemoryStream.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry(entryName).Open(), Encoding.UTF8))
        {
            writer.Write(content);
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Loads a message with this one attachment and previews it under the given culture.
    /// </summary>
    public static MainWindowViewModel Preview(string name, string type, byte[] content, string culture = "en-US")
    {
        CultureInfo previous = CultureInfo.CurrentCulture;
        // The culture changes only while the message is loaded and previewed. The finally block
        // restores the old culture even when a step throws.
        CultureInfo.CurrentCulture = new CultureInfo(culture);
        try
        {
            MainWindowViewModel viewModel = CreateViewModel();
            viewModel.LoadFile(Write(Message("Files", "See attached.", null, (name, type, content))));
            // Passes the attachment explicitly instead of relying on the selection that loading
            // sets.
            viewModel.PreviewAttachmentCommand.Execute(viewModel.Attachments[0]);
            return viewModel;
        }
        finally
        {
            CultureInfo.CurrentCulture = previous;
        }
    }
}
