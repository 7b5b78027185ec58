/*
 * Starts the application by creating the main window, showing it and then bringing it to the
 * foreground.
 */
using System.Windows;

namespace MS4AppECUpdater
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void ApplicationStartup(object sender, StartupEventArgs e)
        {
            MainWindow window = new MainWindow();
            window.Show();
            window.BringToForeground();
        }
    }
}
