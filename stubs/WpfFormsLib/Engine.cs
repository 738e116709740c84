// Stand-in for the maker's forms engine types that the form library (QuaroNia) uses: panels,
// editors, errors, references and the processor families, with plain bodies and no tax rules.
// Finders search the WPF logical tree of the form; values are the controls' texts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using CommonWpfLib.utils;
using WpfFormsLib.classes;
using WpfFormsLib.classes.fake;
using WpfFormsLib.classes.fake.boxes;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.classes.nabivalka.abn;
using WpfFormsLib.classes.nabivalka.panelext;
using WpfFormsLib.forms;

namespace WpfFormsLib.classes
{
    /// <summary>The logical-tree search the finders use.</summary>
    public static class Tree
    {
        public static IEnumerable<T> all<T>(DependencyObject root)
        {
            if (root == null) yield break;
            foreach (var c in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            {
                if (c is T t) yield return t;
                foreach (var x in all<T>(c)) yield return x;
            }
        }
    }

    public class TextBox1 : TextBox, ITagableAttrib, IEditableAtrib
    {
        public string Id { get; set; }
        public string TagName { get; set; }
        private bool? ac;

        /// <summary>Whether the box is auto-calculated: one that CanAC is until setACattrPure or a typed value says otherwise.</summary>
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public bool AC { get => ac ?? CanAC; set => ac = value; }
        public bool Calced { get; set; }
        public List<string> checkList { get; } = new List<string>();
        public bool IsEmpty => string.IsNullOrWhiteSpace(Text);
        public bool IsNonEmpty => !IsEmpty;
        public bool IsInteger => long.TryParse(Text.Trim(), out _);
        public string getText() => Text.Trim();
        public void setText(string s) => Text = s ?? "";
        public void setCustomValue(string s) => setText(s);
        public void setTextIfAC(string s) { if (AC) setText(s); }
        public int getInteger() => int.Parse(getText());
        public string check() => null;
        public void parseNode(XmlNode n, string attr) => setText(n?.Attributes?[attr]?.Value);
        public string RefText { get; set; }
        public bool CanAC { get; set; } = true;
        public void addCheck(object check) => checkList.Add(check?.ToString());
        public void createContextMenu() => ContextMenu = new ContextMenu();
        /// <summary>The value cut to the box's MaxLength, when it has one.</summary>
        public string getRestrictedValue(string s) => MaxLength > 0 && s.Length > MaxLength ? s.Substring(0, MaxLength) : s;
        public List<PanelMul> getParentsList() => this.getParentalsChain().OfType<PanelMul>().ToList();

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (IsKeyboardFocused) ac = false;
        }
    }

    public class DatePicker1 : DatePicker, ITagableAttrib
    {
        public string Id { get; set; }
        public string TagName { get; set; }
        public bool IsEmpty => SelectedDate == null;
        public string ValueInsteadEmpty { get; set; }
        public void setText(string s) =>
            SelectedDate = DateTime.TryParseExact(s, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) || DateTime.TryParse(s, out d) ? d : (DateTime?)null;
        public string getText() => SelectedDate?.ToString("dd.MM.yyyy") ?? "";
    }

    public enum CalcType { EXPRESSION }

    public class CalcedItemGeneric { }

    /// <summary>A calculated check of a text box.</summary>
    public class CalcedItem2 : CalcedItemGeneric
    {
        public CalcedItem2(TextBox1 tb, TabItem ti, FormProcGeneric proc, TabControl tab) { }
        public void init(CalcType t, int i) { }
    }

    /// <summary>A requisite that a form needs: its reference panel, value and level.</summary>
    public class LinkSetting
    {
        public LinkSetting(object panel, string value, int level) { }
    }
}

namespace WpfFormsLib.classes.nabivalka
{
    public class ErrorItem
    {
        public const int LVL_ERROR = 0, LVL_WARN = 1;

        public ErrorItem(object element, string text, int level = LVL_ERROR)
        {
            Element = element;
            Text = text;
            Level = level;
        }

