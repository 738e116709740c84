/*
 * An editor for an organisation's directory card. The type combo is filled from
 * DirGeneric.getDirs, and each combo item holds one prototype object in its Tag. Choosing a type
 * rebuilds the field panels from that prototype's getPanels. The panels' change events keep OK
 * enabled only while every panel passes its check. The DirGeneric constructor picks the matching
 * type by class name and copies the name, the deleted flag, Inn and the attributed properties into
 * the controls, and getFilledDir writes the edits back.
 */
using CommonWpfLib.utils.check;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using WpfFormsLib.classes.nabivalka.abn;
using WpfFormsLib.classes.nabivalka.dirs;
using static WpfFormsLib.engineLib;

namespace ValmeVex.forms
{
    /// <summary>
    /// Логика взаимодействия для WinAbonent.xaml
    /// </summary>
    public partial class WinAbonent : Window
    {
        public WinAbonent()
        {
            InitializeComponent();
            init();
        }

        /// <summary>
        /// The type is matched by runtime class name. The handler is called directly so the panels
        /// are rebuilt for this type even when it was already selected by init.
        /// </summary>
        public WinAbonent(DirGeneric dir) : this()
        {
            foreach (ComboBoxItem c in cbType.Items)
            {
                DirGeneric cv = c.Tag as DirGeneric;
                if (dir.GetType().Name == cv.GetType().Name)
                {
                    cbType.SelectedItem = c;
                    cbType_SelectionChanged(null, null);
                    cv.DateDeleted = dir.DateDeleted;
                    break;
                }
            }

            tbName.Text = dir.Name;
            cbDeleted.IsChecked = dir.DateDeleted != null;
            tbInn.Text = dir.Inn;

            // Each attributed property is copied into the panel named after it. findPanel finds
            // that panel through the PropertyInfo in the panel's Tag.
            dir.processAtributedProps((p, atr) =>
            {
                var val = p.GetValue(dir, null);

                var pin = findPanel(p.Name);
                pin.setValue1(val);

            });



        }

        private void init()
        {
            DirGeneric[] dirs = DirGeneric.getDirs();

            foreach (DirGeneric d in dirs)
            {
                ComboBoxItem cb = new ComboBoxItem();
                cb.Tag = d;
                cb.Content = d.Title;
                cbType.Items.Add(cb);

            }
           
            // Selecting the first type fires cbType_SelectionChanged, so a fresh window already
            // shows that type's panels.
            if (cbType.Items.Count>0) cbType.SelectedIndex = 0;

        }

        public string getAbnName()
        {
            return tbName.Text;
        }

        /// <summary>
        /// Fills and returns the prototype object held in the combo item itself, so repeated calls
        /// return the same instance. A checked box keeps the card's deletion date, or sets the
        /// current time when it had none; an unchecked box clears it. createXml builds XML from
        /// the panels, and init reloads the object from that XML.
        /// </summary>
        public DirGeneric getFilledDir()
        {
            DirGeneric dir = getCurrDir();
            dir.Name = tbName.Text;
            dir.Inn = tbInn.Text;

            if (cbDeleted.IsChecked.GetValueOrDefault()) dir.DateDeleted = dir.DateDeleted ?? DateTime.Now; else dir.DateDeleted = null;
           
            var l = getListPanels();
            dir.createXml(l);

            dir.init(dir.getXml());
            return dir;
        }

        public DirGeneric getCurrDir()
        {
            var dir = ((cbType.SelectedValue as ComboBoxItem).Tag as DirGeneric);
            return dir;
        }

        private void cbType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips the call made before any type is selected.
            if (cbType.SelectedValue == null) return;
            DirGeneric dir = getCurrDir();
            stackItems.Children.Clear();
            List<PanelCheck> pinf = dir.getPanels();
            foreach (PanelCheck pik in pinf)
            {
                stackItems.Children.Add(pik);
                // Any change in one panel re-checks all panels.
                pik.OnPluginChanging += (PanelCheck p, string res) => panelOK.OkButtonEnable = checkPanels();
            }
            panelOK.OkButtonEnable = checkPanels();

        }

        private void processPanels(Action<PanelCheck> act)
        {
            foreach (PanelCheck p in stackItems.Children)
            {
                act(p);
            }
        }

        public List<PanelCheck> getListPanels()
        {
            
            List<PanelCheck> res = new List<PanelCheck>();
            processPanels((PanelCheck p) =>
            {
                res.Add(p);
            });
            return res;
        }

        /// <summary>
        /// Stops at the first panel that fails its check and returns false.
        /// </summary>
        private bool checkPanels()
        {
            foreach (PanelCheck p in stackItems.Children)
                if (!p.check())
                {

                    return false;
                }
            return true;
        }

        /// <summary>
        /// OK requires every panel to pass and the name to be non-blank. Each failure shows its own
        /// message and keeps the window open.
        /// </summary>
        private void PanelOkCancel_OnOkClick(object obj)
        {
            var ch = checkPanels();



            if (!ch)
            {
                tell("Некоторые поля не прошли проверку!");
                return;
            }

            if (string.IsNullOrWhiteSpace(tbName.Text))
            {
                tell("Не введено название!");
                return;
            }


            DialogResult = true;
        }

        /// <summary>
        /// Expects every PanelCheck to carry a PropertyInfo in its Tag. Returns null when no panel
        /// has the given property name.
        /// </summary>
        private PanelCheck findPanel(string s)
        {
            foreach (var p in stackItems.Children)
            {
                PanelCheck p1 = p as PanelCheck;
                if (p1 != null)
                {
                    PropertyInfo pr = p1.Tag as PropertyInfo;
                    if (pr.Name == s)
                        return p1;
                }
            }
            return null;
        }

        private void setValIfPanExis(string name, string val)
        {
            var p = findPanel(name);
            if (p != null)
                p.setValue1(val);
        }

        /// <summary>
        /// Fills the Inn and Taxcode panels with fixed values, but only for types that have those
        /// panels.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            
            setValIfPanExis("Inn", "7725111900");
            setValIfPanExis("Taxcode", "7725");

        }
    }
}
