/*
 * Starts the program: StartupUri in App.xaml opens the main window, ValmeVex.Window1.
 */
using System.Windows;

namespace ValmeVex
{
    public partial class App : Application
    {
    }
}
