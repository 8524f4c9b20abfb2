/*
 * An immutable preview outcome. Empty has every string empty, and its Kind has the default value,
 * Text.
 */
namespace NorvoVo.Models;

public sealed class AttachmentPreviewResult
{
    public static AttachmentPreviewResult Empty { get; } = new();

    public string Title { get; init; } = string.Empty;
    public AttachmentPreviewKind Kind { get; init; }
    public string Text { get; init; } = string.Empty;
    public string Html { get; init; } = string.Empty;
    public string FilePath { get; init; } = string.Empty;
}
