using System.Windows;
using FindWise.Licensing;

namespace FindWise
{
    /// <summary>
    /// The start: the licence gate first, then the main window with its tray icon. The app ends only
    /// through an explicit Shutdown, since closing the main window hides it to the tray.
    /// </summary>
    public partial class App : Application
    {
        private void OnStartup(object sender, StartupEventArgs e)
        {
            // Without an activated key stored, the activation window must end in an activation;
            // closed any other way, the app ends.
            if (!LicenseStore.IsActivated() && new ActivationWindow().ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            var main = new MainWindow();
            MainWindow = main;
            main.InitializeTray();
            main.Show();
        }
    }
}
