/*
 * The three ways the message body can be shown.
 */
namespace NorvoVo.Models;

public enum EmailBodyMode
{
    Rendered,
    PlainText,
    RawSource
}
