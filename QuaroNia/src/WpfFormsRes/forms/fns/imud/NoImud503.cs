using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using CommonWpfLib.utils;
using System.Xml;
using WpfFormsLib.classes;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.forms;

namespace WpfFormsRes.forms.fns.imud
{
    /// <summary>
    /// Base of the property-tax declaration (NoImud504, Документ/ИмущНД of NO_IMUD files, for
    /// organisations), wired like NoImur503: the import check, loading, calculation, hints and
    /// the checks of sections 2 and 3 go to the *Imud503 hooks; the fields of listIdSlashed hold
    /// two values, "first/second", in two boxes of one row.
    /// </summary>
    public class NoImud503 : generic_nbo_oktmo_kbk
    {
        private const string TAG_RAZD_2 = "РасОбДеятРФ";
        private const string TAG_RAZD_3 = "РасОБНедИО";

        /// <summary>Ids of the fields that hold two values separated by a slash.</summary>
        protected List<string> listIdSlashed = new List<string>();

        public override List<ImportCheckItem> checkImportingFormat(XmlDocument doc)
        {
            return checkImportingFormat503(doc, base.checkImportingFormat(doc));
        }

        /// <summary>The file's format version must be getVersForm().</summary>
        protected virtual List<ImportCheckItem> checkImportingFormat503(XmlDocument doc, List<ImportCheckItem> a)
        {
            if (doc.DocumentElement.GetAttribute("ВерсФорм") != getVersForm()) a.Add(new ImportCheckItem("версия формата", getVersForm()));
            return a;
        }

        protected override string getVersForm() => "5.03";

        protected override string getFilePrefix() => "NO_IMUD";

        protected override string getMainNodeName() => "ИмущНД";

        public override bool IsGoodAbonentType(Abonent a) => a.isUl() && base.IsGoodAbonentType(a);

        protected override string processAtrValue(TextBox1 tb)
        {
            if (!listIdSlashed.Contains(tb.Id)) return base.processAtrValue(tb);
            var second = getSecondTextBox1(tb);
            return second == null || second.IsEmpty ? tb.getText() : tb.getText() + "/" + second.getText();
        }

        protected override string processAtrValueBeforeSet(ITagableAttrib a, string s, object o)
        {
            if (!listIdSlashed.Contains(a.Id)) return base.processAtrValueBeforeSet(a, s, o);
            var i = s.IndexOf('/');
            if (i < 0) return s;
            getSecondTextBox1(a as TextBox1)?.setText(s.Substring(i + 1));
            return s.Substring(0, i);
        }

        /// <summary>The other text box in the grid row of t.</summary>
        private TextBox1 getSecondTextBox1(TextBox1 t)
        {
            var b = t.getFirstParentByType(typeof(Border)) as Border;
            var g = b.getFirstParentByType(typeof(Grid)) as Grid;
            return g.getMapOfRows()[Grid.GetRow(b)].OfType<Border>()
                .Select(x => (x.Child as Panel)?.Children.OfType<TextBox1>().FirstOrDefault()).FirstOrDefault(x => x != null && x != t);
        }

        public override List<ErrorItem> check()
        {
            var res = base.check();
            processRazdels(p =>
            {
                if (p.TagName == TAG_RAZD_2) checkRazd2(res, p);
                if (p.TagName == TAG_RAZD_3) checkRazd3(res, p);
            });
            return res;
        }

        protected virtual void checkRazd2(List<ErrorItem> a, PanelMul pBig) { }

        protected virtual void checkRazd3(List<ErrorItem> a, PanelMul pBig) { }

        protected override void calc1()
        {
            base.calc1();
            calcImud503();
        }

        protected virtual void calcImud503() { }

        public override void xmlLoadFromDoc(XmlDocument doc)
        {
            base.xmlLoadFromDoc(doc);
            xmlLoadFromDocImud503(doc);
        }

        protected virtual void xmlLoadFromDocImud503(XmlDocument doc) { }

        protected override void setHints(Dictionary<string, string> map)
        {
            base.setHints(map);
            setHintsImud503(map);
        }

        protected virtual void setHintsImud503(Dictionary<string, string> map) { }

        protected virtual object getHelpForTabImud503(int i, TabItem ti) => null;

        /// <summary>Clears sections 2 and 3 when the form's pages are reset.</summary>
        protected virtual void resetAndExludeRazdel2And3() { }
    }
}
