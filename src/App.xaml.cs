using System.Windows;

namespace SelviNo
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            DispatcherUnhandledException += (sender, args) =>
            {
                MessageBox.Show("Unhandled exception: " + args.Exception.Message, "Fatal Error", MessageBoxButton.OK, MessageBoxImage.Error);
                SelviNo.MainWindow.Logger.Write("Onverwacht afsluiten van MeldaVik QR-code lezer");
                SelviNo.MainWindow.Logger.Write("Unhandled exception: " + args.Exception.Message);
                // Marking the exception handled keeps the application running after the
                // message box and the log entries.
                args.Handled = true;
            };
        }
    }
}