        public object Element { get; }
        public string Text { get; }
        public int Level { get; }
    }

    public interface IElement
    {
        string Id { get; }
    }

    public interface ITagableAttrib : IElement
    {
        string TagName { get; }
        string getText();
        void setText(string s);
    }

    public interface ITagablePanel
    {
        string TagName { get; }
    }

    public interface IEditableAtrib
    {
        bool AC { get; }
        bool Calced { get; }
        string getText();
        void setText(string s);
    }
}

namespace WpfFormsLib.classes.nabivalka.panelext
{
    public enum ErrorType { ERROR, WARN }

    public class PanelAtrib
    {
        public string TagName { get; set; }
        public string Value { get; set; } = "";
        public bool AC { get; set; }
        public bool IsEmpty => string.IsNullOrWhiteSpace(Value);
        public string ValueToCalc => IsEmpty ? "0" : Value;
    }

    /// <summary>A section of a hierarchical form: its attributes and child sections.</summary>
    public class PanelLight
    {
        public PanelLight(FormProcGeneric proc) { }

        public string TagName { get; set; }
        public bool Excluded { get; set; }
        public bool AutoActive { get; set; }
        public PanelHierar ParentHierar { get; set; }
        public List<PanelAtrib> Atribs { get; } = new List<PanelAtrib>();
        public List<PanelLight> Panels { get; } = new List<PanelLight>();

        public PanelAtrib getAtribByTagname(string tag) => Atribs.FirstOrDefault(a => a.TagName == tag);
        public PanelAtrib getAtribByTagnameStart(string tag) => Atribs.FirstOrDefault(a => a.TagName.StartsWith(tag));
        public string getAtribValueByTagname(string tag) => getAtribByTagname(tag)?.Value;
        public void setAtrValueByTag(string tag, string v) { var a = getAtribByTagname(tag); if (a != null) a.Value = v; }

        /// <summary>
        /// The attribute at a path of sections ("ФИО\\@Фамилия", "УТ2:ФИО/УТ2:Имя/@Имя"): each step
        /// is a child section named as written or without its prefix; the last step is the attribute.
        /// </summary>
        public PanelAtrib findAtribByXpath(string xpath)
        {
            var steps = xpath.Split('/', '\\');
            var l = this;
            foreach (var s in steps.Take(steps.Length - 1))
                l = l?.Panels.FirstOrDefault(p => p.TagName == s || p.TagName == s.Substring(s.IndexOf(':') + 1));
            return l?.getAtribByTagname(steps.Last().TrimStart('@'));
        }
        public string getFullText(bool withExcluded = true) => string.Concat(Atribs.Select(a => a.Value)) + string.Concat(Panels.Where(p => withExcluded || !p.Excluded).Select(p => p.getFullText(withExcluded)));
        public PanelLight getPanelOwnByTagName(string tag) => Panels.FirstOrDefault(p => p.TagName == tag);
        public List<PanelLight> getPanelsOwnByTagName(string tag) => Panels.Where(p => p.TagName == tag).ToList();
        public List<PanelLight> getPanelsOwnByTagNameFull(string tag) => Panels.SelectMany(p => new[] { p }.Concat(p.getPanelsOwnByTagNameFull(tag))).Where(p => p.TagName == tag).ToList();
        public List<PanelLight> getPanelsByXPathFull(string path)
        {
            IEnumerable<PanelLight> l = new[] { this };
            foreach (var part in path.Split('/', '\\')) l = l.SelectMany(p => p.getPanelsOwnByTagName(part));
            return l.ToList();
        }
        public void loadFromNode(XmlNode n)
        {
            foreach (XmlAttribute a in n.Attributes) setAtrValueByTag(a.Name, a.Value);
        }
    }

    /// <summary>A node of the form's section tree.</summary>
    public class PanelHierar
    {
        private PanelLight light;

