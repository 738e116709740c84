// Stand-in for the maker's form processor base classes (WpfFormsLib.forms): the members that
// the program and the form library call or override, with plain bodies.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using CommonWpfLib.utils;
using WpfFormsLib.classes.fake;
using System.IO;
using System.Windows.Controls;
using WpfFormsLib.classes.nabivalka.dirs;
using WpfFormsLib.classes.nabivalka.panelext;
using System.Windows;
using System.Windows.Threading;
using System.Xml;
using WpfFormsLib.classes;
using WpfFormsLib.classes.interfaces.loaders;
using WpfFormsLib.classes.nabivalka;

namespace WpfFormsLib.forms
{
    public class FormProcGeneric
    {
        private Abonent abnSet;

        /// <summary>The form's pages, given by the panel that shows the form; the first one holds the document's header.</summary>
        protected internal TabControl1 tab1;
        protected StringBuilder sbResLog = new StringBuilder();
        protected Dictionary<string, object> mapForChildWin = new Dictionary<string, object>();

        protected Abonent abn => getAbn();
        protected PanelMul pageFirst => getMainElementOfTabItemByIndexAsPanelMul(0);
        public PanelMul PageFirst => pageFirst;
        public bool IsDatabaseSaveLoad { get; set; }
        public bool IsPrint { get; set; }
        protected string Knd => FormInfo?.ProcInfo?.Knd;

        public FormInfo FormInfo { get; set; }
        public Dispatcher Disp { get; set; }
        public IFormLoader Loader { get; private set; }
        protected string importedFromWay;
        public bool IsLoadingExternal { get; set; }
        public virtual bool NeedAbnInfoInXml => true;

        public Abonent getAbn() => abnSet ?? engineLib.abnCurr;

        public void setAbn(Abonent a) => abnSet = a;

        protected void log(string s) => engineLib.log(s);

