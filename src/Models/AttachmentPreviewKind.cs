/*
 * The form a preview takes. Pdf, Html and Image are shown in the web view.
 */
namespace NorvoVo.Models;

public enum AttachmentPreviewKind
{
    Text,
    Html,
    Image,
    Pdf,
    Unsupported
}