        /// <summary>The node's section, which is linked back to the node.</summary>
        public PanelLight Light
        {
            get => light;
            set
            {
                light = value;
                if (value != null) value.ParentHierar = this;
            }
        }
        public PanelHierar Parent { get; set; }
        public string DisplayName { get; set; }
        public string ExtraPrefix { get; set; }
        public TreeViewItem ParentTreeViewItem { get; set; }
        public List<PanelHierar> listChildHierarhs { get; } = new List<PanelHierar>();
        public XmlNode NodeElem { get; set; }

        public XmlNode getNodeElem() => NodeElem;

        public void addChildHier(PanelHierar h)
        {
            h.Parent = this;
            listChildHierarhs.Add(h);
        }

        public PanelHierar getChildRazdelByXpath(string path)
        {
            var h = this;
            foreach (var part in path.Split('/', '\\'))
                h = h?.listChildHierarhs.FirstOrDefault(c => c.Light?.TagName == part);
            return h;
        }
    }

    /// <summary>An error of a hierarchical form, shown with its section.</summary>
    public class PanelError
    {
        public string Text { get; set; }
        public string RazdelName { get; set; }
        public TreeViewItem TreeViewItem { get; set; }
        public ErrorType ErrType { get; set; }
        public List<KeyValuePair<object, string>> Objects { get; } = new List<KeyValuePair<object, string>>();

        public void addObjects(object o, string text) => Objects.Add(new KeyValuePair<object, string>(o, text));
    }
}

namespace WpfFormsLib.classes.fake
{
    public class TabControl1 : TabControl
    {
        public List<PanelMul> getPanels(bool all) => Items.OfType<TabItem>().Select(t => t.Content).OfType<PanelMul>().ToList();
    }
}

namespace WpfFormsLib.classes.fake.boxes
{
    public class RefButton : Button
    {
        public string Id { get; set; }
    }
}

namespace WpfFormsLib.classes.refplugins
{
    /// <summary>Fills fields from a chosen employee of the reference.</summary>
    public class RefPluginEmplo
    {
        public virtual void afterAllExt(RefButton b, FormProcGeneric proc, string[] resArr) { }
        public virtual void afterAllExt2(RefButton refButton, FormProcGeneric proc, object o) { }
        public virtual void clearMultiFields(proc2018_hierar p, Button b) { }
    }
}

namespace WpfFormsLib.forms
{
    /// <summary>A block of a form page: its text boxes and inner blocks, found by Id or tag name.</summary>
    public class PanelMul : Border, ITagablePanel
    {
        public string Id { get; set; }
        public string TagName { get; set; }
        public bool Excluded { get; set; }
        public bool IsClonable { get; set; } = true;
        public bool IsExcludable { get; set; } = true;
        public bool IsSelectable { get; set; } = true;
        public int MaxCount { get; set; }
        public string NameRef { get; set; }
        public string Ref { get; set; }
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public Dictionary<string, PanelMul> mapPanelsId { get; private set; } = new Dictionary<string, PanelMul>();

        private IEnumerable<TextBox1> boxes => Tree.all<TextBox1>(this);
        private IEnumerable<PanelMul> panels => Tree.all<PanelMul>(this);

        public static PanelMul getFirstParentPanelMul(DependencyObject d) => d.getFirstParentByType(typeof(PanelMul)) as PanelMul;

        /// <summary>
        /// Loads the block from n: a box from the child element of its TagName (the element's text),
        /// nested blocks from the child elements of theirs, any other tag through the processor.
        /// </summary>
        public virtual void loadPfr(XmlNode n, FormProcGeneric proc, XmlNamespaceManager nsm, Func<PanelMul, PanelMul> clonePanel)
        {
            if (n == null) return;
            var parts = ownParts(this).ToList();
            foreach (var g in n.ChildNodes.OfType<XmlElement>().GroupBy(e => e.Name).ToList())
            {
                var box = parts.OfType<ITagableAttrib>().FirstOrDefault(a => a.TagName == g.Key);
                var blocks = parts.OfType<PanelMul>().Where(p => p.TagName == g.Key).ToList();
                if (box != null) box.setText(g.First().InnerText);
                else if (blocks.Count > 0) loadBlocks(blocks, g.ToList(), clonePanel, (b, e) => b.loadPfr(e, proc, nsm, clonePanel));
                else proc.xmlLoadSpecialPfrTag(this, n, g.Key, nsm);
            }
        }

