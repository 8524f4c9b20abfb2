using System.Net;
using System.Text.RegularExpressions;

namespace NorvoVo.Services;

/// <summary>
/// Wraps message bodies in a page whose Content-Security-Policy keeps scripts from running and,
/// unless remote content is allowed, keeps anything from being fetched over http or https.
/// </summary>
public static class HtmlBodySanitizer
{
    private const string BlockedPolicy = "default-src 'none'; img-src data:; style-src 'unsafe-inline' data:; font-src data:; media-src data:";
    private const string AllowedPolicy = "default-src 'none'; img-src data: http: https:; style-src 'unsafe-inline' data: http: https:; font-src data: http: https:; media-src data: http: https:";

    public static string Sanitize(string html, bool allowRemoteContent)
    {
        // The message's own html, head and body tags are dropped, so the page has a single plain
        // <body> tag and the message's content, styles included, sits inside it.
        string content = Regex.Replace(html, @"</?(html|head|body)\b[^>]*>", string.Empty, RegexOptions.IgnoreCase);
        return BuildPage(content, allowRemoteContent ? AllowedPolicy : BlockedPolicy);
    }

    public static string BuildHtmlFromPlainText(string text)
    {
        return BuildPage("<div style=\"white-space:pre-wrap;font-family:Consolas,monospace\">" + WebUtility.HtmlEncode(text) + "</div>", BlockedPolicy);
    }

    private static string BuildPage(string content, string policy)
    {
        return $@"<!doctype html>
<html>
<head>
  <meta charset=""utf-8"" />
  <meta http-equiv=""Content-Security-Policy"" content=""{policy}"" />
  <meta name=""color-scheme"" content=""light only"" />
  <style>html, body {{ margin: 0; background: #ffffff; color: #111827; }} body {{ padding: 16px; font-family: Segoe UI, Arial, sans-serif; }}</style>
</head>
<body>{content}</body>
</html>";
    }
}
