namespace NorvoVo.Models;

/// <summary>
/// One attachment of a message with its decoded content.
/// </summary>
public sealed class EmailAttachment
{
    public required string FileName { get; init; }
    public required string ContentType { get; init; }
    public required byte[] Content { get; init; }
}
