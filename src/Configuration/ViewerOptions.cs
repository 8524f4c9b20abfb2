/*
 * Fixed folder paths: app data goes under the user's local application data folder, and preview
 * pages go under the system temp folder.
 */
using System;
using System.IO;

namespace NorvoVo.Configuration;

public static class ViewerOptions
{
    public static string AppDataRoot { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorvoVo");

    public static string PreviewTempRoot { get; } = Path.Combine(Path.GetTempPath(), "NorvoVo", "preview");
}
