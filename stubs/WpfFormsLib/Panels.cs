// Stand-in for the maker's forms engine UI (WpfFormsLib.forms.PanelNabivalka and its helpers,
// PanelJournal, WinOrganiz): plain WPF with just what the program's code uses.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CommonLib.SQL;
using CommonWpfLib.components;
using CommonWpfLib.forms;
using CommonWpfLib.utils;
using WpfFormsLib.classes;

namespace WpfFormsLib.forms
{
    public partial class PanelNabivalka
    {
        public static void setEnableToButtons(bool b, params ButtonBase[] buttons)
        {
            foreach (var x in buttons) setButtEnab(x, b);
        }

        public static void setButtEnab(ButtonBase b, bool en) => b.IsEnabled = en;

        public static string getImgPath(string s) => "images/" + s;

        /// <summary>Puts the image named s on b (when given) and returns the normal / greyed pair.</summary>
        public static GridGray setPic1(ButtonBase b, string s, Type t = null, bool withText = true)
        {
            var img = CommonHelper.getBitmapImage(s.Contains("\\") ? s : getImgPath(s), t ?? typeof(PanelNabivalka));
            if (b != null)
                b.Content = new Image { Source = img, Width = 16, Height = 16, ToolTip = b.ToolTip };
            return new GridGray(img, img);
        }
    }
}

namespace WpfFormsLib.classes.nabivalka.abn
{
    /// <summary>The organisation card editor: name, INN and KPP of an abonent.</summary>
    public class WinOrganiz : WinCommonDialog
    {
        private readonly DinamicSQLGeneric sql;
        private Abonent abn = new Abonent();
        private readonly TextBox name = new TextBox(), inn = new TextBox(), kpp = new TextBox();

        public WinOrganiz()
        {
            Title = "Организация";
            Width = 420;
            SizeToContent = SizeToContent.Height;
            var sp = new StackPanel { Margin = new Thickness(4) };
            foreach (var (l, tb) in new[] { ("Название", name), ("ИНН", inn), ("КПП", kpp) })
            {
                sp.Children.Add(new Label { Content = l });
                sp.Children.Add(tb);
            }
            init(sp);
        }

        public WinOrganiz(DinamicSQLGeneric sql) : this()
        {
            this.sql = sql;
        }

        public void setTypeOfAbonent(int i) => abn.Dir = classes.nabivalka.dirs.DirGeneric.getDirs()[i];

        public void setVisualActions() { }

        public void showFiasButoonOnOktmo() { }

        public void init(Abonent a)
        {
            abn = a;
            name.Text = a.Name;
            inn.Text = a.Inn;
            kpp.Text = a.Kpp;
        }

        public Abonent getAbonent()
        {
            abn.Name = name.Text;
            abn.Inn = inn.Text;
            abn.Kpp = kpp.Text;
            return abn;
        }

        /// <summary>Edits a and saves it; returns the abonent, or null on cancel.</summary>
        public static Abonent editAbn(Abonent a, DinamicSQLGeneric sql, Window owner, int vkladka = -1)
        {
            var w = new WinOrganiz(sql) { Owner = owner };
            w.init(a);
            if (w.ShowDialog() != true) return null;
            var res = w.getAbonent();
            res.getXml();
            res.updateToDb(sql);
            return res;
        }
    }
}
