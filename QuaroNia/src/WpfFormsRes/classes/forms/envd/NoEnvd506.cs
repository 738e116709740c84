using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using WpfFormsLib.classes;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.forms;

namespace WpfFormsRes.classes.forms.envd
{
    /// <summary>
    /// Base of the imputed-income tax declarations (NoEnvd507 and later): section 1 holds the
    /// OKTMO codes, section 2 (page 2, cloned per OKTMO) the calculations, section 3 (the page
    /// that getPanelLast gives) lines 010-040. The calculation takes section 2's tax by OKTMO,
    /// puts its total into line 010, then lines 020-040; loading, checks and writing go to the
    /// *Envd506 hooks. Its files are NO_ENVD, Документ/ЕНВД.
    /// </summary>
    public class NoEnvd506 : generic_nbo
    {
        /// <summary>Section 3, the page that getPanelLast gives.</summary>
        protected PanelMul Razdel3 => getPanelLast();

        protected virtual PanelMul getPanelLast() => getMainElementOfTabItemByIndexAsPanelMul(tab1.Items.Count - 1);

        protected override void calc1()
        {
            base.calc1();
            var sums = calcRazd2();
            if (sums.Count > 0) findTextBoxById(Razdel3, "СумНалИсчислОбщ")?.setTextIfAC(getIntegerStr(sums.Values.Sum()));
            calcLines10_40();
        }

        /// <summary>Section 2's calculated tax (сумма_исчисленного) by OKTMO, of the sections not excluded.</summary>
        protected virtual Dictionary<string, double> calcRazd2()
        {
            var map = new Dictionary<string, double>();
            processRazdels(p =>
            {
                var oktmo = findAtribValueById(p, "lblOktmo");
                if (p.Id != "oktmoChild" || p.Excluded || string.IsNullOrWhiteSpace(oktmo)) return;
                map[oktmo] = (map.TryGetValue(oktmo, out var s) ? s : 0) + findAtribValueById_dbl(p, "сумма_исчисленного");
            });
            return map;
        }

        protected virtual void calcLines10_40() { }

        public override List<ErrorItem> check()
        {
            var a = base.check();
            checkEnvd506(a);
            return a;
        }

        protected virtual void checkEnvd506(List<ErrorItem> list) { }

        public override void xmlLoadFromDoc(XmlDocument doc)
        {
            base.xmlLoadFromDoc(doc);
            xmlLoadFromDocEnvd506(doc);
        }

        /// <summary>Section 1 from СумПУВД, a copy of section 2 per РасчНалВД (with its OKTMO), section 3 from СумНалПУ.</summary>
        protected virtual void xmlLoadFromDocEnvd506(XmlDocument doc)
        {
            var nl1 = doc.DocumentElement.SelectNodes("Документ/ЕНВД/СумНалПУВД/СумПУВД");
            var li1 = xmlClonePanelsFromNodesList(getMainElementOfTabItemByIndexAsPanelMul(1).findPanelById("parentOktmoMul"), nl1);
            for (int i = 0; i < nl1.Count; i++) setValuesToPanelWithStates(li1[i], nl1[i]);
            var nl2 = doc.DocumentElement.SelectNodes("Документ/ЕНВД/СумНалПУВД/СумПУВД/РасчНалВД");
            var li2 = getClonedTabs(tab1.Items[2] as TabItem, nl2);
            for (int i = 0; i < nl2.Count; i++)
            {
                var p = getMainElementOfTabItemAsPanel(li2[i]);
                setValuesToPanelWithStates(p, nl2[i]);
                p.setValueToTextBoxById("lblOktmo", nl2[i].ParentNode.Attributes["ОКТМО"]?.Value);
            }
            setValuesToPanelWithStates(Razdel3, doc.DocumentElement.SelectSingleNode("Документ/ЕНВД/СумНалПУ"));
        }

        /// <summary>Each page is written as its block; after section 3 comes what writeSumNalPu506 adds.</summary>
        public override void processTags(XmlTextWriter w, UIElement ui)
        {
            base.processTags(w, ui);
            if (ui == Razdel3) writeSumNalPu506(w);
        }

        protected virtual void writeSumNalPu506(XmlTextWriter w) { }

        protected override string getFilePrefix() => "NO_ENVD";

        protected override string getMainNodeName() => "ЕНВД";

        public override void init(XmlDocument doc)
        {
            base.init(doc);
            setInitialExtra(getMainElementOfTabItemByIndexAsPanelMul(2));
        }

        protected virtual void setInitialExtra(PanelMul pm) { }

        /// <summary>Rounded to whole roubles, half away from zero: 10.5 gives "11".</summary>
        protected string getIntegerStr(double d) => Math.Round(d, MidpointRounding.AwayFromZero).ToString("0");

        /// <summary>The number of a section's copy for its tab header: 2 gives "(2)".</summary>
        protected string getCounteredInBrackets(int n) => "(" + n + ")";

        protected double findAtribValueById_dbl(PanelMul p, string id) => getDoubleOrZero(findAtribValueById(p, id));

        /// <summary>
        /// Line 040 when the tax is reduced by insurance payments: the reduction may not exceed
        /// half of the calculated tax (line 010), so line 040 is at least half of it.
        /// </summary>
        protected void setValueToLine40(TextBox1 line40, double sum010, double calcVal)
        {
            line40.setCustomValue(getIntegerStr(calcVal >= sum010 / 2.0 ? calcVal : Math.Round(sum010 / 2.0, 0, MidpointRounding.AwayFromZero)));
        }
    }
}
