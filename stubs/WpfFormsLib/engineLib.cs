// Stand-in for the maker's WpfFormsLib.engineLib: the shared state and helpers that the program
// calls (messages, log, CU folder, settings, references, abonents, journal).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CommonLib.SQL;
using WpfFormsLib.classes;
using WpfFormsLib.classes.nabivalka.dirs;

namespace RennefenUchetLib
{
    public static class RennefenLogger
    {
        public static void info(string s) => WpfFormsLib.engineLib.log(s);
    }
}

namespace WpfFormsLib
{
    public static class engineLib
    {
        public const string REF_CUSTOM_NAME = "ref_custom.xml";

        public static string loginCurrent;
        public static List<string> listNamesLocal = new List<string>();
        public static string VerProg = "1.0";
        public static string db_ver;
        public static string ConnStr;
        public static string KO_14 = "КО";
        public static bool IsDevMode;
        public static Abonent abnCurr;
        public static UserCU user_cu;
        public static SettHelperLocal settLocal;
        public static SettHelper2 settHelper = new SettHelper2(getFull_CU_path("settings.xml"));
        public static List<DirGeneric> listDirs = DirGeneric.getDirs().ToList();

        /// <summary>Rows of the local [reference] table by category, then code.</summary>
        public static Dictionary<string, Dictionary<string, string>> references = new Dictionary<string, Dictionary<string, string>>();

        private static DinamicSQLGeneric sqlLocal;

        public static string getFull_CU_pathOnly() => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CU");

        public static string getFull_CU_path(string name) => Path.Combine(getFull_CU_pathOnly(), name);

        public static string getTmpDir() => getFull_CU_path("tmp");

        public static string getRef() => getFull_CU_path("ref.xml");

        public static string getProgName() => "ValmeVex";

        public static void log(string s, bool toScreen = true)
        {
            try
            {
                File.AppendAllText(getFull_CU_path("log.txt"), DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss ") + s + Environment.NewLine);
            }
            catch (Exception) { }
        }

        public static void tell(string s) => MessageBox.Show(s, "Сообщение");

        public static void tell(string format, params object[] args) => tell(string.Format(format, args));

        public static void tell(UIElement content) =>
            new Window { Title = "Сообщение", Content = content, SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterScreen }.ShowDialog();

        public static bool ask(string s) => MessageBox.Show(s, "Вопрос", MessageBoxButton.YesNo) == MessageBoxResult.Yes;

        public static void runEx(Exception ex)
        {
            log(ex.ToString());
            tell(ex.Message);
        }

        /// <summary>The program's icon (a blank placeholder: the art is not to be had).</summary>
        public static void setIcon(Window w) =>
            w.Icon = CommonWpfLib.utils.CommonHelper.getBitmapImage(forms.PanelNabivalka.getImgPath("icon.png"), typeof(engineLib));

        public static void setIconAndBackground(Window w) => setIcon(w);

        /// <summary>Shows the group's elements only in dev mode.</summary>
        public static void setVisToGroup(params UIElement[] els)
        {
            foreach (var e in els) e.Visibility = IsDevMode ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>The local database named by the first line of CU\conn.txt; a Jet provider means Jet.</summary>
        public static DinamicSQLGeneric getSql()
        {
            var conn = File.ReadAllLines(getFull_CU_path("conn.txt"))[0];
            var type = conn.IndexOf("Jet.OLEDB", StringComparison.OrdinalIgnoreCase) >= 0 ? MyDBType.JETDB : MyDBType.MSSQL;
            sqlLocal = new DinamicSQLGeneric(conn, type);
            return sqlLocal;
        }

        /// <summary>Runs the upgrade script (batches split on GO lines) and stores its version.</summary>
        public static void updateDb(DinamicSQLGeneric sql, string file, string ver)
        {
            var batches = System.Text.RegularExpressions.Regex.Split(File.ReadAllText(file), @"^\s*GO\s*$",
                System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            foreach (var b in batches.Where(b => !string.IsNullOrWhiteSpace(b)))
                sql.ExecuteNonQuery(b);
            sql.ExecuteNonQuery("update [ver] set ver_value=@par1", ver);
            db_ver = ver;
        }

        /// <summary>Reads the [reference] rows through the connection that getSql made (the last row of a repeated key wins), then runs act.</summary>
        public static void loadRefsFromDb(Action act)
        {
            references = sqlLocal.ExecuteQuery("select ref_category, ref_key, ref_value from [reference]")
                .GroupBy(r => (string)r["REF_CATEGORY"])
                .ToDictionary(g => g.Key, g => g.GroupBy(r => (string)r["REF_KEY"]).ToDictionary(k => k.Key, k => k.Last()["REF_VALUE"] as string));
            act?.Invoke();
        }

        /// <summary>From the earliest start year of ref.xml's forms to next year, as strings.</summary>
        public static void loadYears(ComboBox cb)
        {
            cb.Items.Clear();
            var doc = new System.Xml.XmlDocument();
            doc.Load(getRef());
            int first = doc.DocumentElement.SelectNodes("item/@start").Cast<System.Xml.XmlNode>().Select(a => int.Parse(a.Value))
                .DefaultIfEmpty(DateTime.Now.Year).Min();
            for (int y = first; y <= DateTime.Now.Year + 1; y++) cb.Items.Add(y.ToString());
        }

        public static string[] verbosePeriod(int p) => new[] { ((Periods)p).ToString(), ((Periods)p).ToString().Replace('_', ' ') };

        public static string verbosePerCat(PerCat c) => PeriodItem.verbose(c);

        public static void loadAbonentsToCombo(DinamicSQLGeneric sql, ComboBox cb, bool withDeleted)
        {
            cb.Items.Clear();
            foreach (var a in Abonent.loadAll(sql, withDeleted)) cb.Items.Add(a);
        }

        /// <summary>Writes one journal row.</summary>
        public static void addLogToDB(DinamicSQLGeneric sql, int abnId, int formId, string operation, string text) =>
            sql.ExecuteNonQuery("insert into journal (jr_abn_id, jr_form_id, jr_operation, jr_text, jr_date) values (@par1, @par2, @par3, @par4, getdate())",
                abnId, formId, operation, text);

        public static forms.PanelNabivalka getPanelNabivalka(DependencyObject d) =>
            CommonWpfLib.utils.CommonHelper.getFirstParentByType(d, typeof(forms.PanelNabivalka)) as forms.PanelNabivalka;

        public static Stream getStreamFromFile(string fn) => File.OpenRead(fn);
    }
}
