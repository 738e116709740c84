/*
 * Extends generic_nbo_oktmo_kbk for XML whose data node is Документ/ЗемНалНД, with version string
 * 5.03: it loads that XML into tab panels, recomputes derived amounts, validates fields and
 * reshapes attribute values on export. Loading groups СумПУ nodes by КБК plus ОКТМО/ОКАТО, clones
 * one section-1 panel per group and one section-2 tab per РасчПлатЗН child, then links matching
 * panels through a shared generated id. calc503 fills each section-2 panel's coefficient, computed
 * tax, benefit sums and payable amount, totals them into the matching section-1 panel and splits
 * the balance after advances into НалПУ1 or НалПУ2. НалПУ2 is shown positive in the form but
 * written with a leading minus, and fraction fields are split on '/' into two text boxes on load
 * and joined back on write. loadReferences must run before loading or checking, because both rely
 * on the page panels it caches.
 */
using CommonLib;
using CommonLib.utils;
using CommonWpfLib.utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using WpfFormsLib;
using WpfFormsLib.classes;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.forms;

namespace QuaroNia
{
    /// <summary>
    /// Form-specific subclass; the overrides below supply the file prefix, version string, main
    /// node name, KBK hashtag and reference texts the base form asks for, and hook into load, calc,
    /// check and attribute writing.
    /// </summary>
    class NoZemnd503 : generic_nbo_oktmo_kbk
    {
        protected override string getFilePrefix()
        {
            return "NO_ZEMND";
        }

        protected override string getVersForm()
        {
            return "5.03";
        }

        protected override string getMainNodeName()
        {
            return "ЗемНалНД";
        }

        /// <summary>
        /// Returning false tells the base form this form does not need its main tag; how the base
        /// acts on that is decided there.
        /// </summary>
        protected override bool isNeedsMainTag()
        {
            return false;
        }
        /// <summary>
        /// Pass-through override; cloning rules stay exactly those of the base form.
        /// </summary>
        protected override string isPanelCanBeCloned(PanelMul p)
        {
            return base.isPanelCanBeCloned(p);
        }
        protected override void afterRefPressed(TextBox1 cbr, Button btn, string val, string valOld, string[] sarr)
        {
            base.afterRefPressed(cbr, btn, val, valOld, sarr);
        }

        /// <summary>
        /// Tag the base form uses when looking up KBK values for this form.
        /// </summary>
        protected override string getHashtagForKbk()
        {
            return "zemnd";
        }

        
        /// <summary>
        /// Main panels of the first and second tabs, cached by loadReferences; page1 holds the
        /// section-1 panels.
        /// </summary>
        private PanelMul page0, page1;
        private PanelMul panelParent;
        /// <summary>
        /// Id of the third tab's main panel; isRazdel2Or3 and the section-2 collection in
        /// xmlLoadFromDoc503 recognise section-2 panels by this id, including clones.
        /// </summary>
        private string idRazdel2;
        /// <summary>
        /// Runs the base setup first, then caches the main panels of tabs 0, 1 and 2, so the form
        /// needs at least three tabs here. panelParent is the panel tagged СумПУ inside page1.
        /// </summary>
        protected override void loadReferences()
        {
            base.loadReferences();
            page0 = getMainElementOfTabItemByIndexAsPanelMul(0);
            page1 = getMainElementOfTabItemByIndexAsPanelMul(1);
            var razd2 = getMainElementOfTabItemByIndexAsPanelMul(2);
            idRazdel2 = razd2.Id;
            panelParent = page1.findPanelByTagName("СумПУ");
        }

        /// <summary>
        /// Returns every section-1 panel with id parentOktmoMul under page1, cloned ones included,
        /// for the checks in chec503.
        /// </summary>
        private PanelMul[] getParentPanels()
        {
            var pMul = findPanelMulById(page1, "parentOktmoMul");
            return pMul;
        }

        /// <summary>
        /// Reports a value that begins with '0', e.g. "012" trims to "12" and is flagged. A lone
        /// "0" trims to "" and is flagged too; empty boxes are skipped.
        /// </summary>
        protected virtual void checkLeadZeroes(List<ErrorItem> errs, TextBox1 t1)
        {
            if (t1.IsEmpty) return;
            string sv = t1.getText();
            string sv1 = sv.TrimStart('0');
            if (sv.Length != sv1.Length) addError(errs, t1, "не должно содержать ведущих нулей");
        }

        /// <summary>
        /// True only when the panel's id equals the id cached from the third tab; a null id is
        /// never a match.
        /// </summary>
        private bool isRazdel2Or3(PanelMul pm)
        {
            if (pm.Id != null && pm.Id == idRazdel2) return true;
            return false;
        }

        private const char SLASH = '/';
        /// <summary>
        /// Turns each string into a number: blank gives 0, "a/b" gives a divided by b (e.g. "3/4"
        /// gives 0.75), anything else goes through getDouble(false).
        /// </summary>
        private double[] getArrDouble1(string[] elems)
        {
            List<double> lst = new List<double>();
            foreach (var s in elems)
            {
                double d1 = String.IsNullOrWhiteSpace(s) ? 0 : (s.Contains("/") ? (Convert.ToDouble(s.Substring(0, s.IndexOf("/"))) / Convert.ToDouble(s.Substring(s.IndexOf("/") + 1))) : s.getDouble(false));
                lst.Add(d1);
            }
            return lst.ToArray();
        }