        // numbers
        public static double getDouble(string s, bool zeroIfEmpty = true) =>
            string.IsNullOrWhiteSpace(s) && zeroIfEmpty ? 0 : double.Parse(s.Trim().Replace(',', '.'), CultureInfo.InvariantCulture);
        public static double getDoubleOrZero(string s) => double.TryParse((s ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
        protected string getStringFromDouble(double d) => d.ToString("0.####", CultureInfo.InvariantCulture);
        protected double sumElemsInArray(IElement[] els) => els.OfType<TextBox1>().Sum(t => getDoubleOrZero(t.getText()));
        protected double sumElemsInArray(double[] ds) => ds.Sum();
        protected double sumElemsInArray(PanelMul p, string[] ids) => ids.Sum(id => getDoubleOrZero(p.findTextBoxValueTrimmed(id)));
        protected string getJoined(string a, string b) => a + "_" + b;
        protected StringBuilder getStringBuilder() => new StringBuilder();

        // pages and blocks
        public static TabItem getTabItemByElement(DependencyObject d) => d.getFirstParentByType(typeof(TabItem)) as TabItem;
        protected FrameworkElement getMainElementOfTabItem(TabItem ti) => ti?.Content as FrameworkElement;
        protected PanelMul getMainElementOfTabItemAsPanel(TabItem ti) => getMainElementOfTabItem(ti) as PanelMul;
        protected IEnumerable<TabItem> tabs => tab1?.Items.OfType<TabItem>() ?? Enumerable.Empty<TabItem>();
        protected FrameworkElement getMainElementOfTabItemByIndex(int i) => getMainElementOfTabItem(tabs.ElementAtOrDefault(i));
        protected PanelMul getMainElementOfTabItemByIndexAsPanelMul(int i) => getMainElementOfTabItemByIndex(i) as PanelMul;
        protected FrameworkElement getMainElementOfTabItemFromElement(DependencyObject d) => getMainElementOfTabItem(getTabItemByElement(d));
        protected IEnumerable<PanelMul> pages => tabs.Select(getMainElementOfTabItemAsPanel).Where(p => p != null);
        protected void processRazdels(Action<PanelMul> act) { foreach (var p in pages.ToList()) act(p); }
        protected void processElements(DependencyObject root, Action<UIElement> act) { foreach (var e in Tree.all<UIElement>(root).ToList()) act(e); }
        protected List<TabControl1> getInnerTabControls(string tag) => Tree.all<TabControl1>(tab1).ToList();
        protected PanelMul[] getRazdelsById(string id) => pages.Where(p => p.Id == id).ToArray();
        protected List<PanelMul> findRazdelsByTagNameStart(string tag) => pages.Where(p => p.TagName != null && p.TagName.StartsWith(tag)).ToList();
        protected List<PanelMul> getRazdelsByTagName(TabControl tc, string tag) => Tree.all<PanelMul>(tc).Where(p => p.TagName == tag).ToList();
        protected PanelMul getRazdelByTagName(TabControl tc, string tag) => getRazdelsByTagName(tc, tag).FirstOrDefault();
        protected PanelMul getParentalRootPanelMul(DependencyObject d) => d.getParentalsChain(true).OfType<PanelMul>().LastOrDefault();
        private IEnumerable<PanelMul> allPanels(DependencyObject root) => Tree.all<PanelMul>(root ?? tab1);
        protected PanelMul[] findPanelMulById(string id) => allPanels(null).Where(p => p.Id == id).ToArray();
        protected PanelMul[] findPanelMulById(DependencyObject root, string id) => allPanels(root).Where(p => p.Id == id).ToArray();
        protected PanelMul findFirstPanelMulById(string id) => findPanelMulById(id).FirstOrDefault();
        protected PanelMul[] findPanelMulByTagname(string tag) => findPanelMulByTagname(null, tag);
        protected PanelMul[] findPanelMulByTagname(DependencyObject root, string tag) => allPanels(root).Where(p => p.TagName == tag).ToArray();
        public PanelMul[] findPanelMulByTagname1(DependencyObject root, string tag) => findPanelMulByTagname(root, tag);
        protected PanelMul findFirstPanelMulByTagname(DependencyObject root, string tag) => findPanelMulByTagname(root, tag).FirstOrDefault();
        protected TextBox1 findTextBoxById(DependencyObject root, string id) => Tree.all<TextBox1>(root ?? tab1).FirstOrDefault(t => t.Id == id);
        protected TextBox1 findTextBoxByIdFree(DependencyObject root, string id) => findTextBoxById(root, id);
        protected T findFirstElementById<T>(string id) where T : IElement => Tree.all<T>(tab1).FirstOrDefault(t => t.Id == id);
        protected List<UIElement> findElementsById(DependencyObject root, string id) => Tree.all<UIElement>(root).Where(e => (e as IElement)?.Id == id).ToList();
        protected ITagableAttrib findAtribById(DependencyObject root, string id, bool free) => Tree.all<ITagableAttrib>(root).FirstOrDefault(a => a.Id == id);
        protected ITagableAttrib findAtribByIdFreeExt(DependencyObject root, string id) => findAtribById(root, id, true);
        protected DatePicker1 findDatePickerById(DependencyObject root, string id) => Tree.all<DatePicker1>(root).FirstOrDefault(a => a.Id == id);
        protected TextBlock findTextBlockByIdFree(DependencyObject root, string name) => Tree.all<TextBlock>(root).FirstOrDefault(a => a.Name == name);
        protected string findAtribValueById(string id) => findFirstElementById<ITagableAttrib>(id)?.getText();
        protected string findAtribValueById(PanelMul p, string id) => Tree.all<ITagableAttrib>(p).FirstOrDefault(a => a.Id == id)?.getText();

        // cloning: a page or block is copied whole (every element with its settings), its boxes' values empty
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, object> originals = new System.Runtime.CompilerServices.ConditionalWeakTable<object, object>();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, string> headers = new System.Runtime.CompilerServices.ConditionalWeakTable<object, string>();

        private static object originOf(object o) => originals.TryGetValue(o, out var x) ? x : o;

        /// <summary>The place after o and the copies of the same original that follow it in l.</summary>
        private static int afterCopies(System.Collections.IList l, object o)
        {
            int i = l.IndexOf(o);
            while (i + 1 < l.Count && originOf(l[i + 1]) == originOf(o)) i++;
            return i + 1;
        }

        /// <summary>A whole copy of e (written out as XAML and read back), its boxes' values empty, marked as a copy of e's original.</summary>
        private static UIElement copyOf(UIElement e)
        {
            var c = (UIElement)System.Windows.Markup.XamlReader.Parse(System.Windows.Markup.XamlWriter.Save(e));
            foreach (var a in Tree.all<ITagableAttrib>(c)) a.setText("");
            originals.Add(c, originOf(e));
            return c;
        }

        /// <summary>A copy of the block, put after it and its copies when it stands in a panel.</summary>
        public PanelMul clonePanelPure(PanelMul p)
        {
            var c = (PanelMul)copyOf(p);
            if (p.Parent is Panel parent) parent.Children.Insert(afterCopies(parent.Children, p), c);
            return c;
        }

        /// <summary>A copy of the page with a header of its own, put after it and its copies when add is given.</summary>
        protected TabItem clonePageByTabItem(TabItem ti, bool select, bool add)
        {
            var t = (TabItem)copyOf(ti);
            if (headers.TryGetValue(ti, out var h))
            {
                t.Header = h;
                headers.Add(t, h);
            }
            t.IsSelected = false;
            if (add) tab1?.Items.Insert(afterCopies(tab1.Items, ti), t);
            if (select) t.IsSelected = true;
            return t;
        }

        /// <summary>A page per node: the first is ti, each further one a copy right after the one before.</summary>
        protected List<TabItem> getClonedTabs(TabItem ti, XmlNodeList nodes)
        {
            var l = new List<TabItem>();
            for (int i = 0; i < nodes.Count; i++) l.Add(i == 0 ? ti : clonePageByTabItem(l[i - 1], false, true));
            return l;
        }

        /// <summary>A block per node: the first is p, each further one a copy right after the one before.</summary>
        protected List<PanelMul> xmlClonePanelsFromNodesList(PanelMul p, XmlNodeList nodes)
        {
            var l = new List<PanelMul>();
            for (int i = 0; i < nodes.Count; i++) l.Add(i == 0 ? p : clonePanelPure(l[i - 1]));
            return l;
        }
        protected void updateTabsNumbers() { int i = 1; foreach (var t in tabs) t.Tag = i++; }
        /// <summary>The page's own header followed by the OKTMO and counter.</summary>
        protected void updateHeaderWithOktmo(PanelMul p, string oktmo, string counter = null)
        {
            var ti = getTabItemByElement(p);
            if (ti != null) ti.Header = (headers.GetValue(ti, t => ((TabItem)t).Header as string ?? "") + " " + oktmo + " " + counter).Trim();
        }

        // values
        /// <summary>Sets a box from a file; a value is first handed to the form (processAtrValueBeforeSet), which may give another.</summary>
        protected void setValueAndStateToAtrib(ITagableAttrib a, string v) =>
            a?.setText(v == null ? v : (this as generic_nbo)?.processAtrValueBeforeSet(a, v, null) ?? v);
        protected void setValueAndStateToAtrib(ITagableAttrib a, XmlNode n) => setValueAndStateToAtrib(a, n?.Attributes?[a.TagName ?? a.Id]?.Value);
        protected void setTextBoxInit(TextBox1 t) { }
        protected void setValuesToPanelWithStates(PanelMul p, XmlNode n) => p.setValsWithStates(n, setValueAndStateToAtrib);
        protected void setValuesToPanelWithStatesFull(PanelMul p, XmlNode n) => setValuesToPanelWithStates(p, n);
        protected void setValuesToPanelWithStatesByTag(PanelMul p, string tag, XmlNode n) => setValuesToPanelWithStates(p.findPanelByTagName(tag) ?? p, n);
        protected void setCustomValuesToForm(PanelMul p, string id, string v) => p.findTextBoxById(id)?.setCustomValue(v);
        protected void setCustomValuesToFormAnyWay(string id, string v) => findTextBoxById(null, id)?.setText(v);
        protected void setACattrPure(TextBox1 t, XmlNode n, string attr) => t.AC = n?.Attributes?[attr] == null;
        protected void xmlSetVal(PanelMul p, XmlNode n, string attr, string id, bool trim) => p.setValueToTextBoxById(id, trim ? n?.Attributes?[attr]?.Value?.Trim() : n?.Attributes?[attr]?.Value);
        protected void xmlLoadPanelWithSubPanels(PanelMul p, XmlNode n, Action<XmlNode, PanelMul> sub)
        {
            p.setValuesFromAtribs(n);
            foreach (XmlNode c in n.ChildNodes) sub(c, p);
        }
        /// <summary>Loads each page as procTags writes it, from the first element of its TagName in the document.</summary>
        protected void xmlLoadAuto(XmlDocument doc)
        {
            foreach (var p in pages.Where(p => p.TagName != null).ToList())
                if (doc.GetElementsByTagName(p.TagName)[0] is XmlElement e) p.loadXml(e, setValueAndStateToAtrib, clonePanelPure);
        }
        protected void reloadRefsOfPanels() { }
        protected void addRefFromClassif(TextBox1 t, object list, string refName, string id) { }

        /// <summary>The taxpayer of Документ/СвНП (НПЮЛ, or НПФЛ with its ФИО), or null when the file has none.</summary>
        protected Abonent getAbonent(XmlDocument doc)
        {
            var np = doc.DocumentElement?.SelectSingleNode("Документ/СвНП");
            if (np == null) return null;
            string a(string path, string name) => np.SelectSingleNode(path)?.Attributes?[name]?.Value;
            return new Abonent
            {
                Name = a("НПЮЛ", "НаимОрг"),
                Inn = a("НПЮЛ", "ИННЮЛ") ?? a("НПФЛ", "ИННФЛ") ?? np.SelectSingleNode("НПФЛ/ИННФЛ")?.InnerText,
                Kpp = a("НПЮЛ", "КПП"),
                Fam = a("НПФЛ/*[@Фамилия]", "Фамилия"),
                Ima = a("НПФЛ/*[@Фамилия]", "Имя"),
                Otch = a("НПФЛ/*[@Фамилия]", "Отчество"),
            };
        }

        // XML writing
        protected void start(XmlTextWriter w, string tag, params string[] attrs)
        {
            w.WriteStartElement(tag);
            for (int i = 0; i + 1 < attrs.Length; i += 2) w.WriteAttributeString(attrs[i], attrs[i + 1]);
        }
        protected void end(XmlTextWriter w) => w.WriteEndElement();
        protected void attr(XmlTextWriter w, string name, string value) => w.WriteAttributeString(name, value);
        protected void writeTagableAttrib(XmlTextWriter w, ITagableAttrib a) { if (a is TextBox1 t && t.TagName != null && t.IsNonEmpty) attr(w, t.TagName, t.getText()); }
        protected void writeAttrFoundedById(XmlTextWriter w, string id) => writeTagableAttrib(w, findTextBoxById(null, id));
        protected void writePanelByTagName(PanelMul root, string tag, XmlTextWriter w) => root.findPanelByTagName(tag)?.procTags(w, this, sbResLog);

        // errors
        protected void addError(List<ErrorItem> a, object el, params object[] text) => a.Add(new ErrorItem(el, string.Join(" ", text.Select(errText))));
        protected void addError(List<ErrorItem> a, object el, int level, params object[] text) => a.Add(new ErrorItem(el, string.Join(" ", text.Select(errText)), level));
        private static string errText(object o) => o is ITagableAttrib t ? "<" + (t.TagName ?? t.Id) + ">" : o?.ToString();
        protected void addErrorBothMustBe(List<ErrorItem> a, TextBox1 t1, TextBox1 t2)
        {
            if (t1.IsEmpty != t2.IsEmpty) addError(a, t1.IsEmpty ? t1 : t2, "должны быть заполнены оба поля");
        }
        protected void addErrorHierarObjects(System.Collections.IList a, object razdel, params object[] objs)
        {
            var text = string.Join(" ", objs.OfType<string>());
            if (a is List<ErrorItem>) a.Add(new ErrorItem(razdel, text));
            else { var pe = new PanelError { Text = text, RazdelName = (razdel as PanelLight)?.TagName }; pe.addObjects(razdel, text); a.Add(pe); }
        }
        protected List<ErrorItem> getCalcResult(List<CalcedItemGeneric> l, CalcType t) => new List<ErrorItem>();

        // hierarchical forms' sections
        protected PanelHierar hierarMain = new PanelHierar();
        protected List<PanelLight> getRazdelsByAbsoluteTag(string tag) => all(hierarMain).Select(h => h.Light).Where(l => l?.TagName == tag).ToList();
        public PanelLight getRazdelByAbsoluteTag(string tag) => getRazdelsByAbsoluteTag(tag).FirstOrDefault();
        private static IEnumerable<PanelHierar> all(PanelHierar h) => new[] { h }.Concat(h.listChildHierarhs.SelectMany(all));

        public virtual bool IsGoodAbonentType(Abonent a) => true;

        /// <summary>A processor can import XML when it is of an engine family (they read their document themselves) or overrides xmlLoadFromDoc.</summary>
        public bool isCanLoad() => this is generic_nbo || this is proc2018_hierar || GetType().GetMethod(nameof(xmlLoadFromDoc)).DeclaringType != typeof(FormProcGeneric);

        public virtual void xmlLoadFromDoc(XmlDocument doc) { }

        /// <summary>An element to show before the form is first opened, or null.</summary>
        public virtual UIElement getElementToAsk() => null;

        public virtual string getFilterForImportFile(Abonent a) => "XML|*.xml";

        /// <summary>The format mismatches of an imported file; null when the processor has no check.</summary>
        public virtual List<ImportCheckItem> checkImportingFormat(XmlDocument doc) => null;

        /// <summary>
        /// The engines' check: the root is Файл, ИдФайл starts with getFilePrefix(),
        /// Документ holds getMainNodeName() and its КНД is the form's Knd, where both name them.
        /// </summary>
        protected List<ImportCheckItem> checkImportingFormatByForm(XmlDocument doc)
        {
            var a = new List<ImportCheckItem>();
            var root = doc.DocumentElement;
            if (root?.Name != "Файл") a.Add(new ImportCheckItem(root?.Name, "Файл"));
            var id = root?.Attributes["ИдФайл"]?.Value ?? "";
            if (getFilePrefix() != null && !id.StartsWith(getFilePrefix() + "_")) a.Add(new ImportCheckItem(id, getFilePrefix()));
            if (getMainNodeName() != null && root?.SelectSingleNode("Документ/" + getMainNodeName()) == null) a.Add(new ImportCheckItem("Документ", "Документ/" + getMainNodeName()));
            var knd = root?.SelectSingleNode("Документ/@КНД")?.Value;
            if (!string.IsNullOrEmpty(Knd) && knd != null && knd != Knd) a.Add(new ImportCheckItem(knd, Knd));
            return a;
        }

        /// <summary>A question when the file has a ВерсФорм other than the form's version (ref.xml, else getVersForm()), or null.</summary>
        public virtual string checkImportingVersFormat(XmlDocument doc)
        {
            var v = doc.DocumentElement?.Attributes["ВерсФорм"]?.Value;
            var expected = FormInfo?.ProcInfo?.Version ?? getVersForm();
            return v == null || expected == null || v == expected ? null : "Версия формата файла " + v + ", ожидалась " + expected + ". Продолжить загрузку?";
        }

        /// <summary>The form's format version: ВерсФорм of its files.</summary>
        protected virtual string getVersForm() => FormInfo?.ProcInfo?.Version;
        protected virtual string getFilePrefix() => null;
        protected virtual string getMainNodeName() => null;

        public virtual Abonent readAbonentDataFromXml(XmlDocument doc) => getAbonent(doc);

        /// <summary>Same INN, and the same KPP where both have one.</summary>
        public bool compareAbonents(Abonent a, Abonent b) =>
            a.Inn == b.Inn && (string.IsNullOrWhiteSpace(a.Kpp) || string.IsNullOrWhiteSpace(b.Kpp) || a.Kpp == b.Kpp);

        public void setLoader(IFormLoader l) => Loader = l;

        public virtual bool isAllGoodBeforeImport(XmlDocument doc) => true;

        public void setWayWhereImportedFrom(string s) => importedFromWay = s;

        public virtual void correctBeforeCloneIfNeeded(XmlDocument doc) { }

        /// <summary>Called by PanelMul.procTags before a block's element is closed, to add what belongs inside it.</summary>
        protected internal virtual void beforeElementEnding(XmlTextWriter w, ITagablePanel pm) { }
        protected virtual List<LinkSetting> getRequiredRequisites() => null;
        protected virtual string processAtrValueDatePicker(DatePicker1 dt, string txt, ref bool raw) => null;
        protected virtual string processTagNameOfNode(ITagablePanel pan1) => null;
        protected virtual void beforeUploadActions() { }
        protected virtual void controlManual(List<PanelError> res) { }
        protected virtual void loadReferences() { }
        protected virtual void setAbonentInfo() { }
        public virtual Dictionary<string, object> getDataForChildWindow(FrameworkElement fe) => null;
        public virtual DirGeneric getDirection() => null;
        public virtual List<ErrorItem> check() => new List<ErrorItem>();
        public virtual string getFilename() => null;
        public virtual string getRootTagName() => null;
        public virtual string getSaxonFilename() => null;
        public virtual void beginInfo(XmlTextWriter w) { }
        public virtual void clearMultyFields(Button b, PanelNabivalka nabi, TextBox1 t) { }
        public virtual void endInfo(XmlTextWriter w) { }
        /// <summary>Writes ui: a block through its procTags; other content as attributes and blocks of the open element.</summary>
        public virtual void processTags(XmlTextWriter w, UIElement ui)
        {
            if (ui is PanelMul p) p.procTags(w, this, sbResLog);
            else PanelMul.writeContent(ui, w, this, sbResLog);
        }
        public virtual void setHandlers(UIElement uiTarget) { }
        public virtual void writeRootAttribs(XmlTextWriter w) { }
        public virtual void xmlLoadSpecialPfrTag(PanelMul pan, XmlNode n, string tag, XmlNamespaceManager nsm1) { }
    }

    public class generic_nbo : FormProcGeneric
    {
        public override List<ImportCheckItem> checkImportingFormat(XmlDocument doc) => checkImportingFormatByForm(doc);
        protected void writeSvNp(XmlTextWriter w) => writeSvNpInner(w);
        protected string getRefStringFromFreeStrings(string lines) =>
            string.Join(";", lines.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()));
        protected string[] filterByRequisit(string[] sarr, params string[] keep) => sarr.Where(s => keep.Any(k => s.StartsWith(k))).ToArray();
        protected virtual bool IsFormHasAlterNalPuAtribs() => false;
        protected virtual bool isNeedsMainTag() => false;
        protected virtual string getHashtagForKbk() => null;
        protected virtual string getOtchestvo() => null;
        private static readonly string[] months = { "январь", "февраль", "март", "апрель", "май", "июнь", "июль", "август", "сентябрь", "октябрь", "ноябрь", "декабрь" };

        private static string monthCodes(string suffix) => string.Join("\r\n", months.Select((m, i) => (i + 1).ToString("00") + "-" + m + suffix));

        /// <summary>The base period codes: the twelve months, "01-январь" to "12-декабрь".</summary>
        protected virtual string getRefContentPeriods() => monthCodes("");

        /// <summary>The base period codes at reorganisation (liquidation): the twelve months.</summary>
        protected virtual string getRefContentPeriodsReorg() => monthCodes(" при реорганизации (ликвидации) организации");
        protected virtual string isPanelCanBeCloned(PanelMul p) => null;
        /// <summary>The value to write for a box, or null for its text.</summary>
        protected internal virtual string processAtrValue(TextBox1 tb) => null;

        /// <summary>The value to set into a box from a file, or null for s itself.</summary>
        protected internal virtual string processAtrValueBeforeSet(ITagableAttrib a, string s, object o) => null;

        /// <summary>The lines of the form's period: sa[j] and, with codes at reorganisation, arr2[j], j the period's index in its category.</summary>
        protected virtual string[] filterRefPeriod(string[] sarr1, string[] sa, string[] arr2)
        {
            int j = PeriodItem.getIndexOfPeriod(FormInfo.PeriodOnForm.Period);
            return new[] { sa, arr2 }.Where(a => a != null && j < a.Length).Select(a => a[j]).ToArray();
        }
        protected virtual void afterRefPressed(TextBox1 cbr, Button btn, string val, string valOld, params string[] sarr) { }
        protected virtual void calc1() { }
        protected virtual void setHints(Dictionary<string, string> map) { }
        protected virtual void writeSvNpInner(XmlTextWriter w) { }
        public virtual string[] filterRef(string[] sarr1, TextBox1 cbr) => null;
        public virtual void OnPanelExcluding(PanelMul p) { }
        public virtual void init(XmlDocument doc) { }
    }

