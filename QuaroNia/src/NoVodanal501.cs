/*
 * Adapts generic_nbo_reorg to the form whose XML root is ВоднНалог at version 5.01, overriding
 * hooks the base calls while loading, saving, calculating and checking. Fields listed in
 * listIdSlashed are stored as one slash-joined value but edited as two text boxes in the same grid
 * row. processAtrValue joins the pair on save, processAtrValueBeforeSet splits it on load, and
 * both find the partner box through getSecondTextBox1. calc030 totals the ПодлУпл amounts of the
 * РасчНБЗабВод panels whose КБК and ОКТМО match those around the edited box. writeSvNpInner writes
 * the НПЮЛ or НПФЛ block, and readInnFlFromNPFLnode reads back the ИННФЛ it writes.
 */
using QuaroNia;
using CommonLib.util;
using CommonWpfLib.utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Xml;
using WpfFormsLib;
using WpfFormsLib.classes;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.forms;

namespace QuaroNia
{
    public class NoVodanal501 : generic_nbo_reorg
    {

        /// <summary>
        /// Used both to split a stored value on load and to rejoin everything after the first part
        /// into the partner box.
        /// </summary>
        private const Char SLASH = '/';

        private const String ID_TB_NAL_PU1 = "НалПУ";

        protected override String getVersForm() { return "5.01"; }

        /// <summary>
        /// Takes ОКТМО from the box's nearest parent panel and КБК from the next parent, so the box
        /// must sit at least two panels deep. It then adds up matching amounts across every
        /// РасчНБЗабВод panel. For example, two matching panels holding 100 and 250 give "350".
        /// </summary>
        public String calc030(IEditableAtrib a)
        {
            TextBox1 tb = a as TextBox1;
            List<PanelMul> nodes = tb.getParentsList();
            PanelMul node0 = nodes[0];
            PanelMul node1 = nodes[1];

            List<IEditableAtrib> listidKbk = node1.getAllAtribsByTagName("КБК");
            List<IEditableAtrib> listidOktmo = node0.getAllAtribsByTagName("ОКТМО");

            String kbk1 = listidKbk[0].getText();
            String oktmo1 = listidOktmo[0].getText();

            // Without both keys no panel can be matched, so the result is an empty string rather
            // than "0".
            if (String.IsNullOrWhiteSpace(kbk1) || String.IsNullOrWhiteSpace(oktmo1))
                return "";

            // Only the first inner tab control with this id is searched.
            WpfFormsLib.classes.fake.TabControl1 tc1 = getInnerTabControls("РасчНБЗабВод")[0];
            List<PanelMul> listpm1 = tc1.getPanels(true);

            Int64 res = 0;
            foreach (PanelMul p in listpm1)
            {

                Int64 plus = getValueIfPairMatch(kbk1, oktmo1, p);
                // One matching amount that is not yet calculated stops the sum at once and returns
                // this marker instead of a partial total.
                if (plus == -1)
                    return "CALC_PASS";
                res += plus;
            }

            return res.ToString();
        }

