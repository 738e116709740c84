/*
 * Add-on panel shown beside a custom file dialog. Whenever the chosen file name changes to one
 * ending in .xml, it loads that file and shows the root element's name attribute as wrapping text,
 * or a red message when loading or reading fails. It subscribes on Loaded, when ParentDlg is
 * available.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfCustomFileDialog;

namespace ValmeVex.forms {
    /// <summary>
    /// Логика взаимодействия для WinForDialog.xaml
    /// </summary>
    public partial class WinForDialog : WindowAddOnBase {
        public WinForDialog() {
            InitializeComponent();
           
            Width = 300;
            // NaN makes the height follow the content.
            Height =double.NaN;
            Background = SystemColors.WindowBrush;
        }

        private void WindowAddOnBase_Loaded(object sender, RoutedEventArgs e) {
            ParentDlg.EventFileNameChanged += ParentDlg_EventFileNameChanged;
        }

        void ParentDlg_EventFileNameChanged(IFileDlgExt sender, string filePath) {
            // ToLower makes the check case-insensitive, so ".XML" also matches; other names leave
            // the previous text in place.
            if (filePath.ToLower().EndsWith(".xml")) {
                try {
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    // A null resolver stops the loader from fetching external DTDs or entities
                    // that the file refers to.
                    doc.XmlResolver = null;
                    doc.Load(filePath);
                    // A missing name attribute throws here and lands in the catch, which shows the
                    // red message.
                    string dfname = doc.DocumentElement.Attributes["name"].Value;
                    TextBlock txb1 = new TextBlock();
                    txb1.TextWrapping = TextWrapping.Wrap;
                    txb1.Text = dfname;
                    border1.Child = txb1;
                } catch (Exception) {
                    TextBlock txb2 = new TextBlock();
                    txb2.Foreground = Brushes.Red;
                    txb2.Text = "Это не росстат!";
                    border1.Child = txb2;
                   
                    
                }
            }
        }
    }
}
