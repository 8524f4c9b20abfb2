/*
 * Wraps the desktop prompts the app shows: Win32 open and save file dialogs, a WinForms folder
 * browser and WPF message boxes. Each picker returns the chosen path, or null when the user
 * cancels. Each confirmation returns true only for Yes.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace NorvoVo.Services;

public sealed class DialogService
{
    public string? ShowOpenEmlDialog()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open EML file",
            Filter = "Email message (*.eml)|*.eml|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        // ShowDialog returns a nullable bool, and only true means the user chose a file, so false
        // and null both yield null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? ShowSaveAttachmentDialog(string suggestedFileName)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save attachment",
            FileName = suggestedFileName,
            Filter = "All files (*.*)|*.*",
            OverwritePrompt = true
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// With AddExtension and DefaultExt set, a name typed without an extension gets .zip appended.
    /// </summary>
    public string? ShowSaveZipDialog(string suggestedFileName)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save attachments as ZIP",
            FileName = suggestedFileName,
            Filter = "ZIP archive (*.zip)|*.zip|All files (*.*)|*.*",
            DefaultExt = ".zip",
            AddExtension = true,
            OverwritePrompt = true
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Uses the WinForms folder browser, which is disposed after use; any result other than OK
    /// yields null.
    /// </summary>
    public string? ShowSelectFolderDialog(string description = "Select the folder where attachments will be saved.")
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = description,
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };

        return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
    }

    /// <summary>
    /// Returns true only when the user picks Yes; the size text is shown as given.
    /// </summary>
    public bool ConfirmLargeAttachment(string fileName, string sizeText)
    {
        var result = MessageBox.Show(
            $"The attachment '{fileName}' is large ({sizeText}). Do you still want to save it?",
            "Large attachment",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        return result == MessageBoxResult.Yes;
    }

    public bool ConfirmOpenExternal(string filePath)
    {
        var result = MessageBox.Show(
            "This will open the file with the default Windows application.\n\n" + System.IO.Path.GetFileName(filePath) + "\n\nContinue?",
            "Open attachment externally",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        return result == MessageBoxResult.Yes;
    }

    public void ShowError(string message, Exception? exception = null)
    {
        // The exception's message, if one is passed, is appended after a blank line.
        var fullMessage = exception == null ? message : message + "\n\n" + exception.Message;
        MessageBox.Show(fullMessage, "NorvoVo", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    public void ShowInfo(string message)
    {
        MessageBox.Show(message, "NorvoVo", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
