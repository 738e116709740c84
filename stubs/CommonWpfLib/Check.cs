// Stand-in for the maker's CommonWpfLib.utils.check panels and the WpfCustomFileDialog add-on
// base: plain WPF controls with just what the program uses.
using System;
using System.Windows;
using System.Windows.Controls;

namespace CommonWpfLib.utils.check
{
    /// <summary>A labelled value editor whose check() tells whether the value is acceptable.</summary>
    public class PanelCheck : DockPanel
    {
        protected readonly TextBox tb = new TextBox();

        public event Action<PanelCheck, string> OnPluginChanging;

        public PanelCheck()
        {
            tb.TextChanged += (s, e) => { onChanged(); OnPluginChanging?.Invoke(this, tb.Text); };
            Children.Add(tb);
        }

        protected virtual void onChanged() { }

        public virtual bool check() => true;

        public void setValue1(object v) => tb.Text = v?.ToString() ?? "";

        public string getValueOfPligin() => tb.Text;
    }

    /// <summary>A path editor; its owner decides Good in OnTextChange1.</summary>
    public class PanelFilenameCheck : PanelCheck
    {
        public event Action<PanelFilenameCheck, TextBox, string> OnTextChange1;

        public bool Good { get; set; } = true;

        protected override void onChanged() => OnTextChange1?.Invoke(this, tb, tb.Text);

        public override bool check() => Good;
    }
}

namespace WpfCustomFileDialog
{
    public interface IFileDlgExt
    {
        event Action<IFileDlgExt, string> EventFileNameChanged;
    }

    /// <summary>
    /// An open-file dialog: a path box with a browse button, and the add-on window T shown beside
    /// it, told of every path typed or chosen.
    /// </summary>
    public class OpenFileDialog<T> : IFileDlgExt where T : WindowAddOnBase, new()
    {
        public event Action<IFileDlgExt, string> EventFileNameChanged;

        public string Filter { get; set; }

        public string FileName { get; private set; }

        public bool? ShowDialog(Window owner)
        {
            var path = new TextBox { Margin = new Thickness(4) };
            var browse = new Button { Content = "Обзор...", Margin = new Thickness(4) };
            var w = new CommonWpfLib.forms.WinCommonDialog { Title = "Выбор файла", Owner = owner, Width = 500, SizeToContent = SizeToContent.Height };
            var dock = new DockPanel();
            DockPanel.SetDock(browse, Dock.Right);
            dock.Children.Add(browse);
            dock.Children.Add(path);
            w.init(dock);
            var addOn = new T { ParentDlg = this };
            path.TextChanged += (s, e) => EventFileNameChanged?.Invoke(this, path.Text);
            browse.Click += (s, e) =>
            {
                var ofd = new Microsoft.Win32.OpenFileDialog { Filter = Filter };
                if (ofd.ShowDialog(w) == true) path.Text = ofd.FileName;
            };
            w.Loaded += (s, e) => { addOn.Owner = w; addOn.Left = w.Left + w.ActualWidth; addOn.Top = w.Top; addOn.Show(); };
            var res = w.ShowDialog();
            FileName = path.Text;
            return res == true && System.IO.File.Exists(FileName);
        }
    }

    /// <summary>A window shown beside a file dialog; ParentDlg is the dialog.</summary>
    public class WindowAddOnBase : Window
    {
        public IFileDlgExt ParentDlg { get; set; }
    }
}