        /// <summary>
        /// Compares the panel's trimmed КБК and ОКТМО with the given pair and sums its ПодлУпл
        /// fields only on a match. A non-matching panel contributes 0. The value -1 is reserved as
        /// the not-yet-calculated signal.
        /// </summary>
        private Int64 getValueIfPairMatch(String kbk1, String oktmo1, PanelMul p)
        {
            Int64 res = 0;
            String kbk2 = p.findTextBoxValueByTagNameTrimmed("КБК");
            String oktmo2 = p.findTextBoxValueByTagNameTrimmed("ОКТМО");

            if (kbk2 == kbk1 && oktmo2 == oktmo1)
            {
                List<IEditableAtrib> listAmounts = p.getAllAtribsByTagName("ПодлУпл");
                foreach (IEditableAtrib a in listAmounts)
                {
                    // An auto-calculated field whose calculation has not run yet makes the whole
                    // total unreliable.
                    if (a.AC && !a.Calced)
                        return -1;

                    String amnt1 = a.getText();
                    if (!String.IsNullOrWhiteSpace(amnt1))
                    {
                        Int64 amount;
                        // Amounts that do not parse as Int64 are skipped rather than reported, so
                        // "12a" adds nothing.
                        if (Int64.TryParse(amnt1, out amount))
                        {
                            res += amount;
                        }
                    }

                }
            }
            return res;

        }
        protected override string getFilePrefix() { return "NO_VODANAL"; }
        /// <summary>
        /// Panels write their own nested tags and log into sbResLog. Any other element gets the
        /// base handling.
        /// </summary>
        public override void processTags(XmlTextWriter w, UIElement ui)
        {
            if (ui is PanelMul)
            {
                PanelMul pm = ui as PanelMul;
                pm.procTags(w, this, sbResLog);
            }
            else
            {
                base.processTags(w, ui);
            }
        }
        public override void init(XmlDocument doc)
        {
            base.init(doc);
        }

        protected override String getMainNodeName() { return "ВоднНалог"; }

        public override void xmlLoadFromDoc(XmlDocument doc)
        {
            // The base load runs before xmlLoadAuto, so the automatic pass sees what the base has
            // already filled.
            base.xmlLoadFromDoc(doc);

            xmlLoadAuto(doc);
        }

        /// <summary>
        /// Mirrors the СведФЛ1/ИННФЛ element written by writeSvNpInner. It returns an empty string
        /// when the element or attribute is absent.
        /// </summary>
        protected override string readInnFlFromNPFLnode(XmlNode nodeNP)
        {
            XmlNode nodeSvfl = nodeNP.SelectSingleNode("СведФЛ1");
            if (nodeSvfl != null)
            {
                XmlAttribute atr = nodeSvfl.Attributes["ИННФЛ"];
                if (atr != null)
                    return atr.Value;
            }
            return "";
        }


        /// <summary>
        /// When abn.isUl() holds, the НПЮЛ panel writes itself whole. Otherwise the НПФЛ element is
        /// built by hand: the ФИО sub-panel's tags, then СведФЛ1 carrying ИННФЛ.
        /// </summary>
        protected override void writeSvNpInner(XmlTextWriter w)
        {
            if (abn.isUl())
            {
                String nodeNamePaired = "НПЮЛ";
                PanelMul pm1 = findFirstPanelMulById(nodeNamePaired);
                StringBuilder bldr1 = getStringBuilder();
                pm1.procTags(w, this, bldr1);
            }
            else
            {
                String nodeNamePaired = "НПФЛ";
                // The ИНН is copied from the инн_id box of the p48 panel on tab1, not from a field
                // inside the НПФЛ panel.
                PanelMul nalPlatelshik = findFirstPanelMulByTagname(tab1, "p48");
                String innNalPlatelshik = nalPlatelshik.findTextBoxById("инн_id").getText();
                
                PanelMul pm1 = findFirstPanelMulById(nodeNamePaired);
                PanelMul pm2 = pm1.findPanelByTagName("ФИО");
                start(w, nodeNamePaired);
                StringBuilder bldr1 = getStringBuilder();
                pm2.procTags(w, this, bldr1);
                w.WriteStartElement("СведФЛ1");
                w.WriteAttributeString("ИННФЛ", innNalPlatelshik);
                w.WriteEndElement();
                end(w);
                
            }
        }

        protected override String getHashtagForKbk()
        {
            return "vodanal";
        }

        protected override void loadReferences()
        {
            base.loadReferences();
        }



        /// <summary>
        /// Produces the stored form of a slashed field. For example, main "2012000" with partner
        /// "5" gives "2012000/5", and an empty partner gives just "2012000".
        /// </summary>
        private String getSecondSlashValue(TextBox1 t)
        {
            String res = "";

            TextBox1 tbSecond = getSecondTextBox1(t);
            if (!tbSecond.IsEmpty)
                res = "/" + tbSecond.getText();

            return t.getText() + res;
        }

