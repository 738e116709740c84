/*
 * Edits four report folder paths and the tips option stored in a shared settings helper. The
 * constructor copies the helper's values into the path panels. Every text change goes to one
 * handler, which marks its panel good and colours the text, then checks all panels so that OK is
 * enabled only while each one is good. OK writes the panel values and the checkbox back into the
 * same helper and closes with a true result.
 */
using CommonWpfLib.utils;
using CommonWpfLib.utils.check;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfFormsLib;

namespace ValmeVex.forms {
    /// <summary>
    /// Логика взаимодействия для WinSettings.xaml
    /// </summary>
    public partial class WinSettings : Window {
        WpfFormsLib.classes.SettHelper2 settHelper;
        public WinSettings(WpfFormsLib.classes.SettHelper2 settHelper1) {
            InitializeComponent();
            WpfFormsLib.engineLib.setIconAndBackground(this);
            settHelper = settHelper1;
            panel1.setValue1(settHelper.pathFns);
            panel_pfr.setValue1(settHelper.pathPfr);
            panel_rs.setValue1(settHelper.pathRS);
            panel_fss.setValue1(settHelper.pathFss);
            cbTips.IsChecked = settHelper.IsShowTips;
        }
        private void init() {
            Title = "Настройки";
            foreach (var item in WpfFormsLib.engineLib.listDirs) {
                TabItem tab = new TabItem();
                tab.Header = item.Title;
            }
        }

        private void PanelOkCancel_OnOkClick(object obj) {
            settHelper.pathFns = panel1.getValueOfPligin();
            settHelper.pathPfr = panel_pfr.getValueOfPligin();
            settHelper.pathRS = panel_rs.getValueOfPligin();
            settHelper.pathFss = panel_fss.getValueOfPligin();
            // An indeterminate checkbox (null) is saved as false.
            settHelper.IsShowTips = cbTips.IsChecked.GetValueOrDefault();
            this.DialogResult = true;
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
            CommonHelper.showXaml(stack1);
        }
        private void runPanels() {
            bool fg = true;
            // Only direct children of stack1 are scanned, so a path panel placed elsewhere would
            // not affect the OK button.
            foreach (UIElement item in stack1.Children) {
                if (item is PanelFilenameCheck) {
                    var pfc = item as PanelFilenameCheck;
                    if (! pfc.Good) fg = false;
                }
            }
            panel_1.OkButtonEnable = fg;
        }

        private void panel1_OnTextChange1(PanelFilenameCheck pa, TextBox tb, string obj) {
            // An empty path counts as valid (no folder set), and its text colour is left
            // unchanged.
            if (string.IsNullOrWhiteSpace(obj)) {

                pa.Good = true;
                runPanels();
            } else {
                bool fg;
                try {
                     // Any exception while checking is treated as a missing folder. For example,
                     // an existing folder turns the text black and, if the other three panels are
                     // good, enables OK; a non-existent path turns it red and disables OK.
                     fg = Directory.Exists(obj);
                }catch(Exception) {
                    fg = false;
                }
                if (fg) {                    
                    tb.Foreground = Brushes.Black;
                    pa.Good = true;
                }else {
                    tb.Foreground = Brushes.Red;
                    pa.Good = false;
                }
                runPanels();
            }
        }
    }
}