        /// <summary>
        /// Multiplies only the non-zero values: ["1000", "", "0.5"] gives 1000 * 0.5 = 500, a
        /// single non-zero value is returned as is, and all blank or zero gives 0 rather than 1.
        /// </summary>
        private double multiElemsInArray(string[] elems)
        {
            double ret = 1;
            List<double> lstTemp = new List<double>();
            var d1 = getArrDouble1(elems);
            foreach (var d in d1) if (d != 0.0) { lstTemp.Add(d); }
            double[] arr = lstTemp.ToArray();
            if (arr.Length == 0)
            {
                ret = 0;
            }
            else if (arr.Length == 1)
            {
                ret = arr[0];
            }
            else if (arr.Length > 1)
            {
                foreach (var elem in arr)
                {
                    ret *= elem;
                }
            }
            return ret;
        }

        /// <summary>
        /// Clears the first section found with the given id, marks it excluded and blanks its OKTMO
        /// header; it throws when no section has that id.
        /// </summary>
        private void resetAndExclude(string id)
        {
            var pms = getRazdelsById(id);
            if (pms.Length == 0) throw new Exception("Не найден раздел с id=" + id);
            pms[0].clearTextBoxes();
            pms[0].Excluded = true;
            updateHeaderWithOktmo(pms[0], "");
        }
        /// <summary>
        /// Загружает валидный XML-документ в текущую форму
        /// </summary>
        /// <param name="doc">Корректный XML-документ соответствующий форме текущей формы</param>
        public override void xmlLoadFromDoc(XmlDocument doc)
        {
            // The base load runs first, then the form-specific pass refills and clones the panels
            // from the same document.
            base.xmlLoadFromDoc(doc);
            xmlLoadFromDoc503(doc);
        }

        public override void init(XmlDocument doc)
        {
            base.init(doc);
        }

        /// <summary>
        /// Builds the grouping key "КБК_code" for a СумПУ node. ОКАТО wins when both ОКАТО and
        /// ОКТМО are present, e.g. КБК "182" with ОКТМО "45" gives "182_45". With neither attribute
        /// present it returns null and the caller skips the node.
        /// </summary>
        private string getKbkOktmo(XmlNode nn)
        {
            var an1 = nn.Attributes["ОКТМО"];
            var an2 = nn.Attributes["ОКАТО"];
            var an3 = nn.Attributes["КБК"];
            if (an1 == null && an2 == null) return null;
            var aoko1 = an2 == null ? an1 : an2;
            string s = an3.Value + "_" + aoko1.Value;
            return s;
        }

        /// <summary>
        /// Holds one СумПУ group: the node whose attributes fill the section-1 panel and all
        /// РасчПлатЗН children gathered for that group.
        /// </summary>
        class SumPu
        {
            private XmlNode nMain;

            public XmlNode getNode()
            {
                return nMain;
            }

            internal void setMainNode(XmlNode n)
            {
                nMain = n;
            }

            internal void addChildNode(XmlNode n1)
            {
                childs.Add(n1);
            }

            private List<XmlNode> childs = new List<XmlNode>();

            internal IEnumerable<XmlNode> getChilds()
            {
                return childs;
            }
        }

        /// <summary>
        /// Groups СумПУ nodes by getKbkOktmo key. When two nodes share a key, the later node
        /// becomes the group's main node while the РасчПлатЗН children of both are kept in the one
        /// group.
        /// </summary>
        private List<SumPu> getSumPu(XmlNodeList listRazdel_1)
        {
            List<SumPu> sup = new List<SumPu>();
            Dictionary<string, SumPu> dic = new Dictionary<string, SumPu>();
            foreach (XmlNode nn in listRazdel_1)
            {
                string s = getKbkOktmo(nn);
                if (s == null)
                {
                    continue;
                }

                SumPu sp;
                if (dic.ContainsKey(s))
                {
                    sp = dic[s];
                }
                else
                {
                    sp = new SumPu(); dic.Add(s, sp);
                }

                sp.setMainNode(nn);

                var lst = nn.SelectNodes("РасчПлатЗН");
                foreach (XmlNode n2 in lst) sp.addChildNode(n2);
            }

            foreach (KeyValuePair<string, SumPu> kvp in dic)
            {
                sup.Add(kvp.Value);
            }

            return sup;
        }

        /// <summary>
        /// Keeps the given tab first and adds lst.Count - 1 clones of it, each inserted at position
        /// 1. An empty or one-item list adds no clone.
        /// </summary>
        protected List<TabItem> getClonedTabsLocal(TabItem ti2, List<XmlNode> lst)
        {
            List<TabItem> lt = new List<TabItem>();

            lt.Add(ti2);  // 0

            for (int i = 1; i < lst.Count; i++)
            {
                var tx1 = clonePageByTabItem(ti2, false, true);
                lt.Insert(1, tx1);
            }

            return lt;
        }

