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

    /// <summary>A window shown beside a file dialog; ParentDlg is the dialog.</summary>
    public class WindowAddOnBase : Window
    {
        public IFileDlgExt ParentDlg { get; set; }
    }
}
