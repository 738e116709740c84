using System.Collections.Generic;
using System.Windows.Controls;
using System.Xml;
using WpfFormsLib.classes;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.forms;

namespace WpfFormsRes.forms.fns.imud
{
    /// <summary>
    /// Base of the property-tax declaration (NoImud504), wired like NoImur503: the import check,
    /// loading, calculation, hints and the checks of sections 2 and 3 go to the *Imud503 hooks.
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

        protected virtual List<ImportCheckItem> checkImportingFormat503(XmlDocument doc, List<ImportCheckItem> a) => a;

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