        virtual public void xmlLoadFromDoc503(XmlDocument doc)
        {
            // Path is relative to the root element, so the root must contain Документ/ЗемНалНД.
            var nodeZemND = doc.DocumentElement.SelectSingleNode("Документ/ЗемНалНД");
            var r1 = nodeZemND.SelectNodes("СумПУ");
            var sumPuList = getSumPu(r1);
            PanelMul p0 = getMainElementOfTabItemByIndexAsPanelMul(1);
            PanelMul pRazd2 = getMainElementOfTabItemByIndexAsPanelMul(2);

            PanelMul p1 = p0.findPanelById("parentOktmoMul");

            // With no usable СумПУ group nothing below runs, so the panels keep only what the base
            // load set.
            if (sumPuList.Count == 0) return;


            page1.setValuesFromAtribs(nodeZemND);

            // Panel i is filled from group i, so the clone count must equal the group count.
            var pm1 = clonePanelsOfRazdel1(p1, sumPuList);

            foreach (var nMain in sumPuList)
            {
                XmlNode n = nMain.getNode();
                var p = pm1[sumPuList.IndexOf(nMain)];
                // The position of the group in sumPuList picks its panel; the same index is used
                // for every panel call in this loop.
                p.setValsWithStates(n, setValueAndStateToAtrib);

                TextBox1 tbOktmo = p.findTextBoxByTagName("ОКТМО");
                var atrOktmo = n.Attributes["ОКТМО"];
                var atrOkato = n.Attributes["ОКАТО"];
                // A node carrying only ОКАТО still fills the ОКТМО text box from the ОКАТО
                // attribute.
                if (atrOktmo == null && atrOkato != null)
                {
                    tbOktmo.parseNode(n, "ОКАТО");
                }

                XmlAttribute aa2 = n.Attributes["НалПУ2"];
                if (aa2 != null)
                {
                    // The minus sign is stripped in the XML node itself before the values are
                    // copied, so the form shows НалПУ2 as a positive amount.
                    aa2.Value = aa2.Value.TrimStart(new[] { '-' });
                }

                pm1[sumPuList.IndexOf(nMain)].setValuesFromAtribs(n);

                // Both amount boxes are blanked before НалПУ is split, so a value left from the
                // attribute copy does not remain in the box that should stay empty.
                setCustomValuesToForm(pm1[sumPuList.IndexOf(nMain)], "НалПУ1", "");
                setCustomValuesToForm(pm1[sumPuList.IndexOf(nMain)], "НалПУ2", "");

                aa2 = n.Attributes["НалПУ"];
                // The sign of НалПУ selects the box: "-600" puts "600" in НалПУ2, "600" puts "600"
                // in НалПУ1.
                if (aa2 != null)
                {
                    if (aa2.Value.StartsWith("-"))
                    {
                        pm1[sumPuList.IndexOf(nMain)].setValueToTextBoxById("НалПУ2", aa2.Value.TrimStart(new[] { '-' }));
                    }
                    else
                        pm1[sumPuList.IndexOf(nMain)].setValueToTextBoxById("НалПУ1", aa2.Value);
                }
            }

            // All РасчПлатЗН children of all groups in one list; each one gets its own section-2
            // tab.
            List<XmlNode> lst1 = new List<XmlNode>();
            foreach (var nm in sumPuList) lst1.AddRange(nm.getChilds());
            var ti2 = tab1.Items[2] as TabItem;
            getClonedTabsLocal(ti2, lst1);

            List<PanelMul> panelsRazd2 = new List<PanelMul>();

            // Collects every section-2 panel, original and clones, by the id of the third tab's
            // panel and marks each clonable.
            processRazdels(p => // заполнение  panelsRazd2
            {
                if (p.Id != null && p.Id == pRazd2.Id) { p.IsClonable = true; panelsRazd2.Add(p); }
            });

            // Panel i takes child i; a panel without a matching child gets null, which
            // xmlRazdel2Or3 ignores.
            for (var i1 = 0; i1 < panelsRazd2.Count(); i1++)
            {
                xmlRazdel2Or3(lst1.ElementAtOrDefault(i1), panelsRazd2[i1]);
            }

            // связываем разделы 1 и 2
            var pMul = findPanelMulById(p0, "parentOktmoMul");

            // Each section-1 panel gets a fresh GUID, and every section-2 panel whose OKTMO and
            // KBK labels equal the panel's tbOktmo1 and tbKbk gets the same GUID as Ref, with its
            // header updated to show the pair. Panels with a blank OKTMO or KBK are not linked.
            foreach (var p in pMul)
            {
                string idGenerated = Guid.NewGuid().ToString();
                var s_Oktmo = p.findTextBoxValueTrimmed("tbOktmo1");
                var s_Kbk = p.findTextBoxValueTrimmed("tbKbk");
                if (String.IsNullOrWhiteSpace(s_Oktmo) || String.IsNullOrWhiteSpace(s_Kbk)) continue;


                foreach (PanelMul p22 in panelsRazd2)
                {
                    var s1 = p22.findTextBoxValueTrimmed("lblOktmo");
                    var s2 = p22.findTextBoxValueTrimmed("lbl_kbk");
                    if (String.IsNullOrWhiteSpace(s1) || String.IsNullOrWhiteSpace(s2)) continue;
                    if (s1 == s_Oktmo && s2 == s_Kbk)
                    {
                        p22.Ref = idGenerated;
                        p.NameRef = idGenerated;
                        var s = getJoined(s_Oktmo, s_Kbk);
                        updateHeaderWithOktmo(p22, s);
                    }
                }
            }

            // Tab numbering is refreshed after all clones are inserted and linked.
            updateTabsNumbers();
        }