    public class proc2018_hierar : FormProcGeneric
    {
        protected internal TreeView tree1;
        protected TreeViewItem curTreeViewItem;
        protected internal PanelNabivalka nabi;

        protected PanelHierar createHierarhFromElemNode(XmlNode elem, object parent = null, object x = null) =>
            new PanelHierar { NodeElem = elem, Light = new PanelLight(this) { TagName = elem?.Attributes?["name"]?.Value }, DisplayName = elem?.Attributes?["name"]?.Value };
        protected TreeViewItem getTreeViewItemFromHierar(PanelHierar h)
        {
            var header = new PanelTreeViewItem { Hierar = h };
            header.setDisplay(h.DisplayName);
            var t = new TreeViewItem { Header = header };
            h.ParentTreeViewItem = t;
            return t;
        }
        /// <summary>Gives every section of hierarMain that has none its tree item, under its parent's item or tree1.</summary>
        protected void visualizeViaTree()
        {
            tree1 = tree1 ?? new TreeView();
            void add(ItemsControl parent, PanelHierar h)
            {
                if (h.ParentTreeViewItem == null) parent.Items.Add(getTreeViewItemFromHierar(h));
                foreach (var c in h.listChildHierarhs) add(h.ParentTreeViewItem, c);
            }
            foreach (var h in hierarMain.listChildHierarhs) add(tree1, h);
        }

