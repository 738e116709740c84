// Stand-in for the maker's settings helpers (SettHelper2, SettHelperLocal, SaverUser) and the
// licence check Licenzer. The helpers keep name/value pairs in their XML files. Licenzer always
// answers "no licence".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml;
using WpfFormsLib.classes.nabivalka.dirs;

namespace WpfFormsLib.classes
{
    /// <summary>Name/value settings in an XML file: &lt;settings&gt;&lt;Name&gt;value&lt;/Name&gt;...&lt;/settings&gt;.</summary>
    public class SettHelper
    {
        private readonly string file;
        protected readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public SettHelper(string file)
        {
            this.file = file;
        }

        /// <summary>The document read by the last load, or null.</summary>
        public XmlDocument docLast { get; private set; }

        /// <summary>Writes extra elements after the values on save.</summary>
        public Action<XmlTextWriter> SaveAfter { get; set; }

        public SettHelper load()
        {
            if (!File.Exists(file)) return this;
            docLast = new XmlDocument();
            docLast.Load(file);
            foreach (XmlNode n in docLast.DocumentElement.ChildNodes)
                if (n is XmlElement && n.Name != "ConnStr") values[n.Name] = n.InnerText;
            return this;
        }

        public void save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var w = new XmlTextWriter(file, System.Text.Encoding.UTF8) { Formatting = Formatting.Indented })
            {
                w.WriteStartElement("settings");
                foreach (var kv in values) w.WriteElementString(kv.Key, kv.Value);
                SaveAfter?.Invoke(w);
                w.WriteEndElement();
            }
        }

        protected string get(string def = null, [CallerMemberName] string name = null) => values.TryGetValue(name, out var v) ? v : def;

        protected void set(object v, [CallerMemberName] string name = null) => values[name] = Convert.ToString(v, CultureInfo.InvariantCulture);

        protected int getInt(int def = -1, [CallerMemberName] string name = null) => int.TryParse(get(null, name), out var i) ? i : def;

        protected bool getBool([CallerMemberName] string name = null) => get(null, name) == "True";
    }

    /// <summary>The program's settings in CU\settings.xml, read when the program starts.</summary>
    public class SettHelper2 : SettHelper
    {
        public SettHelper2(string file) : base(file)
        {
            load();
        }

        public int LastAbnId { get => getInt(); set => set(value); }
        public int LastDirIndex { get => getInt(0); set => set(value); }
        public int PerIndex { get => getInt(); set => set(value); }
        public int PerCatIndex { get => getInt(); set => set(value); }
        public string PerCatName { get => get(); set => set(value); }
        public string year { get => get(); set => set(value); }
        public bool IsNewPanel { get => getBool(); set => set(value); }
        public bool CanUnblock { get => getBool(); set => set(value); }
        public bool isUserTmp { get => getBool(); set => set(value); }
        public string lastRsCtrlId { get => get(); set => set(value); }
        public string pathFns { get => get(); set => set(value); }
        public string pathPfr { get => get(); set => set(value); }
        public string pathRS { get => get(); set => set(value); }
        public string pathFss { get => get(); set => set(value); }
        public bool IsShowTips { get => getBool(); set => set(value); }

        public string getImportPath(DirGeneric d) => get(null, "import" + d.GetType().Name);

        public void setImportPath(DirGeneric d, string path) => set(path, "import" + d.GetType().Name);
    }

    /// <summary>Settings of this workstation in CU\config.xml.</summary>
    public class SettHelperLocal : SettHelper
    {
        public SettHelperLocal(string file) : base(file) { }
    }

    /// <summary>Settings of the Windows user, in the user's application data folder.</summary>
    public class SaverUser : SettHelper
    {
        public SaverUser() : base(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ValmeVex", "user.xml")) { }

        public double hierarWidth
        {
            get => double.TryParse(get(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
            set => set(value);
        }
    }
}

namespace WpfFormsLib
{
    /// <summary>Licence check stand-in: there is no licence server, so no direction is licensed.</summary>
    public static class Licenzer
    {
        public static bool isHasLicenceForDir(DirGeneric d) => false;

        public static void checkAndTell(DirGeneric d)
        {
            if (!isHasLicenceForDir(d)) engineLib.log("нет лицензии для направления " + d.Title);
        }

        public static void updateSilent() { }
    }
}