        /// <summary>
        /// Returns the given panel first plus sumPuList.Count - 1 pure clones, so the list lines up
        /// index by index with sumPuList.
        /// </summary>
        private List<PanelMul> clonePanelsOfRazdel1(PanelMul pm, List<SumPu> sumPuList)
        {
            List<PanelMul> lp = new List<PanelMul>();
            lp.Add(pm);
            for (int a1 = 1; a1 < sumPuList.Count; a1++)
            {
                var p = clonePanelPure(pm);
                lp.Add(p);
            }
            return lp;
        }
        /// <summary>
        /// Fills one section-2 panel from a РасчПлатЗН node. OKTMO (or ОКАТО when ОКТМО is blank)
        /// and КБК are read from the parent СумПУ node into lblOktmo and lbl_kbk, which the linking
        /// loop in xmlLoadFromDoc503 later compares.
        /// </summary>
        private void xmlRazdel2Or3(XmlNode n2, PanelMul p2)
        {
            if (n2 == null) return;
            var nRaz1 = n2.ParentNode;
            var atOktmo = XmlUtils.ReadAttr(nRaz1, "ОКТМО");
            if (String.IsNullOrWhiteSpace(atOktmo)) atOktmo = XmlUtils.ReadAttr(nRaz1, "ОКАТО");
            if (!String.IsNullOrWhiteSpace(atOktmo)) p2.setValueToTextBoxById("lblOktmo", atOktmo);
            var atKbk = XmlUtils.ReadAttr(nRaz1, "КБК");
            if (!String.IsNullOrWhiteSpace(atKbk)) p2.setValueToTextBoxById("lbl_kbk", atKbk);
            p2.setValsWithStates(n2, setValueAndStateToAtrib);
            // ОпрНалБаза and СумНалИсчисл are looked up without a null check, so the node and the
            // panel must both exist; the benefit sub-nodes below are optional and are filled only
            // when present.
            var nOpr = n2.SelectSingleNode("ОпрНалБаза");
            var pOpr = p2.findPanelByTagName("ОпрНалБаза");
            pOpr.setValsWithStates(nOpr, setValueAndStateToAtrib);

            var nL1 = nOpr.SelectSingleNode("Льгот387_2Сум");
            if (nL1 != null)
            {
                var p1 = pOpr.findPanelByTagName("Льгот387_2Сум");
                p1.setValsWithStates(nL1, setValueAndStateToAtrib);
            }

            var nL2 = nOpr.SelectSingleNode("Льгот391_5");
            if (nL2 != null)
            {
                var p1 = pOpr.findPanelByTagName("Льгот391_5");
                setValsIfPanelExist(p1, nL2);
            }

            var nL3 = nOpr.SelectSingleNode("Льгот387_2Пл"); // известен факт, когда p1 возвращает null
            if (nL3 != null)
            {
                var p1 = pOpr.findPanelByTagName("Льгот387_2Пл");
                setValsIfPanelExist(p1, nL3);
            }

            var nRN = n2.SelectSingleNode("СумНалИсчисл");
            var pRN = p2.findPanelByTagName("СумНалИсчисл");
            pRN.setValsWithStates(nRN, setValueAndStateToAtrib);

            var nL4 = nRN.SelectSingleNode("Льгот387_2Осв");
            if (nL4 != null)
            {
                var p1 = pRN.findPanelByTagName("Льгот387_2Осв");
                p1.setValsWithStates(nL4, setValueAndStateToAtrib);
            }

            var nL5 = nRN.SelectSingleNode("Льгот395");
            if (nL5 != null)
            {
                var p1 = pRN.findPanelByTagName("Льгот395");
                p1.setValsWithStates(nL5, setValueAndStateToAtrib);
            }

            var nL6 = nRN.SelectSingleNode("Льгот387_2УмСум");
            if (nL6 != null)
            {
                var p1 = pRN.findPanelByTagName("Льгот387_2УмСум");
                p1.setValsWithStates(nL6, setValueAndStateToAtrib);
            }

            // The three benefit panels below are filled only when the form has a panel with that
            // tag.
            var nL7 = nRN.SelectSingleNode("Льгот387_2СнСтав");
            if (nL7 != null)
            {
                var p1 = pRN.findPanelByTagName("Льгот387_2СнСтав");
                if (p1 != null)
                {
                    p1.setValsWithStates(nL7, setValueAndStateToAtrib);
                }
            }
            var nL8 = nRN.SelectSingleNode("ЛьготСнСтав");
            if (nL8 != null)
            {
                var p1 = pRN.findPanelByTagName("ЛьготСнСтав");
                if (p1 != null)
                {
                    p1.setValsWithStates(nL8, setValueAndStateToAtrib);
                }
            }
            var nL9 = nRN.SelectSingleNode("Льгот387_2СнСт");
            if (nL9 != null)
            {
                var p1 = pRN.findPanelByTagName("Льгот387_2СнСт");
                if (p1 != null)
                {
                    p1.setValsWithStates(nL9, setValueAndStateToAtrib);
                }
            }
            // A filled panel is re-included in case it had been excluded before.
            p2.Excluded = false;
        }

        /// <summary>
        /// Lets a node be skipped when the form has no panel with the matching tag.
        /// </summary>
        private void setValsIfPanelExist(PanelMul pNal, XmlNode nNal)
        {
            if (pNal == null) return;
            pNal.setValsWithStates(nNal, setValueAndStateToAtrib);
        }

        public override List<ErrorItem> check()
        {
            // Base checks run first; chec503 appends the form-specific errors to the same list.
            List<ErrorItem> errs = base.check();
            chec503(errs);
            return errs;
        }

