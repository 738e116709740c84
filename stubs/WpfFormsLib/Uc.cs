// Stand-in for the maker's WpfFormsLib.uc controls: the forms list view and the context search
// panel over it, plain WPF.
using System;
using System.Windows;
using System.Windows.Controls;
using CommonWpfLib.components;
using WpfFormsLib.classes.nabivalka.dirs;

namespace WpfFormsLib.uc
{
    /// <summary>The list of forms; asks its owner for the selected direction through getSelectedDir.</summary>
    public class ListViewForms : ListVewWpf
    {
        public event Func<DirGeneric> getSelectedDir;
    }

    /// <summary>Unused helper object of the main window.</summary>
    public class ListViewHelper { }

    /// <summary>A search box that filters the rows of the list named TargetName by their text.</summary>
    public class PanelContextSearch : DockPanel
    {
        public const string FILTER_FILE = "filter.txt";

        private readonly TextBox tb = new TextBox();
        private bool loaded;
        private ListView target;

        public PanelContextSearch()
        {
            Children.Add(tb);
            tb.TextChanged += (s, e) => run();
        }

        public string TargetName { get; set; }

        /// <summary>One search text only.</summary>
        public bool IsNewMode => true;

        public string Text => tb.Text;

        public void setLoaded(bool b)
        {
            loaded = b;
            target = Window.GetWindow(this)?.FindName(TargetName) as ListView;
            run();
        }

        public void setSavedValue(string s) => tb.Text = s ?? "";

        public void setFirstVal(string s) => setSavedValue(s);

        public void setSecondVal(string s) { }

        public void run()
        {
            if (!loaded || target == null) return;
            var t = Text.Trim().ToLower();
            target.Items.Filter = t.Length == 0 ? null : new Predicate<object>(o => (o?.ToString() ?? "").ToLower().Contains(t));
        }
    }
}
