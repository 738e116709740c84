using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml;
using WpfFormsLib.classes;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.forms;

namespace WpfFormsRes.classes.forms.envd
{
    /// <summary>
    /// Base of the imputed-income tax declarations (NoEnvd507 and later). Section 3 is the last
    /// page; the calculation fills section 2, then lines 010-040 of section 3; loading, checks
    /// and writing go to the *Envd506 hooks.
    /// </summary>
    public class NoEnvd506 : generic_nbo
    {
        /// <summary>Section 3, the page that getPanelLast gives.</summary>
        protected PanelMul Razdel3 => getPanelLast();

        protected virtual PanelMul getPanelLast() => getMainElementOfTabItemByIndexAsPanelMul(tab1.Items.Count - 1);

        protected override void calc1()
        {
            base.calc1();
            calcRazd2();
            calcLines10_40();
        }

        /// <summary>Section 2's tax bases by OKTMO.</summary>
        protected virtual Dictionary<string, double> calcRazd2() => new Dictionary<string, double>();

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

        protected virtual void xmlLoadFromDocEnvd506(XmlDocument doc) { }

        /// <summary>Section 3 is written with the tax sums of writeSumNalPu506 after its own values.</summary>
        public override void processTags(XmlTextWriter w, UIElement ui)
        {
            base.processTags(w, ui);
            if (ui == Razdel3) writeSumNalPu506(w);
        }

        protected virtual void writeSumNalPu506(XmlTextWriter w) { }

        public override void init(XmlDocument doc)
        {
            base.init(doc);
            setInitialExtra(getMainElementOfTabItemByIndexAsPanelMul(1));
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
            line40.setCustomValue(getIntegerStr(calcVal >= sum010 / 2.0 ? calcVal : Math.Round(sum010 / 2.0)));
        }
    }
}
