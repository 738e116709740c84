// Stand-in for the maker's CommonWpfLib controls: plain WPF controls with just what the
// program's views and code use.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CommonWpfLib.components
{
    /// <summary>OK / Cancel buttons: OK raises OnOkClick, Cancel closes the window with false.</summary>
    public class PanelOkCancel : StackPanel
    {
        private readonly Button ok = new Button { Content = "ОК", IsDefault = true, Width = 80, Margin = new Thickness(4) };

        public event Action<object> OnOkClick;

        public PanelOkCancel()
        {
            Orientation = Orientation.Horizontal;
            HorizontalAlignment = HorizontalAlignment.Right;
            var cancel = new Button { Content = "Отмена", IsCancel = true, Width = 80, Margin = new Thickness(4) };
            ok.Click += (s, e) => OnOkClick?.Invoke(this);
            Children.Add(ok);
            Children.Add(cancel);
        }

        public bool OkButtonEnable
        {
            get => ok.IsEnabled;
            set => ok.IsEnabled = value;
        }
    }

    /// <summary>A ListView over a GridView whose one column shows each item as its text.</summary>
    public class ListVewWpf : ListView
    {
        public ListVewWpf()
        {
            View = new GridView { Columns = { new GridViewColumn { DisplayMemberBinding = new System.Windows.Data.Binding() } } };
        }

        public GridView GridView => View as GridView;

        /// <summary>Makes a click on a column header sort the rows by that column's binding.</summary>
        public void setColsClickers()
        {
            AddHandler(GridViewColumnHeader.ClickEvent, new RoutedEventHandler((s, e) =>
            {
                var b = ((e.OriginalSource as GridViewColumnHeader)?.Column?.DisplayMemberBinding as System.Windows.Data.Binding)?.Path?.Path;
                if (b == null) return;
                Items.SortDescriptions.Clear();
                Items.SortDescriptions.Add(new System.ComponentModel.SortDescription(b, System.ComponentModel.ListSortDirection.Ascending));
            }));
        }
    }

    /// <summary>A pair of images: the normal one and the greyed one.</summary>
    public class GridGray : Grid
    {
        private readonly ImageSource first, second;

        public GridGray(ImageSource first, ImageSource second)
        {
            this.first = first;
            this.second = second;
        }

        public ImageSource getFirst() => first;

        public ImageSource getSecond() => second;
    }
}

namespace CommonWpfLib.components.gridsort
{
    /// <summary>A grid of text rows with a header; List holds one object per row.</summary>
    public class GridSort : Grid
    {
        private readonly ListView lv = new ListView();

        public GridSort(string[] headers)
        {
            var gv = new GridView();
            for (int i = 0; i < headers.Length; i++)
                gv.Columns.Add(new GridViewColumn { Header = headers[i], DisplayMemberBinding = new System.Windows.Data.Binding("[" + i + "]") });
            lv.View = gv;
            lv.MouseDoubleClick += (s, e) => MouseDoubleClick?.Invoke(this);
            lv.SelectionChanged += (s, e) => OnRowClick?.Invoke(RowCurrent);
            Children.Add(lv);
        }

        public List<object> List { get; } = new List<object>();

        public int RowCurrent => lv.SelectedIndex;

        public event Action<object> MouseDoubleClick;

        public event Action<int> OnRowClick;

        public void addValues(string[] values, bool select)
        {
            lv.Items.Add(values);
            if (select) lv.SelectedIndex = lv.Items.Count - 1;
        }
    }
}
