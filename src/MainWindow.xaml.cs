/*
 * Hosts two WebView2 views, one for the message body and one for the attachment preview, and keeps
 * them in step with the view model by handling its property changes. HTML is written to one temp
 * file per view and then navigated to. PDFs are opened straight from their file path. Both views
 * share one WebView2 environment, and its user data lives under the app-data folder. A theme
 * change swaps three brush resources, and a dropped .eml file is handed to the view model.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using NorvoVo.Configuration;
using NorvoVo.Models;
using NorvoVo.Services;
using NorvoVo.ViewModels;

namespace NorvoVo;

public partial class MainWindow : Window
{
    private readonly MainWindowViewModel _viewModel;
    /// <summary>
    /// Created on the first navigation and awaited by every later one, so both views run in one
    /// environment.
    /// </summary>
    private Task<CoreWebView2Environment>? _webViewEnvironment;

    public MainWindow(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Shows the current body once at construction, because the handler only reacts to later
        // changes.
        ShowPage(BodyView, viewModel.HtmlBodyForRendering);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainWindowViewModel.HtmlBodyForRendering):
                ShowPage(BodyView, _viewModel.HtmlBodyForRendering);
                break;
            // Announced last of the preview fields, whenever the preview changes.
            case nameof(MainWindowViewModel.AttachmentPreviewKind):
                // Text and Unsupported previews match neither branch, so PreviewView keeps
                // whatever page it last showed.
                if (_viewModel.AttachmentPreviewKind == AttachmentPreviewKind.Pdf)
                {
                    Navigate(PreviewView, _viewModel.AttachmentPreviewFilePath);
                }
                else if (_viewModel.AttachmentPreviewKind is AttachmentPreviewKind.Html or AttachmentPreviewKind.Image)
                {
                    ShowPage(PreviewView, _viewModel.AttachmentPreviewHtml);
                }
                break;
            case nameof(MainWindowViewModel.ThemeMode):
                bool dark = _viewModel.ThemeMode == AppThemeMode.Dark;
                // Each theme change stores new brushes under the same three resource keys,
                // replacing the earlier ones.
                Resources["WindowBackground"] = new SolidColorBrush(dark ? Color.FromRgb(0x1F, 0x23, 0x2B) : Colors.White);
                Resources["PanelBackground"] = new SolidColorBrush(dark ? Color.FromRgb(0x2B, 0x30, 0x3B) : Color.FromRgb(0xF3, 0xF4, 0xF6));
                Resources["WindowForeground"] = new SolidColorBrush(dark ? Color.FromRgb(0xF3, 0xF4, 0xF6) : Color.FromRgb(0x11, 0x18, 0x27));
                break;
        }
    }

    /// <summary>
    /// The page goes through a file, since NavigateToString refuses strings over 2 MB.
    /// </summary>
    private void ShowPage(WebView2 view, string html)
    {
        Directory.CreateDirectory(ViewerOptions.PreviewTempRoot);
        // The file is named after the view, so each view has exactly one page file and every call
        // overwrites it.
        string pagePath = Path.Combine(ViewerOptions.PreviewTempRoot, view.Name + ".html");
        File.WriteAllText(pagePath, html);
        Navigate(view, pagePath);
    }

    /// <summary>
    /// This method is async void, so callers cannot observe a failure. The catch below turns any
    /// failure into a log entry and a status message.
    /// </summary>
    private async void Navigate(WebView2 view, string filePath)
    {
        try
        {
            // The first call starts creating the environment. Later calls, from either view, reuse
            // the stored task.
            _webViewEnvironment ??= CoreWebView2Environment.CreateAsync(null, Path.Combine(ViewerOptions.AppDataRoot, "WebView2"));
            await view.EnsureCoreWebView2Async(await _webViewEnvironment);
            view.CoreWebView2.Navigate(new Uri(filePath).AbsoluteUri);
        }
        catch (Exception ex)
        {
            AppLogService.Warning("The WebView2 runtime could not start.", ex);
            _viewModel.SetStatusMessage("The WebView2 runtime could not start, so HTML views stay empty.");
        }
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        // Takes the first dropped path whose extension is .eml in any letter case and ignores the
        // rest. Data that is not a file drop gives null here.
        string? emlPath = (e.Data.GetData(DataFormats.FileDrop) as string[])?
            .FirstOrDefault(path => Path.GetExtension(path).Equals(".eml", StringComparison.OrdinalIgnoreCase));
        if (emlPath is null)
        {
            _viewModel.SetStatusMessage("The dropped items hold no .eml file.");
            return;
        }

        _viewModel.LoadFile(emlPath);
    }
}