        virtual public void chec503(List<ErrorItem> errs)
        {
            PanelMul[] pDoc = findPanelMulByTagname("Документ");
            foreach (PanelMul pm in pDoc)
            {
                TextBox1 tb6 = pm.findTextBoxById("ПоМесту");
                TextBox1 tb7 = page1.findTextBoxById("НаимСРП");
                // НаимСРП on page1 is required when ПоМесту in any Документ panel is 250 or 251.
                if ((tb6.Text == "250" || tb6.Text == "251") && String.IsNullOrWhiteSpace(tb7.Text))
                {
                    addError(errs, tb7, "Элемент обязателен при ПоМесту = 250 | 251");
                }
            }

            var pMul = getParentPanels();
            var cMuls = findPanelMulById("oktmoChild");


            // For each section-1 panel, НалПУ1 may not be negative and НалПУ2 may not be "0" or
            // negative. Exactly one of the two must be filled: both empty and both filled each
            // raise an error.
            foreach (PanelMul p in pMul)
                {
                    TextBox1 tb8 = p.findTextBoxById(ID_TB_NAL_PU1);
                    TextBox1 tb9 = p.findTextBoxById(ID_TB_NAL_PU2);
                    string s3 = "Поле должно быть пустым, или содержать положительное число";
                    if (tb8.getText().StartsWith("-")) addError(errs, tb8, s3);
                    if (tb9.getText() == "0" || tb9.getText().StartsWith("-"))
                        addError(errs, tb9, s3);
                    if (tb8.IsEmpty && tb9.IsEmpty)
                        addError(errs, tb8, "Должна быть указана или сумма налога или сумма налога к уменьшению");
                    if (!tb8.IsEmpty && !tb9.IsEmpty)
                        addError(errs, tb9, "Нельзя одновременно указать сумму налога и сумму налога к уменьшению");
                }

            // Checks every section-2 panel, clones included, found by the id oktmoChild.
            foreach (PanelMul pmc in cMuls)
            {
                TextBox1 tb11 = pmc.findTextBoxById("КодНалЛьгот");
                TextBox1 tb12 = pmc.findTextBoxById("КодНалЛьгот1");
                TextBox1 tb1_2 = pmc.findTextBoxById("КодНалЛьгот2");
                TextBox1 tb1_3 = pmc.findTextBoxById("КодНалЛьгот3");
                TextBox1 tb1_4 = pmc.findTextBoxById("КодНалЛьгот4");
                TextBox1 tb1_5 = pmc.findTextBoxById("КодНалЛьгот5");
                TextBox1 tb1_6 = pmc.findTextBoxById("КодНалЛьгот6");

                TextBox1 ts = pmc.findTextBoxById("attr");
                TextBox1 ts2 = pmc.findTextBoxById("attr2");
                TextBox1 ts3 = pmc.findTextBoxById("attr3");
                TextBox1 ts5 = pmc.findTextBoxById("attr5");
                TextBox1 ts6 = pmc.findTextBoxById("attr6");
                TextBox1 ts10 = pmc.findTextBoxById("attr10");
                TextBox1 ts11 = pmc.findTextBoxById("attr11");

                TextBox1 tb13 = pmc.findTextBoxById("СумЛьг1");
                TextBox1 tb13_2 = pmc.findTextBoxById("СумЛьг2");
                TextBox1 tb13_3 = pmc.findTextBoxById("СумЛьг3");
                TextBox1 tb13_4 = pmc.findTextBoxById("СумЛьг4");
                TextBox1 tbLgot = pmc.findTextBoxById("СумНеОбл");
                TextBox1 tbLgot2 = pmc.findTextBoxById("СумНеОбл1");
                TextBox1 tb14 = pmc.findTextBoxById("ДоляПлЗУ");
                TextBox1 tb15 = pmc.findTextBoxById("ДоляЗУ");
                TextBox1 tb16 = pmc.findTextBoxById("КолМесВлЗУ");
                TextBox1 tb17 = pmc.findTextBoxById("Кв");
                string s3 = "Поле должно содержать положительное число";
                // ДоляЗУ pairs with attr10 and ДоляПлЗУ with attr11 as numerator and denominator:
                // filling either side requires the other side to be filled and not negative.
                if (tb15.getText().StartsWith("-")) addError(errs, tb15, s3);
                if (tb15.getText() != "" && (ts10.getText() == "" || ts10.getText().StartsWith("-"))) addError(errs, ts10, s3);
                if (ts10.getText() != "" && (tb15.getText() == "" || tb15.getText().StartsWith("-"))) addError(errs, tb15, s3);
                if (ts11.getText() != "" && (tb14.getText() == "" || tb14.getText().StartsWith("-"))) addError(errs, tb14, s3);
                if (tb14.getText().StartsWith("-")) addError(errs, tb14, s3);
                if (tb14.getText() != "" && (ts11.getText() == "" || ts11.getText().StartsWith("-"))) addError(errs, ts11, s3);
            

                string s4 = "Поле обязательно для заполнения, если заполнен Код льготы";
                // Each benefit code is paired with its amount field and, for most codes, with its
                // attr field through addErrorBothMustBe.
                addErrorBothMustBe(errs, tb11, tbLgot);
                addErrorBothMustBe(errs, tb1_2, tb14);
                addErrorBothMustBe(errs, tb12, tbLgot2);
                addErrorBothMustBe(errs, tb1_3, tb13);
                addErrorBothMustBe(errs, tb1_4, tb13_2);
                addErrorBothMustBe(errs, tb1_5, tb13_3);
                addErrorBothMustBe(errs, tb1_6, tb13_4);
                addErrorBothMustBe(errs, tb11, ts);
                addErrorBothMustBe(errs, tb1_2, ts2);
                addErrorBothMustBe(errs, tb1_3, ts3);
                addErrorBothMustBe(errs, tb1_5, ts5);
                addErrorBothMustBe(errs, tb1_6, ts6);

                // Кв must equal months of ownership divided by 12, rounded to four places away
                // from zero, compared as text through getStringFromDouble: 7 months gives 0.5833.
                if (!String.IsNullOrWhiteSpace(tb16.Text))
                {
                    double s = Convert.ToDouble(tb16.Text);
                    if (tb17.getText() != getStringFromDouble(Math.Round(s / 12, 4, MidpointRounding.AwayFromZero))) addError(errs, tb17, "Коэффициент Кв должен быть равен количеству полных месяцев владения земельным участком поделенному на 12");
                }
                // These code values make the matching attr field mandatory, reported with the s4
                // message.
                if (tb11.Text == "3022100" && String.IsNullOrWhiteSpace(ts.Text)) { addError(errs, ts, s4); }
                if (tb1_2.Text == "3022300" && String.IsNullOrWhiteSpace(ts2.Text)) { addError(errs, ts2, s4); }
                if (tb1_3.Text == "3022400" && String.IsNullOrWhiteSpace(ts3.Text)) { addError(errs, ts3, s4); }
                if (tb1_5.Text == "3022200" && String.IsNullOrWhiteSpace(ts5.Text)) { addError(errs, ts5, s4); }
                if (tb1_6.Text == "3022500" && String.IsNullOrWhiteSpace(ts6.Text)) { addError(errs, ts6, s4); }

                checkLeadZeroes(errs, tb14); checkLeadZeroes(errs, ts10); checkLeadZeroes(errs, tb15); checkLeadZeroes(errs, ts11);
                // A numerator larger than its denominator is rejected, e.g. 3 over 2; equal values
                // such as 2 over 2 pass.
                if (!tb15.IsEmpty && !ts10.IsEmpty)
                {
                    if (tb15.Text.getDouble(false) > ts10.Text.getDouble(false))
                    {
                        addError(errs, tb15, "Нельзя указывать неправильную дробь!");
                    }
                }
                if (!tb14.IsEmpty && !ts11.IsEmpty)
                {
                    if (tb14.Text.getDouble(false) > ts11.Text.getDouble(false))
                    {
                        addError(errs, tb14, "Нельзя указывать неправильную дробь!");
                    }
                }

                // An excluded section-2 panel may not be exported, so it is reported as an error.
                if (pmc.Excluded)
                {
                    addError(errs, pmc, "Нельзя выгрузить отключенный Раздел 2");
                }
            }
        }