        /// <summary>
        /// Locates t's enclosing Border, that Border's row in the nearest Grid and all elements of
        /// that row. It returns the first other TextBox1 that is the first child of a Border's
        /// panel, or null if there is none.
        /// </summary>
        private TextBox1 getSecondTextBox1(TextBox1 t)
        {
            List<Object> listparents = CommonHelper.getParentalsChain(t, true);
            Border tbor = CommonHelper.getFirstParentByType(t, typeof(Border), listparents) as Border;
            Int32 rowindex = Grid.GetRow(tbor);
            Grid grid1 = CommonHelper.getFirstParentByType(tbor, typeof(Grid)) as Grid;
            Dictionary<int, List<UIElement>> map = CommonHelper.getMapOfRows(grid1);
            // A row index absent from the grid's row map is treated as a layout error.
            if (!map.ContainsKey(rowindex))
                throw new Exception("Не найден ряд " + rowindex);

            List<UIElement> lst1 = map[rowindex];
            // Each element in the row is cast to Border, so a row holding anything else throws
            // InvalidCastException.
            foreach (Border b in lst1)
            {
                Panel p1 = b.Child as Panel;
                if (p1.Children.Count > 0 && p1.Children[0] is TextBox1)
                {
                    TextBox1 curtext = p1.Children[0] as TextBox1;
                    if (curtext != t)
                    {
                        return curtext;
                    }
                }
            }
            return null;
        }

        private Double getDoubleFromString(String s)
        {
            // A blank string counts as zero instead of reaching the parser.
            if (String.IsNullOrWhiteSpace(s))
                s = "0";
            return CommonUtils.getDouble(s);
        }

        protected override void checkPoMestu(List<ErrorItem> a)
        {
            base.checkPoMestuKpp56(a, "250", "36", "76");
        }

        public override List<ErrorItem> check()
        {
            List<ErrorItem> listErrors = base.check();
            return listErrors;
        }

        private void checkLeadZeroes(List<ErrorItem> a, TextBox1 t1)
        {
            if (t1.IsEmpty)
                return;

            String str = t1.getText();
            // Any stripped zero means a leading zero. "007" becomes "7" and is flagged, and so is
            // "0" itself, which trims to an empty string.
            String str2 = str.TrimStart('0');
            if (str.Length != str2.Length)
                base.addError(a, t1, "не должно содержать ведущих нулей");
        }

        /// <summary>
        /// Enforces both directions: the second part is allowed only when the main code is 2012000,
        /// and then it is required.
        /// </summary>
        private void checkKodNalLg(List<ErrorItem> a, TextBox1 tMain, TextBox1 tSecond)
        {
            if (!tSecond.IsEmpty)
            {
                if (tMain.getText() != "2012000")
                    base.addError(a, tSecond, "заполняется только в случае, если в первой части показателя указан код льготы 2012000");
            }

            if (tMain.getText() == "2012000")
                if (tSecond.IsEmpty)
                    base.addError(a, tSecond, "обязательно к заполнению при", tMain, "равном 2012000");
        }

        /// <summary>
        /// Skipped unless both boxes hold integers. It flags each negative value and a first value
        /// above the second, e.g. 3 against 2.
        /// </summary>
        private void checkDrob(List<ErrorItem> a, TextBox1 t1, TextBox1 t2)
        {
            if (!t1.IsInteger || !t2.IsInteger)
                return;

            Int64 i1 = Int64.Parse(t1.getText());
            Int64 i2 = Int64.Parse(t2.getText());
            if (i1 < 0)
                base.addError(a, t1, "Значение не может быть отрицательным");
            if (i2 < 0)
                base.addError(a, t2, "Значение не может быть отрицательным");

            if (i1 > i2)
            {
                base.addError(a, t1, "Значение не должно превышать", t2);
            }
        }
        /// <summary>
        /// Same comparison as checkDrob but without the negativity checks.
        /// </summary>
        private void checkNeRavno(List<ErrorItem> a, TextBox1 t1, TextBox1 t2)
        {
            if (!t1.IsInteger || !t2.IsInteger)
                return;

            Int64 i1 = Int64.Parse(t1.getText());
            Int64 i2 = Int64.Parse(t2.getText());

            if (i1 > i2)
            {
                base.addError(a, t1, "Значение не должно превышать", t2);
            }
        }