        /// <summary>Loads the block as procTags writes it: own boxes from e's attributes (through set), nested blocks from its child elements.</summary>
        internal void loadXml(XmlElement e, Action<ITagableAttrib, string> set, Func<PanelMul, PanelMul> clonePanel)
        {
            var parts = ownParts(this).ToList();
            foreach (var a in parts.OfType<ITagableAttrib>().Where(a => a.TagName != null && e.HasAttribute(a.TagName))) set(a, e.GetAttribute(a.TagName));
            foreach (var g in e.ChildNodes.OfType<XmlElement>().GroupBy(c => c.Name).ToList())
                loadBlocks(parts.OfType<PanelMul>().Where(p => p.TagName == g.Key).ToList(), g.ToList(), clonePanel, (b, c) => b.loadXml(c, set, clonePanel));
        }

        /// <summary>The blocks of one tag take the elements in order; further elements go into copies of the last block.</summary>
        private static void loadBlocks(List<PanelMul> blocks, List<XmlElement> els, Func<PanelMul, PanelMul> clonePanel, Action<PanelMul, XmlElement> load)
        {
            if (blocks.Count == 0) return;
            while (blocks.Count < els.Count) blocks.Add(clonePanel(blocks.Last()));
            for (int i = 0; i < els.Count; i++) load(blocks[i], els[i]);
        }

        public TextBox1 findTextBoxById(string id) => boxes.FirstOrDefault(t => t.Id == id);
        public TextBox1 findTextBoxByTagName(string tag) => boxes.FirstOrDefault(t => t.TagName == tag);
        public string findTextBoxValueTrimmed(string id) => findTextBoxById(id)?.getText();
        public string findTextBoxValueByIdTrimmed(string id) => findTextBoxValueTrimmed(id);
        public string findTextBoxValueByIdTrimmedOrZero(string id) => string.IsNullOrEmpty(findTextBoxValueTrimmed(id)) ? "0" : findTextBoxValueTrimmed(id);
        public string findTextBoxValueByTagNameTrimmed(string tag) => findTextBoxByTagName(tag)?.getText();
        public object findAtribByTagName(string tag) => Tree.all<ITagableAttrib>(this).FirstOrDefault(a => a.TagName == tag);
        public List<ITagableAttrib> getAtribsById(string id) => Tree.all<ITagableAttrib>(this).Where(a => a.Id == id).ToList();
        public List<IEditableAtrib> getAllAtribs1() => Tree.all<IEditableAtrib>(this).ToList();
        public List<IEditableAtrib> getAllAtribsByTagName(string tag) => boxes.Where(t => t.TagName == tag).Cast<IEditableAtrib>().ToList();
        public PanelMul findPanelById(string id) => panels.FirstOrDefault(p => p.Id == id);
        public List<PanelMul> findPanelsById(string id) => panels.Where(p => p.Id == id).ToList();
        public PanelMul findPanelByTagName(string tag) => panels.FirstOrDefault(p => p.TagName == tag);
        public List<PanelMul> findPanelsByTagName(string tag) => panels.Where(p => p.TagName == tag).ToList();
        public PanelMul[] findPanelMulByTagname(string tag) => findPanelsByTagName(tag).ToArray();
        public PanelMul getPanelFromIdMap(string id) => mapPanelsId.TryGetValue(id, out var p) ? p : null;
        public void updatePanelsMapId() => mapPanelsId = panels.Where(p => p.Id != null).GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());

