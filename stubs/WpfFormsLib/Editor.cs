// Stand-in for the maker's Rosstat template editor (WpfFormsLib.classes.editor) and its windows
// (WpfFormsLib.classes.editor.win): it registers a template in the custom reference without
// converting it, and plain windows for deleting custom forms, migration and addresses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using CommonLib.SQL;
using CommonWpfLib.forms;
using WpfFormsLib.classes;
using WpfFormsLib.classes.procInfos;

namespace WpfFormsLib.classes.editor
{
    /// <summary>The root attributes of a Rosstat template: okud, code, version (date) and name (title).</summary>
    public class RsHelper
    {
        public string okud, code, date, title, region;

        /// <summary>
        /// An &lt;item/&gt; text of the reference for this template, with an id of its own
        /// ("rs-okud-code-region", free of '_'); extra adds attributes.
        /// </summary>
        public string getXmlItem(string bigName, object x, Action<StringBuilder> extra, object y, bool rs)
        {
            var sb = new StringBuilder("<item ");
            foreach (var (k, v) in new[] { ("id", "rs-" + string.Join("-", okud, code, region)), ("proc", "WpfFormsLib.forms.proc2018_hierar"), ("dir", "DirRS"), ("okud", okud), ("code", code), ("knd", okud),
                ("title", title), ("filename", bigName), ("region", region), ("periods", "GOD"), ("dateprikaz", date) })
                sb.AppendFormat(" {0}=\"{1}\"", k, System.Security.SecurityElement.Escape(v ?? ""));
            extra?.Invoke(sb);
            return sb.Append("/>").ToString();
        }
    }

    public class EditorPanel
    {
        public class CustomFormInfo
        {
            public string okud, kod, version, title, ResultInfo;
        }

        public CustomFormInfo cfi1;

        public RsHelper getFilledRsHelper(XmlDocument doc, string region)
        {
            string a(string n) => doc.DocumentElement.GetAttribute(n);
            return new RsHelper { okud = a("okud"), code = a("code"), date = a("date"), title = a("name"), region = region };
        }

        /// <summary>The form file name: okud, code and region.</summary>
        public string getRosstatBigName(string template, RsHelper rsh) => string.Join("_", rsh.okud, rsh.code, rsh.region);

        /// <summary>Adds the template to the custom reference (count+1); the template itself is not converted.</summary>
        public string convertOne(string template, object x, RefHelper refHelp, string region, out string fileNameResult, Action<StringBuilder> extra)
        {
            var d = new XmlDocument();
            d.Load(template);
            var rsh = getFilledRsHelper(d, region);
            fileNameResult = getRosstatBigName(template, rsh);
            var root = refHelp.getNodeRSCustom();
            var item = root.OwnerDocument.ReadNode(XmlReader.Create(new StringReader(rsh.getXmlItem(fileNameResult, null, extra, null, true))));
            root.AppendChild(item);
            var count = root.Attributes["count"];
            count.Value = (int.Parse(count.Value) + 1).ToString();
            cfi1 = new CustomFormInfo { okud = rsh.okud, kod = rsh.code, version = rsh.date, title = rsh.title, ResultInfo = "Добавлена форма " + rsh.title };
            return cfi1.ResultInfo;
        }
    }
}

namespace WpfFormsLib.classes.editor.win
{
    public class CustomRosstatItem
    {
        public bool IsChecked { get; set; }
        public XmlNode node { get; set; }
        public int id { get; set; }
        public string Title { get; set; }
    }

    /// <summary>Lists the custom Rosstat forms with check boxes.</summary>
    public class WinDeleteCustomRosstats : WinCommonDialog
    {
        private readonly List<CustomRosstatItem> list;

        public WinDeleteCustomRosstats(List<FormInfo> forms)
        {
            Title = "Удаление форм Росстата";
            Width = 500;
            Height = 400;
            list = forms.Select(f => new CustomRosstatItem { node = f.ProcInfo.Node, id = f.Id, Title = f.ProcInfo.Title }).ToList();
            var sp = new StackPanel();
            foreach (var i in list)
            {
                var cb = new CheckBox { Content = i.Title };
                cb.Click += (s, e) => i.IsChecked = cb.IsChecked == true;
                sp.Children.Add(cb);
            }
            init(new ScrollViewer { Content = sp });
        }

        public List<CustomRosstatItem> getList() => list;
    }

    /// <summary>Plain stand-in of the data migration window.</summary>
    public class WinMigration : WinCommonDialog
    {
        public WinMigration(DinamicSQLGeneric sql)
        {
            Title = "Миграция";
            Width = 400;
            SizeToContent = SizeToContent.Height;
            init(new TextBlock { Margin = new Thickness(4), Text = "База данных: " + (sql.IsMSSQL ? "MS SQL" : "Jet") });
        }
    }

    /// <summary>Plain stand-in of the address editor.</summary>
    public class WinEditAddress : WinCommonDialog
    {
        public WinEditAddress(string address)
        {
            Title = "Адрес";
            Width = 400;
            SizeToContent = SizeToContent.Height;
            init(new TextBox { Text = address ?? "" });
        }
    }
}
