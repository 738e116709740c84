/*
 * Shows the question element a form asks before it is first opened. getResult gives the answer:
 * the selected item of a list or combo box, the text of a text box, otherwise the element itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ValmeVex.forms
{
    public partial class WinAskBefore : Window
    {
        private readonly UIElement element;

        public WinAskBefore(UIElement element)
        {
            InitializeComponent();
            this.element = element;
            content1.Content = element;
        }

        public object getResult()
        {
            if (element is Selector) return (element as Selector).SelectedItem;
            if (element is TextBox) return (element as TextBox).Text;
            return element;
        }

        private void PanelOkCancel_OnOkClick(object obj)
        {
            DialogResult = true;
        }
    }
}