        /// <summary>
        /// Ids of fields whose XML value is "numerator/denominator" while the form keeps the two
        /// parts in neighbouring text boxes of one grid row.
        /// </summary>
        private List<string> listIdSlashed = new List<string>()
        {
            "КодНалЛьгот", "КодНалЛьгот2", "КодНалЛьгот3", "КодНалЛьгот5", "КодНалЛьгот6", "ДоляПлЗУ", "ДоляЗУ"
        };

        /// <summary>
        /// Joins this box and its neighbour: "1" and "3" give "1/3"; an empty neighbour gives just
        /// "1".
        /// </summary>
        private string getSecondSlashValue(TextBox1 t)
        {
            string s = "";
            TextBox1 t1 = getSecondTextBox1(t);
            if (!t1.IsEmpty) s = "/" + t1.getText();
            return t.getText() + s;
        }

        /// <summary>
        /// Finds the other text box in the same grid row: it takes the Border around t, its row
        /// number and the Grid holding it, then returns the first TextBox1 in that row other than
        /// t. Throws when the row is not mapped, returns null when no other box is found, and
        /// expects every element in the row to be a Border.
        /// </summary>
        private TextBox1 getSecondTextBox1(TextBox1 t)
        {
            List<object> chain = CommonHelper.getParentalsChain(t, true);
            var border = CommonHelper.getFirstParentByType(t, typeof(Border),chain) as Border;
            var n = Grid.GetRow(border);
            var containerGrid = CommonHelper.getFirstParentByType(border, typeof(Grid)) as Grid;
            var mapRows = CommonHelper.getMapOfRows(containerGrid);
            if (!mapRows.ContainsKey(n)) throw new Exception("Не найден ряд " + n);
            List<UIElement> lstElems = mapRows[n];
            foreach (var element in lstElems)
            {
                var containerPanel = (element as Border).Child as Panel;
                if (containerPanel.Children.Count > 0 && containerPanel.Children[0] is TextBox1)
                {
                    var t1 = containerPanel.Children[0] as TextBox1;
                    if (t1 != t)
                    {
                        return t1;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// On load a slashed value such as "1/3" is split: "3" goes to the neighbouring box and "1"
        /// is returned for this box. A value without '/' is returned unchanged; parts after a
        /// second '/' are dropped.
        /// </summary>
        protected override string processAtrValueBeforeSet(ITagableAttrib a, string s, object o)
        {
            if (listIdSlashed.Contains(a.Id))
            {
                string[] ar = s.Split(SLASH);
                if (ar.Length > 1)
                {
                    TextBox1 tbb = getSecondTextBox1(a as TextBox1);
                    tbb.Text = ar[1];
                }
                return ar[0];
            }
            return base.processAtrValueBeforeSet(a, s, o);
        }

        /// <summary>
        /// Same conversion as the string overload, but reads the text from each element, which must
        /// be an ITagableAttrib.
        /// </summary>
        private double[] getArrDouble1(IElement[] elems)
        {
            List<double> lst = new List<double>();
            foreach (ITagableAttrib tb7 in elems)
            {
                string s = tb7.getText();
                double d1 = String.IsNullOrWhiteSpace(s) ? 0 : (s.Contains("/") ? (Convert.ToDouble(s.Substring(0, s.IndexOf("/"))) / Convert.ToDouble(s.Substring(s.IndexOf("/") + 1))) : s.getDouble(false));
                lst.Add(d1);
            }
            return lst.ToArray();
        }

        private double multiElemsInArray(IElement[] elems)
        {
            double ret = 1;
            List<double> lstTemp = new List<double>();
            double[] d1 = getArrDouble1(elems);
            foreach (double d in d1) if (d != 0.0) { lstTemp.Add(d); }
            double[] arr = lstTemp.ToArray();
            if (arr.Length == 0) { ret = 0; } // элементы нулевые. например, когда плательщик ОСВОБОЖДЕН от налога
            else if (arr.Length == 1) { ret = arr[0]; } // элементы ненулевые, но среди них только 1 ненулевой.
            else if (arr.Length > 1)// элементы ненулевые и среди них более одного ненулевого
            {
                foreach (var elem in arr)
                {
                    ret = ret * elem;
                }
            }
            return ret;
        }

        /// <summary>
        /// Export counterpart of processAtrValueBeforeSet: НалПУ2 gets its minus sign back and
        /// slashed fields are joined with their neighbour; other fields use the base processing.
        /// </summary>
        protected override string processAtrValue(TextBox1 tb)
        {
            if (tb.Id == "НалПУ2")
            {
                return minusNalPu(tb);
            }
            else if (listIdSlashed.Contains(tb.Id)) return getSecondSlashValue(tb);
            return base.processAtrValue(tb);
        }

        /// <summary>
        /// A filled box "500" is exported as "-500"; an empty one goes through the base processing.
        /// </summary>
        virtual protected string minusNalPu(TextBox1 tb)
        {
            if (tb.IsEmpty)
                return base.processAtrValue(tb);
            string s = tb.getText();

            return "-" + s;
        }

        /// <summary>
        /// Only СумПУ elements get the extra НалПУ value, written right after the opening tag.
        /// </summary>
        protected override void afterOpenTagWriting(XmlTextWriter w, UIElement ui, string tag)
        {
            base.afterOpenTagWriting(w, ui, tag);
            if (tag == "СумПУ")
            {
                writeNalPu(w, ui);
            }
        }

        /// <summary>
        /// Writes НалПУ1 when it is filled, otherwise НалПУ2 (negated by processAtrValue), so one
        /// of the two values is written for each СумПУ panel.
        /// </summary>
        virtual protected void writeNalPu(XmlTextWriter w, UIElement ui)
        {
            PanelMul pm = ui as PanelMul;
            TextBox1 tb8 = pm.findTextBoxById("НалПУ1");
            TextBox1 tb9 = pm.findTextBoxById("НалПУ2");

            if (tb8.IsEmpty)
            {
                writeTagableAttrib(w, tb9);
            }
            else writeTagableAttrib(w, tb8);
        }

        /// <summary>
        /// Virtual ids of the two amount boxes used by the checks in chec503.
        /// </summary>
        virtual public string ID_TB_NAL_PU1
        {
            get { return "НалПУ1"; }
        }

        virtual public string ID_TB_NAL_PU2
        {
            get { return "НалПУ2"; }
        }

        protected override void calc1()
        {
            // Base calculations run first; calc503 then derives this form's amounts.
            base.calc1();
            calc503();
        }

        /// <summary>
        /// Section 2 is computed first so that each section-1 panel can sum the payable amounts its
        /// matching section-2 panels have just received.
        /// </summary>
        virtual protected void calc503()
        {
            PanelMul pRazd1 = findFirstPanelMulById("razdel1");
            PanelMul[] pArr1 = findPanelMulById(pRazd1, "parentOktmoMul");
            PanelMul[] pArr2 = findPanelMulById("oktmoChild");
            for (int a = 0; a < pArr2.Length; a++)
            {
                TextBox1 tb1_4 = pArr2[a].findTextBoxById("КолМесЛьгот");
                double d1 = tb1_4.Text.getDouble(true);

                TextBox1 tb13 = pArr2[a].findTextBoxById("Кл");
                TextBox1 tb14 = pArr2[a].findTextBoxById("НомКадастрЗУ");
                TextBox1 tb17 = pArr2[a].findTextBoxById("КолМесВлЗУ");
                double d2 = tb17.Text.getDouble(true);
                double t = 0;
                // Кл is 1 when no benefit months are given. Otherwise it is the remaining months
                // over 12, rounded to four places: 12 owned and 3 benefit months give 9 / 12 =
                // 0.75. When benefit months exceed owned months, Кл stays 0.
                if (tb1_4.Text == "0" || tb1_4.IsEmpty)
                {
                    t = 1;
                }
                else
                if (d2 - d1 >= 0)
                {
                    t = Math.Round((d2 - d1) / 12, 4, MidpointRounding.AwayFromZero);
                }

                setCustomValuesToForm(pArr2[a], "Кл", getStringFromDouble(t));


                // Computed tax is the product of the non-zero НалБаза, НалСтав and Кв values
                // divided by 100 and rounded to a whole number: 1,000,000 × 0.3 × 1 / 100 = 3000.
                // ПерСтр "1" doubles the result and "2" multiplies it by four.
                string[] a1 = new string[] { findTextBoxById(pArr2[a], "НалБаза").Text, findTextBoxById(pArr2[a], "НалСтав").Text, findTextBoxById(pArr2[a], "Кв").Text };

                // Кл is read back from the form after it was set above, so the benefit sums use
                // the value the form now holds.
                double a2 = findTextBoxById(pArr2[a], "Кл").Text.getDouble(true);
                double nalogRn = Math.Round(multiElemsInArray(a1) / 100, 0, MidpointRounding.AwayFromZero);
                if (findTextBoxById(pArr2[a], "ПерСтр").Text == "1")
                {
                    nalogRn = Math.Round(multiElemsInArray(a1) / 100 * 2, 0, MidpointRounding.AwayFromZero);
                }
                else if (findTextBoxById(pArr2[a], "ПерСтр").Text == "2")
                {
                    nalogRn = Math.Round(multiElemsInArray(a1) / 100 * 4, 0, MidpointRounding.AwayFromZero);
                }
                
                setCustomValuesToForm(pArr2[a], "СумНалИсчисл", getStringFromDouble(nalogRn));

                TextBox1 tb17a = pArr2[a].findTextBoxById("КодНалЛьгот3");
                TextBox1 tb27 = pArr2[a].findTextBoxById("КодНалЛьгот4");
                // With a code in КодНалЛьгот3 or КодНалЛьгот4, the benefit is the tax share not
                // covered by Кл: 3000 × (1 - 0.75) = 750.
                if (!String.IsNullOrWhiteSpace(tb17a.Text))
                {
                    double nalLgot1 = Math.Round((nalogRn) * (1 - a2), 0, MidpointRounding.AwayFromZero);
                    setCustomValuesToForm(pArr2[a], "СумЛьг1", getStringFromDouble(nalLgot1));
                }

                if (!String.IsNullOrWhiteSpace(tb27.Text))
                {
                    double nalLgot2 = Math.Round((nalogRn) * (1 - a2), 0, MidpointRounding.AwayFromZero);
                    setCustomValuesToForm(pArr2[a], "СумЛьг2", getStringFromDouble(nalLgot2));
                }

                double d3 = findTextBoxById(pArr2[a], "СумЛьг1").Text.getDouble(true);
                double d4 = findTextBoxById(pArr2[a], "СумЛьг2").Text.getDouble(true);
                double d5 = findTextBoxById(pArr2[a], "СумЛьг3").Text.getDouble(true);
                double d6 = findTextBoxById(pArr2[a], "СумЛьг4").Text.getDouble(true);

                // Payable amount is computed tax minus the four benefit sums, floored at 0 so it
                // never goes negative.
                double d7 = d3 + d4 + d5 + d6;
                double d8 = nalogRn - d7;
                if (d8 > 0)
                {
                    setCustomValuesToForm(pArr2[a], "СумНалУплат", getStringFromDouble(d8));
                }
                else
                {
                    setCustomValuesToForm(pArr2[a], "СумНалУплат", "0");
                }
            }

            for (int i = 0; i < pArr1.Length; i++)
            {
                List<TextBox1> tbx = new List<TextBox1>();
                TextBox1 tb1_1 = findTextBoxById(pArr1[i], "tbOktmo1");
                TextBox1 tb_kbk = findTextBoxById(pArr1[i], "tbKbk");

                TextBox1 tb16 = findTextBoxById(pArr1[i], "НалИсчисл");

                TextBox1 tbNalPu1 = pArr1[i].findTextBoxById("НалПУ1");
                TextBox1 tbNalPu2 = pArr1[i].findTextBoxById("НалПУ2");

                TextBox1 tbNalPuKv1 = pArr1[i].findTextBoxById("АвПУКв1");
                TextBox1 tbNalPuKv2 = pArr1[i].findTextBoxById("АвПУКв2");
                TextBox1 tbNalPuKv3 = pArr1[i].findTextBoxById("АвПУКв3");

                // Gathers СумНалУплат of every section-2 panel whose lblOktmo and lbl_kbk equal
                // this panel's OKTMO and KBK; their sum becomes НалИсчисл.
                processRazdels(p =>
                {
                    if (p.Id != null && p.Id == "oktmoChild")
                    {
                        TextBox1 s1 = findTextBoxById(p, "lblOktmo");
                        TextBox1 s2 = findTextBoxById(p, "lbl_kbk");
                        if (tb1_1.Text == s1.Text && tb_kbk.Text == s2.Text)
                        {
                            TextBox1 tbXX = findTextBoxById(p, "СумНалУплат");
                            tbx.Add(tbXX);
                        }
                    }
                });

                double d12 = sumElemsInArray(tbx.ToArray());
                setCustomValuesToForm(pArr1[i], "НалИсчисл", getStringFromDouble(d12));

                IElement[] arr1 = new IElement[] { tbNalPuKv1, tbNalPuKv2, tbNalPuKv3 };
                double d13 = tb16.Text.getDouble(true);
                double d14 = sumElemsInArray(arr1);
                // Balance is НалИсчисл minus the three advances: 3000 - (1000 + 1000 + 500) = 500
                // goes to НалПУ1, while advances of 3600 give -600, which is set into НалПУ2.
                double d15 = d13 - d14;
                if (!String.IsNullOrWhiteSpace(getStringFromDouble(d14)))
                {
                    if (d15 >= 0)
                    {
                        setCustomValuesToForm(pArr1[i], "НалПУ1", getStringFromDouble(d15));
                        // When the AC flag of the box just set is true, the other box is cleared
                        // so only one amount stays filled, as chec503 requires.
                        if (tbNalPu1.AC) tbNalPu2.Text = "";
                    }
                    else
                    {
                        setCustomValuesToForm(pArr1[i], "НалПУ2", getStringFromDouble(d15));
                        if (tbNalPu2.AC)
                        {
                            tbNalPu1.Text = "";
                            // НалПУ2 is shown without its minus sign; the sign is added back on
                            // export by minusNalPu.
                            tbNalPu2.Text = getStringFromDouble(d15).TrimStart(new[] { '-' });
                        }
                    }
                }
            }
        }

        protected override string getRefContentPoMestu()
        {
            // Reference list of ПоМесту codes with their descriptions, one per line, turned into
            // reference content by getRefStringFromFreeStrings.
            string s1 = "213 – по месту учета в качестве крупнейшего налогоплательщика\r\n216 – по месту учета правопреемника, являющегося крупнейшим налогоплательщиком\r\n250 – по месту нахождения участка недр, предоставленного на условиях СРП\r\n270 – по месту нахождения земельного участка (доли земельного участка)\r\n251 – по месту нахождения организации- инвестора СРП, если участок недр расположен на континентальном шельфе Российской Федерации и (или) в пределах исключительной  экономической зоны Российской Федерации";
            return getRefStringFromFreeStrings(s1);
        }

        protected override string getRefContentPeriods()
        {
            // Period codes are returned as plain text without the conversion used for ПоМесту.
            string s2 = "34 – год\r\n50 - последний налоговый период при реорганизации (ликвидации) организации";
            return s2;
        }

        protected override void setInitialDataToChild(PanelMul c, string nameRef)
        {
            base.setInitialDataToChild(c, nameRef);
        }
    }
}
