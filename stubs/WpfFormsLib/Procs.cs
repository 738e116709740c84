// Stand-in for the maker's reference of form processors (WpfFormsLib.classes.procInfos):
// RefHelper reads ref.xml (and the custom reference CU\ref_custom.xml) into ProcInfo objects.
// An item: <item proc="QuaroNia.NoImur503" dir="DirFns" knd="..." version="5.03" title="..."
// filename="..." periods="KVARTAL;GOD" start="2017" end="2019"/>, optional: id, active, prikaz,
// prim, params, exclude, filters, passcorr, corr, clone, import; Rosstat items also okud, idf,
// idp, region, dateprikaz.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using WpfFormsLib.classes.nabivalka.dirs;

namespace WpfFormsLib.classes.procInfos
{
    public class ProcInfo
    {
        public ProcInfo(XmlNode node)
        {
            Node = node;
            Dir = DirGeneric.getDirs().First(d => d.GetType().Name == attr("dir"));
        }

        protected string attr(string name, string def = null) => Node.Attributes[name]?.Value ?? def;

        private string[] list(string name) => (attr(name) ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

        public XmlNode Node { get; }
        public DirGeneric Dir { get; }
        public FormInfo FormInfo { get; private set; }
        public string ProcName => attr("proc");
        public string Knd => attr("knd", "");
        public string Version => attr("version", "");
        public string Title => attr("title", "");
        public string Prikaz => attr("prikaz", "");
        public string Prim => attr("prim", "");
        public string Params => attr("params", "");
        /// <summary>The first month of the first year and the last month of the last year.</summary>
        public PeriodInfo PeriodStart => new PeriodInfo(PeriodItem.getPeriodItem(PerCat.MONTH, 1), int.Parse(attr("start", "2000")));
        public PeriodInfo PeriodEnd => new PeriodInfo(PeriodItem.getPeriodItem(PerCat.MONTH, 12), int.Parse(attr("end", "2099")));
        public bool IsDefPassCorrLoad => attr("passcorr") == "true";
        public bool IsCorrEnabled => attr("corr") != "false";
        public bool IsCloneEnabled => attr("clone") != "false";
        public bool IsImportEnabled => attr("import") != "false";
        public bool IsHasPeriodFilters => list("filters").Length > 0;
        public bool IsNewEngine { get; set; }

        /// <summary>The form's key in the [form] table.</summary>
        public string getIdentifier() => attr("id") ?? ProcName.Split('.').Last();

        public virtual string getFormFilename() => attr("filename");

        public DirGeneric getDirection() => Dir;

        public string getTitlePure() => Title;

        public string getPeriodsAsString() => attr("periods", "");

        public List<PerCat> getCatsList() => list("periods").Select(s => (PerCat)Enum.Parse(typeof(PerCat), s)).ToList();

        public List<PeriodItem> getAvailablePeriods() => getCatsList().SelectMany(c => PeriodItem.Map[c]).ToList();

        public bool IsPeriodExist(PeriodItem p) => getAvailablePeriods().Any(a => a.compareWith(p));

        public bool IsActive() => attr("active") != "false";

        public bool IsGoodYear(int y) => y >= PeriodStart.Year && y <= PeriodEnd.Year;

        public bool isCurrentPeriodMustBeExclude(PeriodInfo pi) => list("exclude").Contains(pi.getFull());

        public bool containsFilter(string s) => list("filters").Contains(s);

        public void setFormInfo(FormInfo fi) => FormInfo = fi;

        public override string ToString() => Title;
    }

    public class ProcInfoRosstat : ProcInfo
    {
        public ProcInfoRosstat(XmlNode node) : base(node) { }

        public string OKUD => attr("okud", "");
        public string idf => attr("idf", "");
        public string idp => attr("idp", "");
        public string region => attr("region", "");
        public DateTime DatePrikaz => DateTime.TryParse(attr("dateprikaz"), out var d) ? d : DateTime.MinValue;
    }

    public class RefHelper
    {
        private readonly string path;
        private readonly bool isCustom;
        private XmlDocument doc, docCustom;
        private List<ProcInfo> list;

        /// <summary>isCustom: path is the custom reference itself; otherwise the custom reference beside it is read too.</summary>
        public RefHelper(string path, bool isCustom)
        {
            this.path = path;
            this.isCustom = isCustom;
            Reset();
        }

        private string customPath => isCustom ? path : Path.Combine(Path.GetDirectoryName(path), engineLib.REF_CUSTOM_NAME);

        public void Reset()
        {
            doc = new XmlDocument();
            doc.Load(path);
            docCustom = isCustom ? doc : null;
            if (!isCustom && File.Exists(customPath))
            {
                docCustom = new XmlDocument();
                docCustom.Load(customPath);
            }
            list = new List<ProcInfo>();
            foreach (var d in new[] { doc, docCustom }.Distinct().Where(d => d != null))
                foreach (XmlNode n in d.DocumentElement.SelectNodes("item"))
                    list.Add(n.Attributes["okud"] != null ? new ProcInfoRosstat(n) : new ProcInfo(n));
        }

        public List<ProcInfo> getProcInfoList() => list;

        public List<ProcInfo> getProcInfoListByDir(DirGeneric d) => list.Where(p => p.Dir.GetType() == d.GetType()).ToList();

        public List<ProcInfoRosstat> getFilenameByOkud(string okud) => list.OfType<ProcInfoRosstat>().Where(p => p.OKUD == okud).ToList();

        public bool isFormExist(string id) => list.Any(p => p.getIdentifier() == id);

        public List<ProcInfo> getProcsById(string id) => list.Where(p => p.getIdentifier() == id).ToList();

        /// <summary>Marks the processors whose class is of the new (hierarchical) engine.</summary>
        public void calcNewEngine()
        {
            foreach (var p in list)
                p.IsNewEngine = typeof(forms.proc2018_hierar).IsAssignableFrom(FormInfo.findProcessorType(p.ProcName) ?? typeof(object));
        }

        /// <summary>How many items have the okud, code and version of the given item text.</summary>
        public int checkExist(string xmlItem)
        {
            var n = new XmlDocument();
            n.LoadXml(xmlItem);
            string a(XmlNode x, string name) => x.Attributes[name]?.Value;
            return list.Count(p => new[] { "okud", "code", "version" }.All(k => a(p.Node, k) == a(n.DocumentElement, k)));
        }

        public XmlNode getNodeRSCustom() => docCustom?.DocumentElement;

        public void save() => doc.Save(path);

        public void saveCustom() => docCustom?.Save(customPath);
    }
}