        /// <summary>
        /// Loads the document into the section tree, hierarMain being its root: a section per element,
        /// matched by tag and order among its siblings and added where missing, with its attributes;
        /// then the tree shows every section.
        /// </summary>
        public override void xmlLoadFromDoc(XmlDocument doc)
        {
            base.xmlLoadFromDoc(doc);
            loadHierar(hierarMain, doc.DocumentElement);
            visualizeViaTree();
        }

        private void loadHierar(PanelHierar h, XmlElement e)
        {
            h.Light = h.Light ?? new PanelLight(this) { TagName = e.Name };
            h.Light.Excluded = false;
            foreach (XmlAttribute a in e.Attributes)
            {
                if (h.Light.getAtribByTagname(a.Name) == null) h.Light.Atribs.Add(new PanelAtrib { TagName = a.Name });
                h.Light.setAtrValueByTag(a.Name, a.Value);
            }
            var order = new Dictionary<string, int>();
            foreach (var c in e.ChildNodes.OfType<XmlElement>())
            {
                order[c.Name] = order.TryGetValue(c.Name, out var n) ? n + 1 : 0;
                var ch = h.listChildHierarhs.Where(x => x.Light?.TagName == c.Name).ElementAtOrDefault(order[c.Name]);
                if (ch == null) h.addChildHier(ch = new PanelHierar { DisplayName = c.Name });
                loadHierar(ch, c);
                if (!h.Light.Panels.Contains(ch.Light)) h.Light.Panels.Add(ch.Light);
            }
        }
        protected PanelMul getCurrentPanelMul() => (curTreeViewItem?.Header as PanelTreeViewItem)?.Tag as PanelMul ?? new PanelMul { TagName = (curTreeViewItem?.Header as PanelTreeViewItem)?.Hierar?.Light?.TagName };
        protected PanelMul getParentalPanelMulByTagName(PanelMul p, string tag) => p.getParentalsChain(true).OfType<PanelMul>().FirstOrDefault(x => x.TagName == tag);
        public bool IsNewCorr { get; set; }

