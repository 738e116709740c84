// Stand-in for the maker's forms engine UI (WpfFormsLib.forms.PanelNabivalka and its helpers,
// PanelJournal, WinOrganiz): plain WPF with just what the program's code uses.
using System;
using System.Linq;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CommonLib.SQL;
using CommonWpfLib.components;
using CommonWpfLib.forms;
using CommonWpfLib.utils;
using WpfFormsLib.classes;
using WpfFormsLib.classes.fake;

namespace WpfFormsLib.forms
{
    public interface IPanelNabivalka
    {
        bool IsMody { get; }
        bool close_panel_Click(object sender, RoutedEventArgs e);
        FormProcGeneric getProc();
    }

    /// <summary>
    /// The data-entry panel of a form. Here it shows the form's title and saves its document
    /// (the form's DocXml, or its template file) as a calculation of FormInfo's correction.
    /// Without a DocXml it opens the stored document of the correction, or, for a new correction
    /// with passCorr, that of the previous one; a DocXml given beforehand (an import) is a change.
    /// </summary>
    public class PanelNabivalka : DockPanel, IPanelNabivalka
    {
        private readonly FormProcGeneric proc;
        private DinamicSQLGeneric sql;

        public PanelNabivalka(FormProcGeneric proc, Abonent abn, object owner, bool isReadOnly, bool passCorr)
        {
            this.proc = proc;
            proc.setAbn(abn);
            if (proc is proc2018_hierar h) h.nabi = this;
            IsReadOnly = isReadOnly;
            var fi = proc.FormInfo;
            if (fi.DocXml != null) Mody = true;
            else fi.DocXml = fi.getStoredDoc(passCorr && !fi.getCorrsList().Contains(fi.Corr));
            var bar = new StackPanel { Orientation = Orientation.Horizontal };
            var save = new Button { Content = "Сохранить", Margin = new Thickness(2), IsEnabled = !isReadOnly };
            var close = new Button { Content = "Закрыть", Margin = new Thickness(2) };
            save.Click += (s, e) => { try { this.save(); } catch (Exception ex) { engineLib.runEx(ex); } };
            close.Click += (s, e) => close_panel_Click(s, e);
            bar.Children.Add(save);
            bar.Children.Add(close);
            SetDock(bar, Dock.Top);
            Children.Add(bar);
            var title = new TextBlock { Margin = new Thickness(4), Text = proc.FormInfo.ProcInfo.Title + ", " + abn?.NameOrFio + ", корр. " + proc.FormInfo.Corr };
            SetDock(title, Dock.Top);
            Children.Add(title);
            Children.Add(proc.tab1 = new TabControl1());
            Loaded += (s, e) => OnTabLoad?.Invoke(this);
        }

        public SaverUser saverInUser { get; set; }
        public string LogMode { get; set; }
        public string LoginAndWorkstationAndPeriod { get; set; }
        public int BlockId { get; private set; } = -1;
        public bool IsReadOnly { get; }
        public bool IsMody => Mody;
        public event Action<PanelNabivalka> OnTabLoad;
        public Action<PanelNabivalka, bool> OnCloseForm { get; set; }

        public void setBlockId(int id, DinamicSQLGeneric sql)
        {
            BlockId = id;
            this.sql = sql;
        }

        public FormProcGeneric getProc() => proc;

        public bool Mody { get; private set; }

        public void setMody(bool b) => Mody = b;

        public void setEnabToButtonsByPageProps(PanelMul p) { }

        public static Image getImagePng(string name) => new Image { Source = CommonHelper.getBitmapImage(getImgPath(name + ".png"), typeof(PanelNabivalka)) };

        /// <summary>
        /// Closes the panel; a null sender means the program is exiting. A change is first offered
        /// for saving: Cancel keeps the panel open and returns false.
        /// </summary>
        public bool close_panel_Click(object sender, RoutedEventArgs e)
        {
            if (Mody)
            {
                var res = MessageBox.Show("Сохранить изменения?", "Вопрос", MessageBoxButton.YesNoCancel);
                if (res == MessageBoxResult.Cancel) return false;
                if (res == MessageBoxResult.Yes) save();
            }
            OnCloseForm?.Invoke(this, sender == null);
            return true;
        }

        private void save()
        {
            var fi = proc.FormInfo;
            var doc = fi.DocXml;
            if (doc == null)
            {
                doc = new XmlDocument();
                if (System.IO.File.Exists(fi.FilePathWithExt)) doc.Load(fi.FilePathWithExt);
                else doc.LoadXml("<Файл/>");
            }
            var fn = System.IO.Path.GetTempFileName();
            doc.Save(fn);
            fi.insertPure1(FormInfo.getArhivedBlob(fn), -1);
            fi.SaveCorrLast();
            engineLib.addLogToDB(sql, fi.AbnId.Value, fi.Id, LogMode ?? "CHANGE", "Корр " + fi.Corr + LoginAndWorkstationAndPeriod);
            LogMode = "CHANGE";
            Mody = false;
            engineLib.tell("Сохранено");
        }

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

namespace WpfFormsLib.forms
{
    /// <summary>The journal rows of a form, abonent and period (jr_text holds the period).</summary>
    public class PanelJournal : ListView
    {
        public PanelJournal(DinamicSQLGeneric sql, int formId, int abnId, int corr, string period)
        {
            var gv = new GridView();
            foreach (var c in new[] { "JR_DATE", "JR_OPERATION", "JR_TEXT" })
                gv.Columns.Add(new GridViewColumn { Header = c.Substring(3), DisplayMemberBinding = new System.Windows.Data.Binding("[" + c + "]") });
            View = gv;
            ItemsSource = sql.ExecuteQuery("select jr_date, jr_operation, jr_text from journal where jr_form_id=@par1 and jr_abn_id=@par2 and jr_text like @par3 order by jr_date desc",
                formId, abnId, "%" + period + "%");
        }
    }
}