        public void setValueToTextBoxById(string id, string v) => findTextBoxById(id)?.setText(v);
        public void setValueToTextBoxByIdIfAC(string id, string v) => findTextBoxById(id)?.setTextIfAC(v);
        public void setValueToTextBoxByTagName(string tag, string v) => findTextBoxByTagName(tag)?.setText(v);
        public void setValueToTextBoxByTagNameIfAC(string tag, string v) => findTextBoxByTagName(tag)?.setTextIfAC(v);
        public void setValueToTextBoxByTagNameFromAtr(string tag, XmlNode n) => setValueToTextBoxByTagName(tag, n?.Attributes?[tag]?.Value);
        public void setValueToAnyAtribByTagName(string tag, string v, bool ifAC)
        {
            var a = findAtribByTagName(tag);
            if (a is TextBox1 t) { if (!ifAC || t.AC) t.setText(v); }
            else if (a is DatePicker1 d) d.setText(v);
        }
        public void setValuesFromAtribs(XmlNode n)
        {
            foreach (XmlAttribute a in n.Attributes) setValueToTextBoxByTagName(a.Name, a.Value);
        }
        public void setValsWithStates(XmlNode n, Action<ITagableAttrib, string> set)
        {
            if (n?.Attributes == null) return;
            foreach (XmlAttribute a in n.Attributes)
            {
                if (findAtribByTagName(a.Name) is ITagableAttrib t) set(t, a.Value);
            }
        }
        public void clearTextBoxes()
        {
            foreach (var t in boxes) t.setText("");
        }
        public object findAtribById(string id) => Tree.all<ITagableAttrib>(this).FirstOrDefault(a => a.Id == id);
        public bool IsEmptyText => boxes.All(t => t.IsEmpty);
        public bool Required { get; set; }
        public void ClickMe() => RaiseEvent(new System.Windows.Input.MouseButtonEventArgs(System.Windows.Input.Mouse.PrimaryDevice, 0, System.Windows.Input.MouseButton.Left) { RoutedEvent = MouseLeftButtonDownEvent });
        public void highlight(bool on) => BorderThickness = new Thickness(on ? 1 : 0);

        /// <summary>
        /// Writes the block as an element named TagName: its own boxes as attributes, each nested
        /// block as its own element; the processor adds what belongs inside before it ends.
        /// </summary>
        public void procTags(XmlTextWriter w, FormProcGeneric proc, StringBuilder log, string prefix = "")
        {
            if (Excluded) return;
            w.WriteStartElement(TagName);
            (proc as generic_nbo_oktmo)?.afterOpenTagWriting(w, this, TagName);
            writeContent(this, w, proc, log);
            proc?.beforeElementEnding(w, this);
            w.WriteEndElement();
        }

        /// <summary>The boxes and blocks directly within d (what lies in a nested block is that block's).</summary>
        internal static IEnumerable<UIElement> ownParts(DependencyObject d) =>
            LogicalTreeHelper.GetChildren(d).OfType<UIElement>().SelectMany(c => c is PanelMul || c is ITagableAttrib ? new[] { c } : ownParts(c));

