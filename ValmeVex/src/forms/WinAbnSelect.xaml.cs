/*
 * A window that lists organisations (Abonent items) either as a plain picker or, when manage is
 * set, as a manager with add, edit, delete, restore and make-current buttons. In managed mode the
 * list comes from the getFreshCombo callback, and its ComboBox items become the ListView source.
 * Every change calls reload, which refetches the list, keeps the previous selection by Id and
 * reapplies the current-organisation selection. The selection decides which toolbar buttons are
 * enabled, and a text box filters the shown rows through the default collection view. Picker mode
 * closes with the picked item, which the caller reads through getAbonent; manage mode closes after
 * the activateAbn callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using CommonLib.SQL;
using CommonWpfLib.components;
using WpfFormsLib.classes;
using static WpfFormsLib.engineLib;
using WpfFormsLib.forms;
using WpfFormsLib.classes.nabivalka.abn;
using CommonWpfLib;

namespace ValmeVex.forms
{
    /// <summary>
    /// Логика взаимодействия для WinAbnSelect.xaml
    /// </summary>   
    public partial class WinAbnSelect : Window
    {
        /// <summary>
        /// Supplies the list. It is called with the show-deleted flag and returns a ComboBox whose
        /// Items become the list source.
        /// </summary>
        private Func<bool, ComboBox> getFreshCombo = null;
        /// <summary>
        /// Creates a new organisation with this window as owner. A null result means nothing was
        /// created.
        /// </summary>
        private Func<Window, Abonent> createAbonent;
        private Action<Abonent> activateAbn = null;
        /// <summary>
        /// The last item picked in the list. Only selection changes set it, and getAbonent returns
        /// it.
        /// </summary>
        private Abonent ab = null;
        private DinamicSQLGeneric sql;
        /// <summary>
        /// When true, the window acts as a manager: the toolbar is shown, the OK panel is hidden,
        /// and a double-click makes the row current instead of confirming it.
        /// </summary>
        private bool manage;
        /// <summary>
        /// The Id of the organisation marked as current. The value -1 means none, and
        /// selectAbonent1 then does nothing.
        /// </summary>
        private int abnCurrId = -1;
        public WinAbnSelect()
        {
            InitializeComponent();

            listView1.setColsClickers();
            
            setIconAndBackground(this);

            setPic(btnDelete, "agt_stop.png");
            setPic(btnAdd, "add_user.png");
            setPic(btnActive, "1rightarrow.png");
            setPic(btnEdit, "edit.png");
            setPic(btnRestore, "undo.png");
            setPic(cbShowDeleted, "filter.png");

            // Nothing is selected yet, so the per-item buttons start disabled.
            setEnab(false);
        }

        private void setEnab(bool b)
        {
            PanelNabivalka.setEnableToButtons(b,btnActive,btnDelete,btnEdit, btnRestore);
        }

        /// <summary>
        /// reload runs at once, so getFreshCombo must already be usable here. The list contents,
        /// the toolbar and the OK panel visibility are all set inside reload.
        /// </summary>
        public WinAbnSelect(Func<bool, ComboBox> getFreshCombo1, Func<Window, Abonent> createAbonent1,  DinamicSQLGeneric sql1, bool manage1) : this()
        {
            createAbonent = createAbonent1;
            sql = sql1;
            manage = manage1;
            getFreshCombo = getFreshCombo1;
            reload();
        }

        private void setPic(ButtonBase b, string s)
        {
            var t = typeof(FormProcGeneric);
            PanelNabivalka.setPic1(b,s,t, false);
        }

        /// <summary>
        /// A read-only picker over a fixed list. The toolbar is hidden and there is no sql and no
        /// callbacks, so only selection, filtering and OK work.
        /// </summary>
        public WinAbnSelect(List<Abonent> list) : this()
        {
            showToolBar(false);
            listView1.ItemsSource = list;
            showCount();
        }

        public WinAbnSelect(Func<bool, ComboBox> getFreshCombo1, Func<Window, Abonent> createAbonent1, DinamicSQLGeneric sql1, bool manage1, Action<Abonent> activateAbn1) 
            : this(getFreshCombo1, createAbonent1, sql1, manage1)
        {
          activateAbn = activateAbn1;
        }

        private void l_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (manage)
            {
                activate_Click(null, null);
                
            }
            else
            PanelOkCancel_OnOkClick(null);
        }

        private void l_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var l = sender as ListView;
            // All per-item buttons are disabled first. If the selection is then cleared, they stay
            // off while ab keeps its last value.
            setEnab(false);
            if (l.SelectedItems.Count == 0)
                return;

            ab = l.SelectedItems[0] as Abonent;
            panelOk.OkButtonEnable = true;
            
            // Live items enable edit, make-current, delete and restore. The next line sets restore
            // to the reverse, so it is on only for deleted items. Delete is then switched off for
            // deleted items and the current organisation. Example: abnCurrId is 5 and the selected
            // item has Id 5 and is not deleted; edit and make-current are on, while restore and
            // delete are off.
            setEnab(!ab.DateDeleted.HasValue);

            PanelNabivalka.setEnableToButtons(ab.DateDeleted.HasValue, btnRestore);
            PanelNabivalka.setEnableToButtons(!ab.DateDeleted.HasValue && !(abnCurrId == ab.Id.GetValueOrDefault() && ab.Id.HasValue), btnDelete);
        }

        /// <summary>
        /// Reads the selection straight from the list rather than from ab, so a null result means
        /// no row is selected right now.
        /// </summary>
        private Abonent getCurrAbn(out int ind)
        {
            ind = -1;
            ind = listView1.SelectedIndex;
            var ab1 = listView1.SelectedItem as Abonent;
            return ab1;
        }

        private void PanelOkCancel_OnOkClick(object obj)
        {
            if (ab == null)
            {
                tell("Не выбран абонент!");
                return;
            }
            DialogResult = true;
        }

        public Abonent getAbonent()
        {
            return ab;
        }

        /// <summary>
        /// Runs act on the selected item together with its index. When nothing is selected it warns
        /// the user and does nothing.
        /// </summary>
        private void runCurrAbn(Action<Abonent, int> act)
        {
            var ab = getCurrAbn(out int ind);
            if (ab == null)
            {
                tell("Не выбран абонент!");return;
            }
            act(ab,ind);
        }

        private void deleteAbn_Click(object sender, RoutedEventArgs e)
        {
            // Errors from the update or from reload go to runEx instead of leaving the click
            // handler.
            try
            {
                runCurrAbn((Abonent a, int i) =>
                {
                    if (!ask("Удалить организацию?")) return;

                    // The row is stamped with the server's current time rather than removed, so it
                    // can still be shown when show-deleted is checked.
                    sql.ExecuteQuery("update abonent set abn_deleted=getdate() where abn_id=" + a.Id);
                    reload();
                });
            }
            catch (Exception ex)
            {
                runEx(ex);
            }
        }

        private void addAbn_Click(object sender, RoutedEventArgs e)
        {
            Abonent a = createAbonent(this);
            if (a != null)
            {
               reload();
               // The new item also becomes the current organisation. Because of that its delete
               // button stays disabled until another organisation is made current.
               selectAbonent(a);
            }
        }

        private void edit_Click(object sender, RoutedEventArgs e)
        {
            runCurrAbn((Abonent a, int i) => {
                // The returned value is not used. The list is refetched and the edited row is
                // selected again by its Id.
                var abn = WinOrganiz.editAbn(a, sql,this);
                reload();
                listView1.SelectedItem = listView1.Items.Cast<Abonent>().FirstOrDefault(x => x.Id == a.Id);
            });
        }

        private void activate_Click(object sender, RoutedEventArgs e)
        {
            runCurrAbn((Abonent a, int i) => {
                // Deleted items are ignored. For any other item the callback runs and the window
                // closes with true.
                if (a.DateDeleted == null)
                {
                    activateAbn(a);
                    DialogResult = true;
                }
            });
        }

        private void cbShowDeleted_Click(object sender, RoutedEventArgs e)
        {
           reload();
        }

        private void cbShowDeleted_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void btnRestore_Click(object sender, RoutedEventArgs e)
        {
            runCurrAbn((Abonent a, int i) => {
                if (!ask("Восстановить организацию?")) return;
                a.restore(sql);
                reload();
            });
        }

        private void reload()
        {
            // The selected Id is remembered before the source is replaced, because replacing
            // ItemsSource drops the selection.
            var s = listView1.SelectedItem as Abonent;
            int sid = -1;
            if (s != null && s.Id.HasValue)
            {
                sid = s.Id.Value;
            }

            // The show-deleted check box decides whether deleted rows come back from the callback.
            var c = getFreshCombo(cbShowDeleted.IsChecked.GetValueOrDefault());
            
            listView1.ItemsSource = c.Items;
            CollectionViewSource.GetDefaultView(listView1.ItemsSource).Filter = UserFilter;
            // The row is re-selected by Id rather than by reference, since the refetched items can
            // be different objects.
            if (sid != -1)
            {
                foreach (Abonent ab in listView1.Items)
                {
                    if (ab.Id.HasValue && ab.Id.Value == sid)
                    {
                        listView1.SelectedItem = ab;
                        break;
                    }
                }
            }

            showCount();
            showToolBar(manage);
            if (manage) panelOk.Visibility = Visibility.Hidden;
            // This runs last, so the current organisation, when one is set, takes over from the
            // restored selection.
            selectAbonent1();
        }

        private void showToolBar(bool sho)
        {
            if (!sho) toolbar1.Visibility = Visibility.Hidden;
            else toolbar1.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// A case-insensitive match on the organisation name only. It accepts every item when the
        /// filter text is empty.
        /// </summary>
        private void usersCollection_Filter(object sender, FilterEventArgs e)
        {
            if (String.IsNullOrEmpty(txtFilter.Text))
            {
                e.Accepted = true;
            }
            else
            {
                var ab = e.Item as Abonent;
                String s1 = ab.NaimOrg;
                if (s1.ToUpper().Contains(txtFilter.Text.ToUpper()))
                {
                    e.Accepted = true;
                }
                else
                {
                    e.Accepted = false;
                }


            }
        }

        private bool UserFilter(object obj)
        {
            if (String.IsNullOrWhiteSpace(txtFilter.Text))
            {
                return true;
            }
            else
            {
                var ab = obj as Abonent;

                // Name, Inn, Kpp, PfrRegNom, FssRegNom and Okpo are joined with spaces and
                // lowercased, then tested as one substring search. For example, the filter "7707"
                // shows a row whose Inn starts with 7707 even if its name does not contain it.
                string s2 = String.Join(" ", new[] { ab.NaimOrg, ab.Inn, ab.Kpp,  ab.PfrRegNom, ab.FssRegNom, ab.Okpo }).ToLower();
                s2 = s2.ToLower();

                bool contains = s2.Contains(txtFilter.Text.ToLower());

                return contains;
            }
        }

        private void showCount()
        {
            // Items.Count counts the filtered view, so this is the number of visible rows, not
            // fetched rows.
            tbCount.Text = "Показано: " + listView1.Items.Count.ToString();

        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The default view is shared with the ListView, so its Filter hides rows there. reload
            // replaces ItemsSource, which gives a new view, and sets this filter on it too.
            var cv = (CollectionView)CollectionViewSource.GetDefaultView(listView1.ItemsSource);
            cv.Filter = UserFilter;
            cv.Refresh();

            showCount();
        }
        
        /// <summary>
        /// Selects the first row whose Id equals abnCurrId and sets that row's IsSelected. It
        /// leaves the selection unchanged when no row matches.
        /// </summary>
        public void selectAbonent1()
        {
            if (abnCurrId == -1)
                return;

            for (int i = 0; i < listView1.Items.Count; i++)
            {
                var a = listView1.Items[i] as Abonent;
                if (a.Id == abnCurrId) 
                    {
                    listView1.SelectedIndex = i;
                    a.IsSelected = true;
                    return;
                }
            }

        }

        /// <summary>
        /// Needs a.Id to have a value. It records that Id as current and then selects the matching
        /// row.
        /// </summary>
        public void selectAbonent(Abonent a)
        {
            abnCurrId = a.Id.Value;
            selectAbonent1();
            
        }

        private void listView1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {

        }
    }
}
