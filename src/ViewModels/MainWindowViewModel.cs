/*
 * Backs the main viewer window. It loads an .eml file through EmailFileService, copies its
 * headers, bodies and attachments into bindable properties, and exposes commands to switch body
 * view, save attachments singly, to a folder or into a ZIP, and preview them. The loaded document
 * in _currentDocument is the shared state: ApplyDocument sets it, Clear drops it, and
 * RefreshRenderedBody reloads from its path when the remote-content setting changes. Command
 * availability depends on the attachment count and on preview state, so CanExecuteChanged is
 * raised after those change. Failures inside the command handlers are reported through
 * DialogService.ShowError and a status message rather than thrown.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Input;
using NorvoVo.Infrastructure;
using NorvoVo.Models;
using NorvoVo.Services;

namespace NorvoVo.ViewModels
{
    public sealed class MainWindowViewModel : ObservableObject
    {
        private readonly EmailFileService _emailFileService;
        private readonly DialogService _dialogService;
        private readonly AttachmentPreviewService _attachmentPreviewService;

        /// <summary>
        /// Placeholder text; Clear writes the same value back.
        /// </summary>
        private string _filePath = "Drop an .eml file here or click Open .eml.";
        private string _subject = "No email loaded";
        private string _from = string.Empty;
        private string _to = string.Empty;
        private string _cc = string.Empty;
        private string _bcc = string.Empty;
        private string _dateText = string.Empty;
        /// <summary>
        /// Placeholder page shown before any email is loaded and again after Clear.
        /// </summary>
        private string _htmlBodyForRendering = HtmlBodySanitizer.BuildHtmlFromPlainText("Open an .eml file to start.");
        private string _plainTextBody = string.Empty;
        private string _rawSource = string.Empty;
        private string _currentTextBody = string.Empty;
        private string _statusMessage = "Ready. Remote resources are allowed by default.";
        /// <summary>
        /// Passed to every load, refresh and preview call, so it decides how the HTML they return
        /// is built.
        /// </summary>
        private bool _allowRemoteContent = true;
        private EmailDocument? _currentDocument;
        private EmailBodyMode _bodyMode;
        private AttachmentViewModel? _selectedAttachment;
        private AttachmentPreviewResult _attachmentPreview = AttachmentPreviewResult.Empty;
        private AppThemeMode _themeMode;
        /// <summary>
        /// True once an attachment preview has been built; ClosePreviewCommand is enabled only
        /// while it is true.
        /// </summary>
        private bool _isPreviewTabOpen;
        /// <summary>
        /// PreviewAttachment selects tab 1; ClosePreview, Clear and ApplyDocument return to tab 0.
        /// </summary>
        private int _selectedContentTabIndex;

        public ObservableCollection<AttachmentViewModel> Attachments { get; } = [];

        public MainWindowViewModel(
            EmailFileService emailFileService,
            DialogService dialogService,
            AttachmentPreviewService attachmentPreviewService)
        {
            _emailFileService = emailFileService;
            _dialogService = dialogService;
            _attachmentPreviewService = attachmentPreviewService;

            OpenCommand = new RelayCommand(OpenFile);
            ClearCommand = new RelayCommand(Clear);
            // Accepting null lets the command run without a parameter and fall back to
            // SelectedAttachment.
            SaveAttachmentCommand = new RelayCommand(SaveAttachment, parameter => parameter is AttachmentViewModel or null);
            // These four check only the attachment count, not marks; RaiseAttachmentCommandStates
            // re-raises their CanExecuteChanged after the collection is refilled or cleared.
            SaveMarkedAttachmentsToFolderCommand = new RelayCommand(SaveMarkedAttachmentsToFolder, () => Attachments.Count > 0);
            SaveMarkedAttachmentsToZipCommand = new RelayCommand(SaveMarkedAttachmentsToZip, () => Attachments.Count > 0);
            MarkAllAttachmentsCommand = new RelayCommand(() => SetAllAttachmentMarks(true), () => Attachments.Count > 0);
            ClearAttachmentMarksCommand = new RelayCommand(() => SetAllAttachmentMarks(false), () => Attachments.Count > 0);
            PreviewAttachmentCommand = new RelayCommand(PreviewAttachment, parameter => parameter is AttachmentViewModel or null);
            ClosePreviewCommand = new RelayCommand(ClosePreview, () => IsPreviewTabOpen);
            // Enabled only while the current preview carries a file path.
            OpenPreviewExternallyCommand = new RelayCommand(OpenPreviewExternally, () => !string.IsNullOrWhiteSpace(AttachmentPreview.FilePath));
            SetRenderedModeCommand = new RelayCommand(() => BodyMode = EmailBodyMode.Rendered);
            SetPlainTextModeCommand = new RelayCommand(() => BodyMode = EmailBodyMode.PlainText);
            SetRawSourceModeCommand = new RelayCommand(() => BodyMode = EmailBodyMode.RawSource);
        }

        public ICommand OpenCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand SaveAttachmentCommand { get; }
        public ICommand SaveMarkedAttachmentsToFolderCommand { get; }
        public ICommand SaveMarkedAttachmentsToZipCommand { get; }
        public ICommand MarkAllAttachmentsCommand { get; }
        public ICommand ClearAttachmentMarksCommand { get; }
        public ICommand PreviewAttachmentCommand { get; }
        public ICommand ClosePreviewCommand { get; }
        public ICommand OpenPreviewExternallyCommand { get; }
        public ICommand SetRenderedModeCommand { get; }
        public ICommand SetPlainTextModeCommand { get; }
        public ICommand SetRawSourceModeCommand { get; }

        public string FilePath
        {
            get => _filePath;
            private set => SetProperty(ref _filePath, value);
        }

        public string Subject
        {
            get => _subject;
            private set => SetProperty(ref _subject, value);
        }

        public string From
        {
            get => _from;
            private set => SetProperty(ref _from, value);
        }

        public string To
        {
            get => _to;
            private set => SetProperty(ref _to, value);
        }

        public string Cc
        {
            get => _cc;
            private set => SetProperty(ref _cc, value);
        }

        public string Bcc
        {
            get => _bcc;
            private set => SetProperty(ref _bcc, value);
        }

        public string DateText
        {
            get => _dateText;
            private set => SetProperty(ref _dateText, value);
        }

        public string HtmlBodyForRendering
        {
            get => _htmlBodyForRendering;
            private set => SetProperty(ref _htmlBodyForRendering, value);
        }

        public string CurrentTextBody
        {
            get => _currentTextBody;
            private set => SetProperty(ref _currentTextBody, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetProperty(ref _statusMessage, value);
        }

        public bool AllowRemoteContent
        {
            get => _allowRemoteContent;
            set
            {
                // Only a real change triggers the reload, because reloading rereads the whole file
                // from disk.
                if (SetProperty(ref _allowRemoteContent, value))
                {
                    // The body HTML is built with the remote-content setting at load time, so it
                    // must be rebuilt for the new value.
                    RefreshRenderedBody();

                    // An open preview was also built with the old setting, so it is rebuilt too; a
                    // closed preview is left alone.
                    if (IsPreviewTabOpen && SelectedAttachment is not null)
                    {
                        PreviewAttachment(SelectedAttachment);
                    }
                }
            }
        }

        public EmailBodyMode BodyMode
        {
            get => _bodyMode;
            set
            {
                if (SetProperty(ref _bodyMode, value))
                {
                    // IsRenderedBodyMode is computed from BodyMode and has no setter of its own,
                    // so its change is announced here.
                    OnPropertyChanged(nameof(IsRenderedBodyMode));
                    RefreshCurrentTextBody();
                }
            }
        }

        public bool IsRenderedBodyMode => BodyMode == EmailBodyMode.Rendered;

        public AttachmentViewModel? SelectedAttachment
        {
            get => _selectedAttachment;
            set => SetProperty(ref _selectedAttachment, value);
        }

        public AttachmentPreviewResult AttachmentPreview
        {
            get => _attachmentPreview;
            private set
            {
                // The five preview properties below only forward fields of AttachmentPreview, so
                // each needs its own notification when the result object is replaced.
                if (SetProperty(ref _attachmentPreview, value))
                {
                    OnPropertyChanged(nameof(AttachmentPreviewTitle));
                    OnPropertyChanged(nameof(AttachmentPreviewText));
                    OnPropertyChanged(nameof(AttachmentPreviewHtml));
                    OnPropertyChanged(nameof(AttachmentPreviewFilePath));
                    OnPropertyChanged(nameof(AttachmentPreviewKind));
                    ((RelayCommand)OpenPreviewExternallyCommand).RaiseCanExecuteChanged();
                    ((RelayCommand)ClosePreviewCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public string AttachmentPreviewTitle => AttachmentPreview.Title;
        public string AttachmentPreviewText => AttachmentPreview.Text;
        public string AttachmentPreviewHtml => AttachmentPreview.Html;
        public string AttachmentPreviewFilePath => AttachmentPreview.FilePath;
        public AttachmentPreviewKind AttachmentPreviewKind => AttachmentPreview.Kind;

        public bool IsPreviewTabOpen
        {
            get => _isPreviewTabOpen;
            private set
            {
                if (SetProperty(ref _isPreviewTabOpen, value))
                {
                    ((RelayCommand)ClosePreviewCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public int SelectedContentTabIndex
        {
            get => _selectedContentTabIndex;
            set => SetProperty(ref _selectedContentTabIndex, value);
        }

        public AppThemeMode ThemeMode
        {
            get => _themeMode;
            set => SetProperty(ref _themeMode, value);
        }

        public void SetStatusMessage(string message)
        {
            StatusMessage = message;
        }

        /// <summary>
        /// Uses the current AllowRemoteContent value. If Load throws, ApplyDocument is never
        /// reached and the previously shown email stays on screen.
        /// </summary>
        public void LoadFile(string filePath)
        {
            try
            {
                var document = _emailFileService.Load(filePath, AllowRemoteContent);
                ApplyDocument(document);
                StatusMessage = $"Loaded '{Path.GetFileName(filePath)}'. Attachments: {Attachments.Count}.";
            }
            catch (Exception ex)
            {
                _dialogService.ShowError("The selected .eml file could not be opened.", ex);
                StatusMessage = "Failed to open file.";
            }
        }

        private void OpenFile()
        {
            string? filePath = _dialogService.ShowOpenEmlDialog();
            if (filePath is null)
            {
                return;
            }

            LoadFile(filePath);
        }

        /// <summary>
        /// Resets the same fields the initializers set. BodyMode, ThemeMode and AllowRemoteContent
        /// keep their current values.
        /// </summary>
        private void Clear()
        {
            _currentDocument = null;
            FilePath = "Drop an .eml file here or click Open .eml.";
            Subject = "No email loaded";
            From = string.Empty;
            To = string.Empty;
            Cc = string.Empty;
            Bcc = string.Empty;
            DateText = string.Empty;
            HtmlBodyForRendering = HtmlBodySanitizer.BuildHtmlFromPlainText("Open an .eml file to start.");
            _plainTextBody = string.Empty;
            _rawSource = string.Empty;
            CurrentTextBody = string.Empty;
            Attachments.Clear();
            SelectedAttachment = null;
            AttachmentPreview = AttachmentPreviewResult.Empty;
            IsPreviewTabOpen = false;
            SelectedContentTabIndex = 0;
            StatusMessage = "Viewer cleared.";
            RaiseAttachmentCommandStates();
        }

        private void ApplyDocument(EmailDocument document)
        {
            _currentDocument = document;

            FilePath = document.FilePath;
            // A blank or whitespace subject shows as "(No subject)".
            Subject = string.IsNullOrWhiteSpace(document.Message.Subject) ? "(No subject)" : document.Message.Subject;
            From = FormatAddressList(document.Message.From);
            To = FormatAddressList(document.Message.To);
            Cc = FormatAddressList(document.Message.Cc);
            Bcc = FormatAddressList(document.Message.Bcc);
            // DateTimeOffset.MinValue means no date and shows as empty; any other date is
            // converted to local time.
            DateText = document.Message.Date == DateTimeOffset.MinValue
                ? string.Empty
                : document.Message.Date.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
            HtmlBodyForRendering = document.HtmlBody;
            _plainTextBody = document.PlainTextBody;
            _rawSource = document.RawSource;

            // A new AttachmentViewModel wraps each attachment; the old wrappers, and their marks,
            // are discarded.
            Attachments.Clear();
            foreach (EmailAttachment attachment in document.Attachments)
            {
                Attachments.Add(new AttachmentViewModel(attachment));
            }

            // Preselects the first attachment, or null when the email has none.
            SelectedAttachment = Attachments.FirstOrDefault();
            // Any preview from the previous email is dropped and its tab closed.
            AttachmentPreview = AttachmentPreviewResult.Empty;
            IsPreviewTabOpen = false;
            SelectedContentTabIndex = 0;
            // BodyMode may already be PlainText or RawSource, so the text view is rebuilt from the
            // new bodies.
            RefreshCurrentTextBody();
            RaiseAttachmentCommandStates();
        }

        /// <summary>
        /// Reloads the file and replaces only the HTML body; headers, attachments and text bodies
        /// stay from the earlier load. If the file can no longer be read, the error dialog appears
        /// and the old HTML remains.
        /// </summary>
        private void RefreshRenderedBody()
        {
            if (_currentDocument is null)
            {
                return;
            }

            try
            {
                EmailDocument refreshed = _emailFileService.Load(_currentDocument.FilePath, AllowRemoteContent);
                HtmlBodyForRendering = refreshed.HtmlBody;
                StatusMessage = AllowRemoteContent
                    ? "Remote resources are allowed for this email view."
                    : "Remote resources are blocked for this email view.";
            }
            catch (Exception ex)
            {
                _dialogService.ShowError("The email body could not be refreshed.", ex);
            }
        }

        private void RefreshCurrentTextBody()
        {
            // Rendered mode yields an empty string here because that view shows
            // HtmlBodyForRendering instead.
            CurrentTextBody = BodyMode switch
            {
                EmailBodyMode.PlainText => string.IsNullOrWhiteSpace(_plainTextBody) ? "No plain text body found." : _plainTextBody,
                EmailBodyMode.RawSource => _rawSource,
                _ => string.Empty
            };
        }

        private void SaveAttachment(object? parameter)
        {
            AttachmentViewModel? attachment = parameter as AttachmentViewModel ?? SelectedAttachment;
            if (attachment is null)
            {
                return;
            }

            // At 26,214,400 bytes or more the user must confirm before the save dialog appears;
            // declining cancels the save.
            if (attachment.SizeBytes is >= 26214400 && !_dialogService.ConfirmLargeAttachment(attachment.FileName, attachment.SizeText))
            {
                return;
            }

            string? destinationPath = _dialogService.ShowSaveAttachmentDialog(attachment.FileName);
            if (destinationPath is null)
            {
                return;
            }

            try
            {
                attachment.SaveTo(destinationPath);
                StatusMessage = $"Saved attachment to '{destinationPath}'.";
            }
            catch (Exception ex)
            {
                _dialogService.ShowError("The selected attachment could not be saved.", ex);
                StatusMessage = "Failed to save attachment.";
            }
        }

        /// <summary>
        /// Saves the marked attachments, or all of them when none are marked. If one save throws,
        /// the loop stops and files already written stay in the folder.
        /// </summary>
        private void SaveMarkedAttachmentsToFolder()
        {
            var selectedAttachments = GetMarkedOrAllAttachments().ToList();
            if (selectedAttachments.Count == 0)
            {
                return;
            }

            string? folderPath = _dialogService.ShowSelectFolderDialog("Select the folder where the selected attachments will be saved.");
            if (folderPath is null)
            {
                return;
            }

            try
            {
                foreach (AttachmentViewModel attachment in selectedAttachments)
                {
                    // Uniqueness is checked against files on disk, so two attachments named
                    // "report.pdf" in one batch become "report.pdf" and "report (1).pdf", because
                    // the first is written before the second name is chosen.
                    string destinationPath = BuildUniquePath(folderPath, attachment.FileName);
                    attachment.SaveTo(destinationPath);
                }

                StatusMessage = $"Saved {selectedAttachments.Count} attachment(s) to '{folderPath}'.";
            }
            catch (Exception ex)
            {
                _dialogService.ShowError("The attachments could not be saved to the selected folder.", ex);
                StatusMessage = "Failed to save attachments.";
            }
        }

        private void SaveMarkedAttachmentsToZip()
        {
            var selectedAttachments = GetMarkedOrAllAttachments().ToList();
            if (selectedAttachments.Count == 0)
            {
                return;
            }

            // For "invoice.eml" the suggested name is "invoice-attachments.zip"; without a
            // document it is "attachments.zip".
            string defaultBaseName = _currentDocument is null
                ? "attachments"
                : Path.GetFileNameWithoutExtension(_currentDocument.FilePath) + "-attachments";

            string? zipPath = _dialogService.ShowSaveZipDialog(defaultBaseName + ".zip");
            if (zipPath is null)
            {
                return;
            }

            try
            {
                // File.Create replaces a file that the save dialog has already asked to overwrite.
                using ZipArchive archive = new ZipArchive(File.Create(zipPath), ZipArchiveMode.Create);
                // Case-insensitive, so "Report.pdf" followed by "report.pdf" yields "report
                // (1).pdf" for the second entry.
                var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (AttachmentViewModel attachment in selectedAttachments)
                {
                    string entryName = BuildUniqueArchiveEntryName(attachment.FileName, usedNames);
                    var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);

                    using Stream entryStream = entry.Open();
                    attachment.WriteTo(entryStream);
                }

                StatusMessage = $"Saved {selectedAttachments.Count} attachment(s) to ZIP '{zipPath}'.";
            }
            catch (Exception ex)
            {
                _dialogService.ShowError("The ZIP file could not be created.", ex);
                StatusMessage = "Failed to create ZIP file.";
            }
        }

        /// <summary>
        /// Command availability depends only on the count, so changing marks raises no
        /// CanExecuteChanged here.
        /// </summary>
        private void SetAllAttachmentMarks(bool isMarked)
        {
            foreach (AttachmentViewModel attachment in Attachments)
            {
                attachment.IsMarked = isMarked;
            }
        }

        /// <summary>
        /// With three attachments and none marked, all three are returned; with one marked, only
        /// that one. Callers call ToList to work on a fixed list.
        /// </summary>
        private IEnumerable<AttachmentViewModel> GetMarkedOrAllAttachments()
        {
            var markedAttachments = Attachments.Where(attachment => attachment.IsMarked).ToList();
            return markedAttachments.Count > 0 ? markedAttachments : Attachments;
        }

        private void PreviewAttachment(object? parameter)
        {
            // Falls back to the selected attachment; with neither, the preview is emptied but the
            // tab state is left as it is.
            AttachmentViewModel? attachment = parameter as AttachmentViewModel ?? SelectedAttachment;
            if (attachment is null)
            {
                AttachmentPreview = AttachmentPreviewResult.Empty;
                return;
            }

            try
            {
                // Set before building so that a later AllowRemoteContent change re-previews this
                // same attachment.
                SelectedAttachment = attachment;
                AttachmentPreview = _attachmentPreviewService.BuildPreview(attachment, AllowRemoteContent);

                IsPreviewTabOpen = true;
                SelectedContentTabIndex = 1;
                StatusMessage = $"Previewing '{attachment.FileName}'.";
            }
            catch (Exception ex)
            {
                _dialogService.ShowError("The selected attachment could not be previewed.", ex);
                StatusMessage = "Failed to preview attachment.";
            }
        }

        private void ClosePreview()
        {
            AttachmentPreview = AttachmentPreviewResult.Empty;
            IsPreviewTabOpen = false;
            SelectedContentTabIndex = 0;
            StatusMessage = "Attachment preview closed.";
        }

        private void OpenPreviewExternally()
        {
            string filePath = AttachmentPreview.FilePath;
            // The preview file may have been removed since the preview was built, so its existence
            // is checked again here.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return;
            }

            if (!_dialogService.ConfirmOpenExternal(filePath))
            {
                return;
            }

            try
            {
                // UseShellExecute hands the path to the shell, which opens it with the program
                // associated with its file type.
                Process.Start(new ProcessStartInfo(filePath)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                _dialogService.ShowError("The preview file could not be opened externally.", ex);
                StatusMessage = "Failed to open the preview externally.";
            }
        }

        /// <summary>
        /// Raises CanExecuteChanged for the commands whose conditions depend on the attachment list
        /// or the preview, after the list is refilled or cleared.
        /// </summary>
        private void RaiseAttachmentCommandStates()
        {
            ((RelayCommand)SaveMarkedAttachmentsToFolderCommand).RaiseCanExecuteChanged();
            ((RelayCommand)SaveMarkedAttachmentsToZipCommand).RaiseCanExecuteChanged();
            ((RelayCommand)MarkAllAttachmentsCommand).RaiseCanExecuteChanged();
            ((RelayCommand)ClearAttachmentMarksCommand).RaiseCanExecuteChanged();
            ((RelayCommand)OpenPreviewExternallyCommand).RaiseCanExecuteChanged();
            ((RelayCommand)ClosePreviewCommand).RaiseCanExecuteChanged();
        }

        private static string FormatAddressList(MimeKit.InternetAddressList addresses)
        {
            // An empty list gives an empty string; otherwise MimeKit's own formatting of the list
            // is used.
            return addresses.Count == 0 ? string.Empty : addresses.ToString();
        }

        /// <summary>
        /// Example: if the folder already has "a.txt" and "a (1).txt", the loop tries "a (1).txt"
        /// and returns "a (2).txt". The counter starts over on every call.
        /// </summary>
        private static string BuildUniquePath(string folderPath, string fileName)
        {
            string safeName = MakeSafeFileName(fileName);
            string name = Path.GetFileNameWithoutExtension(safeName);
            string extension = Path.GetExtension(safeName);
            string candidate = Path.Combine(folderPath, safeName);

            var counter = 1;
            while (File.Exists(candidate))
            {
                candidate = Path.Combine(folderPath, $"{name} ({counter}){extension}");
                counter++;
            }

            return candidate;
        }

        private static string BuildUniqueArchiveEntryName(string fileName, HashSet<string> usedNames)
        {
            string safeName = MakeSafeFileName(fileName);
            string name = Path.GetFileNameWithoutExtension(safeName);
            string extension = Path.GetExtension(safeName);
            var candidate = safeName;

            var counter = 1;
            // HashSet.Add returns false for a name already present, so this one call both tests a
            // candidate and reserves it.
            while (!usedNames.Add(candidate))
            {
                candidate = $"{name} ({counter}){extension}";
                counter++;
            }

            return candidate;
        }

        /// <summary>
        /// Each character the platform forbids in file names becomes '_'; where ':' and '/' are
        /// forbidden, "a/b:c.txt" becomes "a_b_c.txt". An empty or whitespace result falls back to
        /// "attachment.bin".
        /// </summary>
        private static string MakeSafeFileName(string fileName)
        {
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(invalid, '_');
            }

            return string.IsNullOrWhiteSpace(fileName) ? "attachment.bin" : fileName;
        }
    }
}
