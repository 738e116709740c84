/*
 * Shows the program's name and the version passed to init.
 */
using System.Windows;
using WpfFormsLib;

namespace ValmeVex.forms
{
    public partial class WinAbout : Window
    {
        public WinAbout()
        {
            InitializeComponent();
        }

        public void init(string version)
        {
            tbName.Text = engineLib.getProgName();
            tbVersion.Text = "Версия " + version;
        }
    }
}
