// Stand-in for the maker's CommonWpfLib dialogs and helpers: plain WPF windows and helper
// methods with just what the program uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommonWpfLib.components;

namespace CommonWpfLib.forms
{
    /// <summary>A window with a content area and OK / Cancel.</summary>
    public class WinCommonDialog : Window
    {
        protected readonly DockPanel dock = new DockPanel();
        protected readonly PanelOkCancel panelOk = new PanelOkCancel();
        protected readonly ContentControl body = new ContentControl();

        public WinCommonDialog()
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            DockPanel.SetDock(panelOk, Dock.Bottom);
            dock.Children.Add(panelOk);
            dock.Children.Add(body);
            Content = dock;
            panelOk.OnOkClick += o => pressOK();
        }

        public void init(UIElement content) => body.Content = content;

        public void pressOK() => DialogResult = true;

        public void okButtEnab(bool b) => panelOk.OkButtonEnable = b;
    }

    /// <summary>A WinCommonDialog with a text above a scrolled content; OK starts disabled.</summary>
    public class WinAskPredst : WinCommonDialog
    {
        private readonly ContentControl top = new ContentControl();

        public WinAskPredst()
        {
            DockPanel.SetDock(top, Dock.Top);
            dock.Children.Insert(0, top);
            okButtEnab(false);
        }

        public void setText(UIElement e) => top.Content = e;

        public void initWithScroll(UIElement e) => init(new ScrollViewer { Content = e });
    }

    /// <summary>Asks for the login and password of a database connection.</summary>
    public class WinSQLLikeKO : WinCommonDialog
    {
        private readonly TextBlock extra = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock conn = new TextBlock();
        private readonly TextBox login = new TextBox();
        private readonly PasswordBox pass = new PasswordBox();

        public WinSQLLikeKO()
        {
            Title = "Подключение к БД";
            Width = 420;
            SizeToContent = SizeToContent.Height;
            var sp = new StackPanel { Margin = new Thickness(4) };
            foreach (var e in new UIElement[] { extra, conn, new Label { Content = "Логин" }, login, new Label { Content = "Пароль" }, pass })
                sp.Children.Add(e);
            init(sp);
        }

        public void setExtraText(string s) => extra.Text = s;

        public void setBottomBrush(Brush b) => panelOk.Background = b;

        public void setConnStr(string s) => conn.Text = s;

        public string Login => login.Text;

        public string Password => pass.Password;
    }

    /// <summary>Asks for a line of text; returns null on cancel.</summary>
    public static class FormAskString
    {
        public static string askString(string title, Window owner, Func<string, bool> check, string def = null)
        {
            var tb = new TextBox { Text = def ?? "", Margin = new Thickness(4) };
            var w = new WinCommonDialog { Title = title, Owner = owner, Width = 400, SizeToContent = SizeToContent.Height };
            w.init(tb);
            tb.TextChanged += (s, e) => w.okButtEnab(check(tb.Text));
            w.okButtEnab(check(tb.Text));
            return w.ShowDialog() == true ? tb.Text : null;
        }
    }

    /// <summary>Lets the user pick rows of a list.</summary>
    public class WindowSelectFromList : WinCommonDialog
    {
        private readonly ListBox lb = new ListBox { SelectionMode = SelectionMode.Extended };

        public WindowSelectFromList(IEnumerable items, string title)
        {
            Title = title ?? "Выбор";
            Width = 500;
            Height = 400;
            lb.ItemsSource = items;
            init(lb);
        }

        public IList getSelectedEnumerables() => lb.SelectedItems;
    }
}

namespace CommonWpfLib.utils
{
    public static class CommonHelper
    {
        /// <summary>Runs act on every element of the visual tree below d.</summary>
        public static void processChildren3(DependencyObject d, Action<DependencyObject> act)
        {
            foreach (var c in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>())
            {
                act(c);
                processChildren3(c, act);
            }
        }

        public static string ProductVersion() => Assembly.GetEntryAssembly()?.GetName().Version.ToString();

        /// <summary>Loads a pack image from the assembly of t; missing art gives a blank 16x16 placeholder.</summary>
        public static ImageSource getBitmapImage(string path, Type t)
        {
            try
            {
                return new BitmapImage(new Uri("pack://application:,,,/" + t.Assembly.GetName().Name + ";component/" + path.Replace('\\', '/')));
            }
            catch (Exception)
            {
                return BitmapSource.Create(16, 16, 96, 96, PixelFormats.Bgra32, null, new byte[16 * 16 * 4], 16 * 4);
            }
        }

        public static void SetAlmostFullscreenWindowSize(Window w, double part)
        {
            w.Width = SystemParameters.WorkArea.Width * part;
            w.Height = SystemParameters.WorkArea.Height * part;
        }

        /// <summary>The element's parents, nearest first (and the element itself with withSelf).</summary>
        public static List<object> getParentalsChain(this DependencyObject d, bool withSelf = false)
        {
            var l = new List<object>();
            if (withSelf) l.Add(d);
            for (var p = LogicalTreeHelper.GetParent(d) ?? VisualTreeHelper.GetParent(d); p != null; p = LogicalTreeHelper.GetParent(p) ?? VisualTreeHelper.GetParent(p))
                l.Add(p);
            return l;
        }

        public static object getFirstParentByType(this DependencyObject d, Type t, List<object> chain = null) =>
            (chain ?? d.getParentalsChain()).FirstOrDefault(t.IsInstanceOfType);

        public static object getAncestor(Type t, DependencyObject d) => d.getFirstParentByType(t);

        /// <summary>The grid's children by row.</summary>
        public static Dictionary<int, List<UIElement>> getMapOfRows(this Grid g) =>
            g.Children.OfType<UIElement>().GroupBy(Grid.GetRow).ToDictionary(x => x.Key, x => x.ToList());

        /// <summary>Shows the XAML of an element in a window.</summary>
        public static void showXaml(UIElement e)
        {
            new Window { Title = "XAML", Content = new TextBox { Text = XamlWriter.Save(e), TextWrapping = TextWrapping.Wrap } }.Show();
        }
    }
}
