/*
 * Tells that an employee was marked as the organisation's manager and asks whether to open the
 * organisation card; OK closes with true.
 */
using System.Windows;

namespace ValmeVex.forms
{
    public partial class WinIsManager : Window
    {
        public WinIsManager()
        {
            InitializeComponent();
        }

        private void PanelOkCancel_OnOkClick(object obj)
        {
            DialogResult = true;
        }
    }
}