        private void calcRazd1()
        {


        }


        protected override void calc1()
        {
            base.calc1();
            calcRazd1();
        }

        /// <summary>
        /// Ids whose value is saved as "main/second" and split across two boxes of one grid row
        /// when edited.
        /// </summary>
        private List<String> listIdSlashed = new List<String> { "2КодНалЛьг", "2ДолСт", "2КодЛгПНС", "2КодЛгУмен"
            ,"3КодНалЛьг", "3ДолСт", "3КодЛгПНС", "3КоэфК", "3КодЛгУмен"
        };

        protected override String processAtrValue(TextBox1 tb)
        {
            if (listIdSlashed.Contains(tb.Id))
            {
                return getSecondSlashValue(tb);
            }
            return base.processAtrValue(tb);
        }

        /// <summary>
        /// For a slashed id, everything after the first slash goes into the partner box and the
        /// first part is returned for the main box. For example, "2012000/5/1" gives main "2012000"
        /// and partner "5/1". Without a slash the partner is left untouched.
        /// </summary>
        protected override String processAtrValueBeforeSet(ITagableAttrib a, String s, Object o)
        {
            if (listIdSlashed.Contains(a.Id))
            {
                String[] sarr = s.Split(SLASH);
                if (sarr.Length > 1)
                {
                    List<String> list1 = new List<String>(sarr);
                    TextBox1 tb2 = getSecondTextBox1(a as TextBox1);
                    list1.RemoveAt(0);
                    tb2.Text = String.Join(SLASH.ToString(), list1.ToArray());
                }
                return sarr[0];
            }

            return base.processAtrValueBeforeSet(a, s, o);
        }

        /// <summary>
        /// Narrows the reference list by requisite 2012400 for the ПНС fields and 2012500 for the
        /// Умен fields. Other boxes use the base filter.
        /// </summary>
        public override String[] filterRef(String[] sarr1, TextBox1 cbr)
        {
            if (cbr.Id == "2КодЛгПНС" || cbr.Id == "3КодЛгПНС")
            {
                return filterByRequisit(sarr1, "2012400");
            }
            else if (cbr.Id == "2КодЛгУмен" || cbr.Id == "3КодЛгУмен")
            {
                return filterByRequisit(sarr1, "2012500");
            }

            return base.filterRef(sarr1, cbr);
        }

        protected override String getRefContentPeriods()
        {
            // One period code per line, separated by CRLF, for the ordinary quarters.
            return "21 – I квартал\r\n" +
                "22 – II квартал\r\n" +
                "23 – III квартал\r\n" +
                "24 – IV квартал";
        }

        protected override String getRefContentPeriodsReorg()
        {
            return "51 – I квартал при реорганизации (ликвидации) организации\r\n" +
                "54 – II квартал при реорганизации (ликвидации) организации\r\n" +
                "55 – III квартал при реорганизации (ликвидации) организации\r\n" +
                "56 – IV квартал при реорганизации (ликвидации) организации";
        }

        protected override void setHints(Dictionary<String, String> map)
        {
            base.setHints(map);
            // Dictionary.Add throws if the base has already registered id30_40, so this key must
            // stay unique to this form.
            map.Add("id30_40", "-Пример ввода: АБВ;12345;АБВГ");
        }
    }
}
