/*
 * Wraps one decoded attachment for the attachment list. It exposes the name, type and size, holds
 * a mark flag that raises change notifications, and writes the attachment's bytes to a file or a
 * stream.
 */
using System.IO;
using NorvoVo.Infrastructure;
using NorvoVo.Models;

namespace NorvoVo.ViewModels;

public sealed class AttachmentViewModel : ObservableObject
{
    private readonly EmailAttachment _attachment;
    private bool _isMarked;

    public AttachmentViewModel(EmailAttachment attachment)
    {
        _attachment = attachment;
    }

    public string FileName => _attachment.FileName;
    public string ContentType => _attachment.ContentType;
    /// <summary>
    /// The value is nullable in type but always set, because the content array is always present.
    /// </summary>
    public long? SizeBytes => _attachment.Content.LongLength;

    /// <summary>
    /// The size in the largest unit that keeps it at 1 or more, e.g. "512 B" or "12.3 KB".
    /// </summary>
    public string SizeText
    {
        get
        {
            string[] units = ["B", "KB", "MB", "GB"];
            double size = _attachment.Content.LongLength;
            var unit = 0;
            // Example: 1,572,864 bytes becomes 1536 after one division and 1.5 after two, giving
            // "1.5 MB". The cap on the unit index keeps any larger size in GB.
            while (size >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }

            // The format "0.#" shows at most one decimal, drops a trailing .0, and uses the
            // current culture's decimal separator.
            return $"{size:0.#} {units[unit]}";
        }
    }

    public bool IsMarked
    {
        get => _isMarked;
        set => SetProperty(ref _isMarked, value);
    }

    public void SaveTo(string path) => File.WriteAllBytes(path, _attachment.Content);

    public void WriteTo(Stream stream) => stream.Write(_attachment.Content);
}
