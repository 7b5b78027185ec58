using System.Windows;
using System.Windows.Controls;
using System.Resources;
using System.Management;

namespace MS4AppECUpdater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
    }
}