        public override List<ImportCheckItem> checkImportingFormat(XmlDocument doc) => checkImportingFormatByForm(doc);

        public double getHierarWidth() => 250;

        public string getFilterForImportFile2018(Abonent a, XmlDocument template) => getFilterForImportFile(a);

        public Abonent readAbonentDataFromXml2018(XmlDocument doc, XmlDocument template) => readAbonentDataFromXml(doc);

        public bool isAllGoodBeforeImport2018(XmlDocument doc, XmlDocument template) => isAllGoodBeforeImport(doc);

        protected virtual Action<XmlTextWriter> getWriteExtraDataMethod() => null;
        protected virtual bool isIgnoreUneditableAtribs(PanelLight panelLight) => false;
        protected virtual bool isNeedPassRazdel(PanelLight panelLight) => false;
        protected virtual bool isPassRazdelCheckOfEmpty(PanelLight panelLight) => false;
        protected virtual string getTooltipForSortButton() => null;
        protected virtual void addToCenterDock(DockPanel docCenter) { }
        protected virtual void afterVisualize(PanelLight current) { }
        public virtual void afterVisualize(string fn) { }
        protected virtual void calcManual(List<PanelError> res) { }
        protected virtual void excludeAnotherAtSameParent(PanelMul panelClicked, string tagOwn, string tagAlter, string tagParent) { }
        protected virtual void razdelExcludeChange(PanelLight current, PanelMul p) { }
        protected virtual void runThruPanelsManual(PanelLight spravka, int vkladkaIndex) { }
        public virtual List<PanelError> calc() => new List<PanelError>();
        public virtual bool checkPanelAlter(PanelLight pl) => false;
        public virtual void afterUpload(string full) { }
        public virtual void beforeLightSubPanelsWrite(PanelLight panelLight, XmlTextWriter w, bool isdb) { }
        public virtual void beforeUpload() { }
        public virtual void beforeUploadExt(string full) { }
        public virtual void createRes1(Stream targetStream, bool isPreview) { }
        public virtual void razdelAdd() { }
        public virtual void razdelCopy() { }
    }
}

namespace WpfFormsLib.classes.nabivalka
{
    /// <summary>One mismatch of an imported file: what was found and what was expected.</summary>
    public class ImportCheckItem
    {
        public ImportCheckItem(string wrong, string expected)
        {
            this.wrong = wrong;
            this.expected = expected;
        }

        public string wrong { get; }
        public string expected { get; }
    }
}

namespace WpfFormsLib.classes.interfaces.loaders
{
    /// <summary>A special loader of an imported file.</summary>
    public interface IFormLoader { }

    [AttributeUsage(AttributeTargets.Class)]
    public class LoaderAtrAttribute : Attribute
    {
        public string Name { get; set; }
    }

    public class LoaderSzvOdv2019 : IFormLoader { }
    public class LoaderSzvIsh2019 : IFormLoader { }
    public class LoaderStazh18to31 : IFormLoader { }
    public class LoaderSzvKorr18to31 : IFormLoader { }
    public class LoaderStazh2018 : IFormLoader { }
    public class Loader2Ndfl506 : IFormLoader { }
}
