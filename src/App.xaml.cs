/*
 * Builds the objects by hand. One EmailFileService is shared by the view model and by the
 * attachment preview service, the main window is shown with that view model, and unhandled UI
 * exceptions are written to the log.
 */
using System.Windows;
using System.Windows.Threading;
using NorvoVo.Services;
using NorvoVo.ViewModels;

namespace NorvoVo;

public partial class App : Application
{
    private void OnStartup(object sender, StartupEventArgs e)
    {
        var emailFileService = new EmailFileService();
        var viewModel = new MainWindowViewModel(emailFileService, new DialogService(), new AttachmentPreviewService(emailFileService));
        new MainWindow(viewModel).Show();
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        AppLogService.Error("Unhandled UI exception.", e.Exception);
    }
}
