/*
 * Lets the user rename or delete entries in a favourites collection owned by the caller, and shows
 * details of the selected entry. The list box binds directly to the collection that was passed in,
 * so removals and renames change the caller's data in place. The mody flag records that something
 * changed, whichever way the window is then closed. Details come from the caller-supplied
 * getVerbosed function on each selection, and its result becomes the data context of the
 * right-hand grid.
 */
using CommonWpfLib.forms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using WpfFormsLib;
namespace ValmeVex.forms {
    /// <summary>
    /// Логика взаимодействия для WinEditFavorites.xaml
    /// </summary>
    public partial class WinEditFavorites : Window {
        /// <summary>
        /// Same instance the caller passed in, so Remove on it updates the list box through the
        /// collection's change notifications.
        /// </summary>
        ObservableCollection<FavoriteItem> listFav;
        Func<FavoriteItem, FavoriteItemVerbosed> getVerbosed;
        public bool mody = false;
        public WinEditFavorites(ObservableCollection<FavoriteItem> listFav1, Func<FavoriteItem, FavoriteItemVerbosed> getVerbosed1) {
            InitializeComponent();

            getVerbosed = getVerbosed1;
            listFav = listFav1;
            listBox1.ItemsSource = listFav1;
            
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
            DialogResult = true;
        }

        private void close_Click(object sender, RoutedEventArgs e) {
            DialogResult = false;
        }

        private void delete_Click(object sender, RoutedEventArgs e) {
            var item = listBox1.SelectedItem as FavoriteItem;
            if (item != null) {
                if (engineLib.ask("удалить?")) {
                    listFav.Remove(item);
                    // After a removal the selection moves on without a new item, so the pane is
                    // cleared here to avoid showing the deleted entry's details.
                    gridDetails.DataContext = null;
                    mody = true;
                }
            }
        }

        private void rename_Click(object sender, RoutedEventArgs e) {
            var item = listBox1.SelectedItem as FavoriteItem;
            if (item != null) {
                var ss = FormAskString.askString("Переименование", this,s=>!string.IsNullOrWhiteSpace(s),item.Title);
                if (!string.IsNullOrWhiteSpace(ss)) {
                    item.Title = ss;
                    // Refreshing the default view redraws the rows, so the new Title shows whether
                    // or not the item raises its own change notification.
                    var view = CollectionViewSource.GetDefaultView(listBox1.ItemsSource);
                    view.Refresh();
                    mody = true;
                }
            }
        }

        private void listBox1_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            try {
                var item = listBox1.SelectedItem as FavoriteItem;
                if (item != null) {
                    // Runs on every selection, and any exception from it is shown as text while
                    // the grid keeps the previous details.
                    var item1 = getVerbosed(item);
                    gridDetails.DataContext = item1;
                }
            } catch (Exception exp) {
                engineLib.tell(exp.ToString());
            }
        }
    }
}