        /// <summary>
        /// Writes the boxes and dates directly within d as attributes (named as the form names them, else
        /// by TagName; the value the form gives, else the text), then each block within it.
        /// </summary>
        internal static void writeContent(DependencyObject d, XmlTextWriter w, FormProcGeneric proc, StringBuilder log)
        {
            var parts = ownParts(d).ToList();
            foreach (var a in parts.OfType<ITagableAttrib>().Where(a => a.TagName != null))
            {
                var v = (a is TextBox1 t ? (proc as generic_nbo)?.processAtrValue(t) : null) ?? a.getText();
                if (!string.IsNullOrWhiteSpace(v)) w.WriteAttributeString((proc as generic_nbo_oktmo_kbk)?.processTagName(a) ?? a.TagName, v);
            }
            foreach (var p in parts.OfType<PanelMul>()) p.procTags(w, proc, log);
        }
    }

    /// <summary>The header of a section in the form's tree.</summary>
    public class PanelTreeViewItem : StackPanel
    {
        private readonly TextBlock text = new TextBlock();
        private readonly CheckBox check = new CheckBox();

        public PanelTreeViewItem()
        {
            Orientation = Orientation.Horizontal;
            Children.Add(check);
            Children.Add(text);
        }

        public PanelHierar Hierar { get; set; }
        public void setDisplay(string s) => text.Text = s;
        public void setExclude(bool b)
        {
            check.IsChecked = !b;
            if (Hierar?.Light != null) Hierar.Light.Excluded = b;
        }
        public void turn(bool on) => setExclude(!on);
    }

    /// <summary>A certificate of a person in a form for individuals.</summary>
    public class SpravkaInfo
    {
        public string Inn { get; set; }
        public string Fam { get; set; }
        public string Ima { get; set; }
        public string Otch { get; set; }
    }

    public class generic_nbo_reorg : generic_nbo
    {
        protected virtual string getPerContKvart() => null;
        protected virtual string getPerContMonth() => null;
        protected virtual string readInnFlFromNPFLnode(XmlNode nodeNP) => null;
        protected virtual void checkPoMestu(List<ErrorItem> a) { }
        protected virtual void manualCondiReq() { }
        public virtual bool isPanelCanBeClone(PanelMul p) => false;

        /// <summary>An error for each page whose ПоМесту is poMestu while the 5th-6th digits of its КПП are none of kpp56.</summary>
        protected void checkPoMestuKpp56(List<ErrorItem> a, string poMestu, params string[] kpp56)
        {
            foreach (var p in pages)
            {
                var kpp = p.findTextBoxByTagName("КПП") ?? p.findTextBoxById("кпп_id");
                if (p.findTextBoxValueByTagNameTrimmed("ПоМесту") == poMestu && kpp?.getText().Length == 9 && !kpp56.Contains(kpp.getText().Substring(4, 2)))
                    addError(a, kpp, "при коде места учета", poMestu, "5 и 6 символы КПП должны быть", string.Join(" или ", kpp56));
            }
        }
    }

    public class generic_nbo_reorg1 : generic_nbo_reorg
    {
        public virtual string isPanelCanBeDeleted(PanelMul pm) => null;

        /// <summary>A refusal when pm is a block with Id id and the only one of its tag on its page; otherwise null.</summary>
        protected string cantDeleteSinglePanel(string id, PanelMul pm) =>
            pm.Id == id && findPanelMulByTagname(getMainElementOfTabItemFromElement(pm), pm.TagName).Length <= 1 ? "Нельзя удалить единственный блок" : null;

        /// <summary>An error for each page that is not excluded and left empty.</summary>
        protected void checkEmptyRazdels(List<ErrorItem> a, object x)
        {
            foreach (var p in pages.Where(p => !p.Excluded && p.IsEmptyText)) addError(a, p, "Раздел не заполнен");
        }
    }

    public class generic_nbo_oktmo : generic_nbo
    {
        protected virtual string getRefContentPoMestu() => null;
        /// <summary>Called by PanelMul.procTags right after a block's element is opened.</summary>
        protected internal virtual void afterOpenTagWriting(XmlTextWriter w, UIElement ui, string tag) { }
        protected virtual void setInitialDataToChild(PanelMul c, string nameRef) { }
    }

    public class generic_nbo_oktmo_kbk : generic_nbo_oktmo
    {
        protected virtual bool deleteRazdel(PanelMul pm, TabItem ti) => false;
        protected virtual string getReorgString() => null;
        /// <summary>The attribute name to write a box under, or null for its TagName.</summary>
        protected internal virtual string processTagName(ITagableAttrib a) => null;
        protected virtual void afterChildClone(PanelMul p) { }
        protected virtual void beforeClearPanelSingle(PanelMul panelMul) { }
        protected virtual void writeExtraInfo(XmlTextWriter w) { }
    }

    public class generic_pfr : FormProcGeneric
    {
        public static object getPfrRegnomText() => "РегНомерПФР";
        public static object getPfrKodUchastka() => "КодУчасткаПФР";
    }

    public class proc2018_hierar_fl : proc2018_hierar
    {
        protected virtual List<PanelHierar> getEnumeratedHierarhs() => null;
        protected virtual SpravkaInfo getSpravkaInfo(PanelLight light) => null;
        protected virtual string getTagNameOfSpravkaRazdel() => null;
        protected virtual void setDataToSpravka(PanelLight spravka0, EmploItem ei) { }
    }
}
