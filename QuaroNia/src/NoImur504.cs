/*
 * Holds two form handlers that extend earlier versions. NoImur504 links each parent panel on page
 * 1 to the section panels of tabs 2–4 by equal KBK and OKTMO text. It fills the parent's "НалПУ"
 * total from those sections, validates the rows of sections 2 and 3, builds extra parent panels
 * and tab pages while loading XML, and keeps the exclusion of "РасОбДеятРФ" and "ОбъектОблНал"
 * panels in step. loadReferences stores the page-1 panel, the template parent panel and the
 * section ids that the other members read, so it has to run before them. NoNdpi510 replaces two
 * checks that compare "ПрКоэф" codes against the "КодСуб" and "ПрНП" attributes.
 */
using CommonLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using WpfFormsLib;
using WpfFormsLib.classes;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.classes.nabivalka.panelext;
using WpfFormsLib.forms;
using WpfFormsLib.classes.procInfos;
using System.Windows.Media.Animation;

namespace QuaroNia
{
    internal class NoImur504 : NoImur503
    {
        /// <summary>
        /// Main panel of tab 1, set in loadReferences; getParentPanels searches under it.
        /// </summary>
        PanelMul page1;
        /// <summary>
        /// First "СумНалПУ" panel on page 1. XML loading fills it from the first node and clones it
        /// for every later node.
        /// </summary>
        PanelMul panelParent;
        /// <summary>
        /// Ids of the main panels of tab 2 (idRazdel2), tab 4 (idRazdel3) and tab 3 (idRazdel2_1).
        /// Panels on cloned tabs are matched by these same ids.
        /// </summary>
        string idRazdel2;
        string idRazdel3;
        string idRazdel2_1;

        /// <summary>
        /// Id of the parent-panel text box that receives the summed tax and that is read back from
        /// the XML attribute of the same name.
        /// </summary>
        const string ID_TB_NAL_PU1 = "НалПУ";

        /// <summary>
        /// Calls the base first, then reads tabs 1 to 4 by index. The tab order is fixed: 2 is
        /// section 2, 3 is section 2_1 and 4 is section 3.
        /// </summary>
        protected override void loadReferences()
        {
            base.loadReferences();
            page1 = getMainElementOfTabItemByIndexAsPanelMul(1);
            PanelMul pc2 = getMainElementOfTabItemByIndexAsPanelMul(2);
            PanelMul pc2_1 = getMainElementOfTabItemByIndexAsPanelMul(3);
            PanelMul pc3 = getMainElementOfTabItemByIndexAsPanelMul(4);
            idRazdel2 = pc2.Id;
            idRazdel2_1 = pc2_1.Id;
            idRazdel3 = pc3.Id;
            panelParent = page1.findPanelByTagName("СумНалПУ");
        }

        protected override List<ImportCheckItem> checkImportingFormat503(XmlDocument doc, List<ImportCheckItem> a)
        {
            // Takes the last digit of the root "ВерсФорм" attribute. A result of 3, or -1, adds a
            // requirement item for "5.04 и выше", while 4 or more adds nothing.
            XmlAttribute va = doc.DocumentElement.Attributes["ВерсФорм"];
            int ver = getLastDigit(va);
            if (ver == -1 || ver < 4) a.Add(new ImportCheckItem("версия формата", "5.04 и выше"));
            return a;
        }

        PanelMul[] getParentPanels()
        {
            // Returns every panel on page 1 whose id is "parentOktmoMul", one per KBK/OKTMO pair.
            PanelMul[] pars = findPanelMulById(page1, "parentOktmoMul");
            return pars;
        }

        protected override bool isRazdel2Or3(PanelMul pm) {
            // A panel with a null Id never counts as a section panel, even if one of the stored
            // ids were null.
            if (pm.Id != null && (pm.Id == idRazdel2 || pm.Id == idRazdel3 || pm.Id == idRazdel2_1)) return true;
            return false;
        }

        KBK_OKTMO getPairFromChild(PanelMul p)
        {
            // Child section panels keep the pair in label boxes "lbl_kbk"/"lblOktmo". Parent
            // panels use "tbKbk"/"tbOktmo1", so each side needs its own reader.
            string kbk = p.findTextBoxValueTrimmed("lbl_kbk");
            string oktmo = p.findTextBoxValueTrimmed("lblOktmo");
            return new KBK_OKTMO() { kbk = kbk, oktmo = oktmo };
        }

        KBK_OKTMO getPairFromParent(PanelMul p)
        {
            string kbk = p.findTextBoxValueTrimmed("tbKbk");
            string oktmo = p.findTextBoxValueTrimmed("tbOktmo1");
            return new KBK_OKTMO() { oktmo = oktmo, kbk = kbk };
        }

        /// <summary>
        /// Pairs a KBK and an OKTMO value read from a panel. isFull is true only when both are
        /// non-blank.
        /// </summary>
        struct KBK_OKTMO
        {
            public string kbk { get; set; }
            public string oktmo { get; set; }
            public bool isFull { get { return !string.IsNullOrWhiteSpace(kbk) && !string.IsNullOrWhiteSpace(oktmo); } }
        }

        protected override void resetAndExludeRazdel2And3()
        {
            // Resets and excludes the three section panels through their stored ids.
            resetAndExclude(idRazdel2);
            resetAndExclude(idRazdel2_1);
            resetAndExclude(idRazdel3);
        }

        /// <summary>
        /// Walks all sections through processRazdels and keeps the section 2, 2_1 and 3 panels
        /// whose trimmed label pair equals p exactly. The result follows the order processRazdels
        /// visits them, and with one tab set per pair it holds up to three panels.
        /// </summary>
        List<PanelMul> getCoupleOfPanelsByKbkOktmo(KBK_OKTMO p)
        {
            List<PanelMul> res = new List<PanelMul>();
            processRazdels(pm =>
            {
                if (isRazdel2Or3(pm))
                {
                    KBK_OKTMO p2 = getPairFromChild(pm);
                    if (p2.kbk == p.kbk && p2.oktmo == p.oktmo)
                    {
                        res.Add(pm);
                    }
                }
            });
            return res;
        }

        /// <summary>
        /// Builds each parent's "НалПУ" as the section 2 sum plus the section 3 sum of the panels
        /// sharing its pair. Section 2 counts only when its "001" fields hold at least one
        /// non-blank value. Section 3 is left out when any of those values is exactly "4". Example:
        /// section 2 gives 1000, section 3 gives 500, codes ["01"] → 1500. With codes ["4"] the
        /// result is 1000. With no matching panels the result is 0.
        /// </summary>
        private void calcRazd1()
        {
            PanelMul[] pars = getParentPanels();
            foreach (var item in pars)
            {
                KBK_OKTMO kop = getPairFromParent(item);
                List<PanelMul> couple = getCoupleOfPanelsByKbkOktmo(kop);
                double su2 = 0;
                double su3 = 0;
                if (couple.Count > 0)
                {
                    PanelMul p2 = null;
                    PanelMul p3 = null;
                    // Picks the section 2 and section 3 panels out of the first three matches. The
                    // section 2_1 panel matches neither id and is passed over.
                    for (int j = 0; j < 3; j++)
                    {
                        PanelMul c = couple[j];
                        if (c.Id == idRazdel2) p2 = c;
                        else if (c.Id == idRazdel3) p3 = c;
                    }
                    List<ITagableAttrib> lat = p2.getAtribsById("001");
                    // Only non-blank texts of the "001" attributes are kept, so an empty code
                    // field neither enables section 2 nor blocks section 3.
                    List<string> vals = lat.Where(a => !string.IsNullOrWhiteSpace(a.getText())).Select(a=>a.getText()).ToList();
                    if (vals.Count>0) { 
                        if(!p2.Excluded) su2 = getSumRazdel2(p2);
                    }
                    if (!vals.Contains("4"))
                    {
                        if (!p3.Excluded) su3 = getSumRazdel3(p3);
                    }
                }
                double sum = su2 + su3;
                // The field is blanked first and then receives the formatted sum.
                item.setValueToTextBoxByIdIfAC(ID_TB_NAL_PU1, "");
                string ss = getStringFromDouble(sum);
                item.setValueToTextBoxByIdIfAC(ID_TB_NAL_PU1, ss);
            }
        }

        /// <summary>
        /// The base calculation hook runs only the parent-total calculation here.
        /// </summary>
        protected override void calcImur503()
        {
            calcRazd1();
        }

        /// <summary>
        /// Tag of the repeated row panels inside sections 2 and 3.
        /// </summary>
        const string RAS_OB = "РасОб";

        /// <summary>
        /// Sums, over the rows whose "001" is non-blank, field 230 minus field 250. A negative
        /// difference is dropped instead of reducing the total. Example: rows (1000, 300) and (200,
        /// 500) give 700 + 0 = 700. An excluded section returns 0.
        /// </summary>
        protected override double getSumRasOb(PanelMul pRazdel2)
        {
            double su2 = 0;
            if (!pRazdel2.Excluded)
            {
                List<PanelMul> orgos = pRazdel2.findPanelsByTagName(RAS_OB);
                for (int i2 = 0; i2 < orgos.Count; i2++)
                {
                    PanelMul po = orgos[i2];
                    string skod = po.findTextBoxValueTrimmed("001");
                    if (string.IsNullOrWhiteSpace(skod)) continue;
                    string ss1 = po.findTextBoxValueByIdTrimmedOrZero("230");
                    string ss2 = po.findTextBoxValueByIdTrimmedOrZero("250");

                    double d1 = FormProcGeneric.getDoubleOrZero(ss1);
                    double d2 = FormProcGeneric.getDoubleOrZero(ss2);
                    double dd = d1 - d2;
                    if (dd >= 0)
                    {
                        su2 += dd;
                    }
                    else
                    {
                        continue;
                    }
                }
            }
            return su2;
        }

        /// <summary>
        /// The section 2 sum is the row sum from getSumRasOb and nothing else.
        /// </summary>
        protected override double getSumRazdel2(PanelMul pRazdel2)
        {
            double la = getSumRasOb(pRazdel2);
            return la;
        }

        /// <summary>
        /// Adds "СумАвИсчисл" minus "СумЛгУмен" for every row, found by tag name and with no code
        /// filter. Negative differences are skipped. Example: rows (800, 100) and (50, 90) give
        /// 700. An excluded section gives 0.
        /// </summary>
        protected override double getSumRazdel3(PanelMul pRaz3)
        {
            double su3 = 0;
            if (!pRaz3.Excluded)
            {
                List<PanelMul> orgos = pRaz3.findPanelsByTagName(RAS_OB);
                foreach (var po in orgos)
                {
                    string ss1 = po.findTextBoxValueByTagNameTrimmed("СумАвИсчисл");
                    string ss2 = po.findTextBoxValueByTagNameTrimmed("СумЛгУмен");
                    double d1 = getDoubleFromString(ss1);
                    double d2 = getDoubleFromString(ss2);
                    double dd = d1 - d2;
                    if (dd >= 0)
                    {
                        su3 += dd;
                    }
                    else
                    {
                        continue;
                    }
                }
            }
            return su3;
        }

        /// <summary>
        /// Adds errors for each row of a non-excluded section 2. The checks cover the relief codes,
        /// the share fraction allowed only for "ВидИмущ" 02, the code/value pairs that must be
        /// filled together, and the inequality of fields 250 and 230.
        /// </summary>
        protected override void checkRazd2(List<ErrorItem> a, PanelMul pBig)
        {
            if (pBig.Excluded) return;
            PanelMul[] orgos = findPanelMulByTagname(pBig, RAS_OB);
            for (int i2 = 0; i2 < orgos.Length; i2++)
            {
                PanelMul po = orgos[i2];
                TextBox1 ebSG = po.findTextBoxByTagName("ВидИмущ");
                string vidImuh = ebSG.getText();
                TextBox1 eb1 = po.findTextBoxById("2КодНалЛьг");
                TextBox1 eb2 = po.findTextBoxById("t160");
                checkKodNalLg(a, eb1, eb2);
                // Property kind "05" combined with either relief-code field gives only a warning,
                // not an error.
                if (vidImuh == "05" && (eb1.IsNonEmpty || eb2.IsNonEmpty))
                {
                    // The warning is attached to the first filled relief field, "2КодНалЛьг"
                    // before "t160".
                    TextBox1 nonempty = eb1.IsEmpty ? eb2 : eb1;
                    addError(a, nonempty, ErrorItem.LVL_WARN, "при значении", ebSG, "= 5 для организации, исключенной из единого реестра резидентов Особой экономической зоны в Калининградской области до получения свидетельства о выполнении условий инвестиционной декларации строка 130 не заполняется");
                }
                TextBox1 eb160 = po.findTextBoxById("2ДолСт");
                TextBox1 eb170 = po.findTextBoxById("t180");
                checkDrob(a, eb160, eb170);
                checkLeadZeroes(a, eb170);
                checkLeadZeroes(a, eb160);
                addErrorBothMustBe(a, eb160, eb170);
                // The share numerator and denominator are forbidden when "ВидИмущ" is not "02" and
                // required when it is. An empty kind therefore forbids both.
                if (vidImuh != "02" && !eb160.IsEmpty) addError(a, eb160, "заполняется только если", ebSG, "равно 02");
                if (vidImuh != "02" && !eb170.IsEmpty) addError(a, eb170, "заполняется только если", ebSG, "равно 02");
                if (vidImuh == "02" && eb160.IsEmpty)
                {
                    addError(a, eb160, "обязательно к заполнению, если", ebSG, "равно 02");
                }
                if (vidImuh == "02" && eb170.IsEmpty)
                {
                    addError(a, eb170, "обязательно к заполнению, если", ebSG, "равно 02");
                }
                TextBox1 eb303 = po.findTextBoxById("2КодЛгПНС");
                TextBox1 eb403 = po.findTextBoxById("t200");
                TextBox1 eb304 = po.findTextBoxById("2КодЛгУмен");
                TextBox1 eb404 = po.findTextBoxById("t240");
                addErrorBothMustBe(a, eb303, eb403);
                addErrorBothMustBe(a, eb304, eb404);
                TextBox1 eb305a = po.findTextBoxById("СтИмущНеобл");
                // A filled "2КодНалЛьг" makes "СтИмущНеобл" mandatory. The reverse is not checked.
                if (!eb1.IsEmpty && eb305a.IsEmpty)
                {
                    addError(a, eb305a, "должно быть заполнено, если заполнено ", eb1);
                }
                TextBox1 t250 = po.findTextBoxById("250");
                TextBox1 t230 = po.findTextBoxById("230");
                checkNeRavno(a, t250, t230);
                // The reduction-relief code "2КодЛгУмен" must be filled exactly when field 250 is,
                // matching the 230 − 250 difference used in getSumRasOb.
                addErrorBothMustBe(a, eb304, t250);
            }
        }

        /// <summary>
        /// Adds errors for each row of a non-excluded section 3. The checks are value inequality,
        /// relief codes, and four numerator/denominator pairs ("3ДолСт", "3ДоляПравСоб",
        /// "3Доля_6.378.2" and "3КоэфК") that must both be filled and form a valid fraction.
        /// </summary>
        protected override void checkRazd3(List<ErrorItem> a, PanelMul pBig)
        {
            if (pBig.Excluded) return;
            PanelMul[] orgos = findPanelMulByTagname(pBig, RAS_OB);
            for (int i2 = 0; i2 < orgos.Length; i2++)
            {
                PanelMul po = orgos[i2];
                TextBox1 eb1 = po.findTextBoxById("kada");
                TextBox1 eb2 = po.findTextBoxById("СтКадастрНеобл");
                TextBox1 eb3 = po.findTextBoxById("3КодНалЛьг");
                TextBox1 eb4 = po.findTextBoxById("t040_3");
                checkNeRavno(a, eb2, eb1);
                checkKodNalLg(a, eb3, eb4);
                TextBox1 eb160 = po.findTextBoxById("3ДолСт");
                TextBox1 eb170 = po.findTextBoxById("t050");
                checkLeadZeroes(a, eb170);
                checkLeadZeroes(a, eb160);
                addErrorBothMustBe(a, eb160, eb170);
                checkDrob(a, eb160, eb170);
                TextBox1 eb305 = po.findTextBoxById("3ДоляПравСоб");
                TextBox1 eb405 = po.findTextBoxById("t030_3");
                checkLeadZeroes(a, eb305);
                checkLeadZeroes(a, eb405);
                addErrorBothMustBe(a, eb305, eb405);
                checkDrob(a, eb305, eb405);
                TextBox1 eb305Nedv = po.findTextBoxById("3Доля_6.378.2");
                TextBox1 eb405Ras = po.findTextBoxById("t035_3");
                checkLeadZeroes(a, eb405Ras);
                checkLeadZeroes(a, eb305Nedv);
                addErrorBothMustBe(a, eb305Nedv, eb405Ras);
                checkDrob(a, eb305Nedv, eb405Ras);
                TextBox1 eb505 = po.findTextBoxById("3КоэфК");
                TextBox1 eb506 = po.findTextBoxById("3КоэфК_2");
                // For the "3КоэфК" pair, leading zeros are checked only on the second field.
                checkLeadZeroes(a, eb506);
                checkDrob(a, eb505, eb506);
                addErrorBothMustBe(a, eb505, eb506);
                TextBox1 eb303 = po.findTextBoxById("3КодЛгПНС");
                TextBox1 eb403 = po.findTextBoxById("t70");
                TextBox1 eb304 = po.findTextBoxById("3КодЛгУмен");
                TextBox1 eb404 = po.findTextBoxById("t120");
                TextBox1 su41 = po.findTextBoxById("СумЛгУмен");
                TextBox1 su42 = po.findTextBoxById("СумАвИсчисл");
                // "СумЛгУмен" is compared with "СумАвИсчисл", and the reduction code must appear
                // exactly when "СумЛгУмен" is filled.
                checkNeRavno(a, su41, su42);
                addErrorBothMustBe(a, eb304, su41);
                addErrorBothMustBe(a, eb303, eb403);
                addErrorBothMustBe(a, eb304, eb404);
            }
        }

        /// <summary>
        /// Reads every "СумНалПУ" node under "Документ/ИмущАв". The first node fills the existing
        /// parent panel and tabs 2, 4 and 3. Each later node gets a cloned parent panel and three
        /// cloned tab pages. With no such nodes the form is left unchanged.
        /// </summary>
        protected override void xmlLoadFromDocImur503(XmlDocument doc)
        {
            XmlNode im = doc.DocumentElement.SelectSingleNode("Документ/ИмущАв");
            XmlNodeList ns = im.SelectNodes("СумНалПУ");
            if (ns.Count == 0) return;
            TabItem tab2 = tab1.Items[2] as TabItem;
            TabItem tab4 = tab1.Items[4] as TabItem;
            TabItem tab3 = tab1.Items[3] as TabItem;
            // The argument order sends tab 2 to "РасОбДеятРФ", tab 4 to "РасОБНедИО" and tab 3 to
            // "ОбъектОблНал".
            OKATO_OKTMO(ns[0], panelParent);
            xmlLoadParentAndChildren(ns[0], panelParent, tab2, tab4, tab3);
            for (int i = 1; i < ns.Count; i++)
            {
                PanelMul pNew = clonePanelPure(panelParent);
                setValuesToPanelWithStatesFull(pNew, ns[i]);
                string s1 = pNew.findTextBoxValueByIdTrimmed("tbKbk");
                string s2 = pNew.findTextBoxValueByIdTrimmed("tbOktmo1");
                // A later node whose loaded KBK or OKTMO is blank is skipped before any tab page
                // is cloned for it.
                if (string.IsNullOrWhiteSpace(s1) || string.IsNullOrWhiteSpace(s2))
                {
                    continue;
                }
                TabItem tabNew = clonePageByTabItem(tab2, false, true);
                TabItem tab4New = clonePageByTabItem(tab4, false, true);
                TabItem tab3New = clonePageByTabItem(tab3, false, true);
                OKATO_OKTMO(ns[i], pNew);
                xmlLoadParentAndChildren(ns[i], pNew, tabNew, tab4New, tab3New);
            }
        }

        /// <summary>
        /// Loads one parent node and its three child sections. The parent gets a fresh 32-hex-digit
        /// "N" GUID in NameRef, and each child panel stores that value in Ref so it can be traced
        /// back to its parent. A child section is excluded when its XML element is absent.
        /// </summary>
        void xmlLoadParentAndChildren(XmlNode n, PanelMul pPar, TabItem pRazd2, TabItem pRazd3, TabItem pRazd4)
        {
            PanelMul p2 = getMainElementOfTabItem(pRazd2) as PanelMul;
            PanelMul p3 = getMainElementOfTabItem(pRazd3) as PanelMul;
            PanelMul p4 = getMainElementOfTabItem(pRazd4) as PanelMul;
            pPar.NameRef = Guid.NewGuid().ToString("N");
            p2.Ref = pPar.NameRef;
            p3.Ref = pPar.NameRef;
            p4.Ref = pPar.NameRef;
            setValuesToPanelWithStates(pPar, n);
            XmlAttribute attrNal = n.Attributes[ID_TB_NAL_PU1];
            // "НалПУ" is copied from the attribute after the generic load, so the stored total is
            // shown as read.
            if (attrNal != null)
            {
                pPar.setValueToTextBoxById(ID_TB_NAL_PU1, attrNal.Value);
            }
            XmlNode np2 = n.SelectSingleNode("РасОбДеятРФ");
            XmlNode np3 = n.SelectSingleNode("РасОБНедИО");
            XmlNode np4 = n.SelectSingleNode("ОбъектОблНал");
            p2.Excluded = np2 == null;
            p3.Excluded = np3 == null;
            p4.Excluded = np4 == null;

            // Runs before setKbkOktmo below, so it compares the labels p4 carries at this moment.
            // It copies p4's exclusion state onto the already excluded "РасОбДеятРФ" panels that
            // have the same pair.
            if(p4.TagName == "ОбъектОблНал")
            {
                var oktmo2 = p4.findTextBoxValueByIdTrimmed("lblOktmo");
                var kbk2 = p4.findTextBoxValueByIdTrimmed("lbl_kbk");
                var matches = findPanelMulByTagname("РасОбДеятРФ");
                foreach (var m in matches)
                {
                    if (!m.Excluded) continue;
                    var oktmo1 = m.findTextBoxValueByIdTrimmed("lblOktmo");
                    var kbk1 = m.findTextBoxValueByIdTrimmed("lbl_kbk");
                    if (kbk2 == kbk1 && oktmo2 == oktmo1)
                    {
                        m.Excluded = p4.Excluded;
                    }
                }
            }

            string kbk = CommonLib.XmlUtils.ReadAttr(n, "КБК");
            string oktmo = CommonLib.XmlUtils.ReadAttr(n, "ОКТМО");
            // When "ОКТМО" is blank, the "ОКАТО" attribute supplies the code.
            if (string.IsNullOrWhiteSpace(oktmo))
                oktmo = CommonLib.XmlUtils.ReadAttr(n, "ОКАТО");
            // All three children receive the parent's pair, so getCoupleOfPanelsByKbkOktmo can
            // later find them again by label.
            setKbkOktmo(p2, kbk, oktmo);
            setKbkOktmo(p3, kbk, oktmo);
            setKbkOktmo(p4, kbk, oktmo);
            xmlRazdel2Or3(np2, p2);
            xmlRazdel4(np4, p4);
            xmlRazdel2Or3(np3, p3);
            // The joined OKTMO/KBK text is placed in each child's header, so the cloned tabs can
            // be told apart.
            string foot = getJoined(oktmo, kbk);
            updateHeaderWithOktmo(p2, foot);
            updateHeaderWithOktmo(p3, foot);
            updateHeaderWithOktmo(p4, foot);
            // Exclusion is offered only on panels whose KBK and OKTMO are set, as isHasKbkOktmo
            // reports.
            p2.IsExcludable = isHasKbkOktmo(p2);
            p3.IsExcludable = isHasKbkOktmo(p3);
            p4.IsExcludable = isHasKbkOktmo(p4);
        }

        /// <summary>
        /// Creates one row clone from the first "РасОб" pattern panel for each XML row, and fills
        /// clone i from node i. This relies on the clones coming back in node order. A nested
        /// "РасчАванПл" is loaded into its own sub-panel only when present.
        /// </summary>
        void xmlRazdel2Or3(XmlNode n2, PanelMul p2)
        {
            if (n2 == null) return;
            XmlNodeList orgs = n2.SelectNodes(RAS_OB);
            PanelMul patt = p2.findPanelByTagName(RAS_OB);
            List<PanelMul> clones = xmlClonePanelsFromNodesList(patt, orgs);
            for (int i = 0; i < orgs.Count; i++)
            {
                setValuesToPanelWithStatesFull(clones[i], orgs[i]);
                XmlNode n001 = orgs[i].SelectSingleNode("РасчАванПл");
                if (n001 != null)
                {
                    var pRasAvans = clones[i].findPanelByTagName("РасчАванПл");
                    setValuesToPanelWithStatesFull(pRasAvans, n001);
                }
            }
        }

        /// <summary>
        /// Does the same for section 4, with one "ИнфОбъект" clone per XML node. It does nothing
        /// when the section element is missing.
        /// </summary>
        void xmlRazdel4(XmlNode n2, PanelMul p2)
        {
            if (n2 == null) return;
            XmlNodeList objs = n2.SelectNodes("ИнфОбъект");
            PanelMul patt = p2.findPanelByTagName("ИнфОбъект");
            List<PanelMul> clones = xmlClonePanelsFromNodesList(patt, objs);
            for (int i = 0; i < objs.Count; i++)
            {
                setValuesToPanelWithStatesFull(clones[i], objs[i]);
            }
        }

        /// <summary>
        /// Keeps "РасОбДеятРФ" and "ОбъектОблНал" panels with equal label pairs in the same
        /// exclusion state. The first branch updates only non-excluded "ОбъектОблНал" panels. The
        /// second updates only excluded "РасОбДеятРФ" panels. The base handler runs for every tag
        /// except "ОбъектОблНал", including "РасОбДеятРФ".
        /// </summary>
        public override void OnPanelExcluding(PanelMul p)
        {
            if (p.TagName == "РасОбДеятРФ")
            {
                var oktmo2 = p.findTextBoxValueByIdTrimmed("lblOktmo");
                var kbk2 = p.findTextBoxValueByIdTrimmed("lbl_kbk");
                PanelMul[] matches = findPanelMulByTagname("ОбъектОблНал");
                foreach (var m in matches)
                {
                    if (m.Excluded) continue;
                    var oktmo1 = m.findTextBoxValueByIdTrimmed("lblOktmo");
                    var kbk1 = m.findTextBoxValueByIdTrimmed("lbl_kbk");
                    if (kbk2 == kbk1 && oktmo2 == oktmo1)
                    {
                        m.Excluded = p.Excluded;
                    }
                }
            }
            if (p.TagName == "ОбъектОблНал")
            {
                var oktmo2 = p.findTextBoxValueByIdTrimmed("lblOktmo");
                var kbk2 = p.findTextBoxValueByIdTrimmed("lbl_kbk");
                PanelMul[] matches = findPanelMulByTagname("РасОбДеятРФ");
                foreach (var m in matches)
                {
                    if (!m.Excluded) continue;
                    var oktmo1 = m.findTextBoxValueByIdTrimmed("lblOktmo");
                    var kbk1 = m.findTextBoxValueByIdTrimmed("lbl_kbk");
                    if (kbk2 == kbk1 && oktmo2 == oktmo1)
                    {
                        m.Excluded = p.Excluded;
                    }
                }
            }
            else base.OnPanelExcluding(p);
        }

        /// <summary>
        /// Adds hint texts keyed by "2_150", "2_170", "2_210" and "2_180". The [b] markers enclose
        /// emphasized text. Dictionary.Add throws if the map already holds one of these keys.
        /// </summary>
        protected override void setHintsImur503(Dictionary<string, string> map)
        {
            map.Add("2_150", "-при представлении Расчета за первый квартал как частное от деления на 4 суммы значений по графе 3 строк с [b]кодами 020 - 050[/b];\r\n"
                + "\r\n-при представлении Расчета за полугодие как частное от деления на 7 суммы значений по графе 3 строк с [b]кодами 020 - 080[/b];"
                + "\r\n\r\n-при представлении Расчета по авансовому платежу за 9 месяцев как частное от деления на 10 суммы значений по графе 3 строк с [b]кодами 020 - 110[/b];");
            map.Add("2_170", "-при представлении Расчета за первый квартал как частное от деления на 4 суммы значений по графе 4 строк с [b]кодами 020 - 050[/b];"
                + "\r\n\r\n-при представлении Расчета за полугодие как частное от деления на 7 суммы значений по графе 4 строк с [b]кодами 020 - 080[/b];"
                + "\r\n\r\n-при представлении Расчета за полугодие как частное от деления на 10 суммы значений по графе 4 строк с [b]кодами 020 - 110[/b];");
            map.Add("2_210", "-при отражении по строке с [b]кодом 130[/b] кода налоговой льготы [b]2010401[/b] в строке с [b]кодом 170[/b] указывается налоговая ставка в размере 0 процентов;"
                + "\r\n\r\n-при отражении по строке с [b]кодом 130[/b] кода налоговой льготы [b]2010402[/b] в строке с [b]кодом 170[/b] указывается налоговая ставка в размере, установленном законом Калининградской области, уменьшенная на 50 процентов;");
            map.Add("2_180", "при отражении по строке с [b]кодом 180[/b] отражается сумма авансового платежа по налогу за отчетный период, исчисленная как:"
                + "\r\n\r\n- одна четвертая произведения разности значений строк с [b]кодами 120 и 140[/b] и значения строки с [b]кодом 170[/b], деленного на 100, - при заполнении Раздела 2 Расчета с кодами 01, 03, 05, 08, 10 по строке Код вида имущества(код строки 001)"
                + "\r\n\r\n- одна четвертая произведения разности значений строк с [b]кодами 120 и 140[/b] и значения строки с [b]кодами 170 и 175[/b], деленного на 100, - при заполнении Раздела 2 Расчета с кодом 09 по строке Код вида имущества(код строки 001)"
                + "\r\n\r\n- одна четвертая произведения разности значений строк с [b]кодами 120 и 140[/b] и значения строки с [b]кодом 150[/b] и на значение строки с [b]кодом 170[/b], деленного на 100, - при заполнении Раздела 2 Расчета с кодом 02 по строке Код вида имущества(код строки 001)"
                + "\r\n");
        }



        /// <summary>
        /// Leaves the reference list sarr1 as it is when there is no process info, or when the only
        /// available period has category enIOSTAVIT. Otherwise it keeps only the entry at the form
        /// period's index from sa, plus the same index from arr2 when given. Example: with three
        /// entries and n = 1 the result is [sa[1], arr2[1]]. With n = 5 it logs and returns
        /// [sa[0]].
        /// </summary>
        protected override string[] filterRefPeriod(string[] sarr1, string[] sa, string[] arr2)
        {
            ProcInfo pi = FormInfo.ProcInfo;
            if (pi == null)
            {
                return sarr1;
            }
            List<PeriodItem> periods = pi.getAvailablePeriods();
            if (periods.Count == 1 && periods[0].Cat == PerCat.enIOSTAVIT)
            {
                return sarr1;
            }
            int n = PeriodItem.getIndexOfPeriod(FormInfo.PeriodOnForm.Period);
            List<string> resList = new List<string>();
            if (n > sa.Length - 1)
            {
                engineLib.log(string.Format("ошибка фильтрации периодов: в справочнике элементов {0}, а индекс на форме {1}. возвращаем первый из справочника", sa.Length, n),false);
                resList.Add(sa[0]);
                return resList.ToArray();
            }
            resList.Add(sa[n]);
            if (arr2 != null)
            {
                // The plain and reorganization lists must be the same length, since both are read
                // at the same index. A mismatch throws.
                if (!(arr2.Length == sa.Length))
                    throw new Exception(string.Format("не совпадает количество периодов простых ({0}) и для реорганизации/ликвидации ({1})", sa.Length, arr2.Length));
                resList.Add(arr2[n]);
            }
            return resList.ToArray();
        }

        protected override string getRefContentPeriods()
        {
            // Reference text for the period codes, one code per CRLF-separated line.
            return "21 – 1 квартал\r\n17 – полугодие (2 квартал)\r\n18 – 9 месяцев (3 квартал)";
        }

        protected override string getRefContentPeriodsReorg()
        {
            return "51 – 1 квартал при реорганизации организации\r\n47 – полугодие (2 квартал) при реорганизации организации\r\n48 – 9 месяцев (3 квартал) при реорганизации организации";
        }

    }

    /// <summary>
    /// Rules for two sections of a newer form version that relate coefficient codes to subject and
    /// taxpayer attributes.
    /// </summary>
    internal class NoNdpi510 : NoNdpi509
    {
        /// <summary>
        /// For each non-excluded "ИсчУплНалУг" section, collects the "ПрКоэф" values of its own
        /// "ПрЗначКоэф" panels. "КодСуб" is then required when 01, 02 or 03 is among them and
        /// forbidden otherwise. Example: ["02"] with an empty "КодСуб" gives the required error,
        /// and ["04"] with it filled gives the absence error.
        /// </summary>
        public override void checkRazdel7(List<PanelError> a)
        {
            List<PanelLight> ras7 = getRazdelsByAbsoluteTag("ИсчУплНалУг");
            foreach (PanelLight pBig in ras7)
            {
                if (pBig.Excluded) continue;
                List<PanelLight> kolps = pBig.getPanelsOwnByTagNameFull("ПрЗначКоэф");
                PanelAtrib akodSub = pBig.getAtribByTagname("КодСуб");
                List<string> prKoefs = new List<string>();
                foreach (PanelLight kolp in kolps)
                {
                    PanelAtrib aPrKoef = kolp.getAtribByTagname("ПрКоэф");
                    prKoefs.Add(aPrKoef.Value);
                }
                if ((prKoefs.Contains("01") || prKoefs.Contains("02") || prKoefs.Contains("03")) && akodSub.IsEmpty)
                {
                    addErrorHierarObjects(a, pBig, akodSub, "обязательно к заполнению при значении элемента <ПрКоэф> = 01|02|03");
                }
                if ((!prKoefs.Contains("01") && !prKoefs.Contains("02") && !prKoefs.Contains("03")) && !akodSub.IsEmpty)
                {
                    addErrorHierarObjects(a, pBig, akodSub, "должен отсутствовать при значении элемента <ПрКоэф> отличного от 01|02|03");
                }
            }
        }

        /// <summary>
        /// Checks each "КолПИУчНал" block of a non-excluded "ИсчУплНалИскл" section. Codes 01 or 03
        /// require "ПрНП" = "1" and code 02 requires "2", so a list holding both 01 and 02 always
        /// raises one of the two. "КодСуб" is required when a code or "ПрНП" is 01/02/03 or 1/2
        /// respectively, and must be empty otherwise. Errors are attached under the section panel
        /// pBig, not the block.
        /// </summary>
        public override void checkKoefsRazdel5(List<PanelError> a)
        {
            List<PanelLight> ras5 = getRazdelsByAbsoluteTag("ИсчУплНалИскл");
            foreach (PanelLight pBig in ras5)
            {
                if (pBig.Excluded) continue;
                List<PanelLight> np5 = pBig.getPanelsOwnByTagNameFull("КолПИУчНал");
                foreach (PanelLight p5 in np5)
                {
                    List<PanelLight> kolps = p5.getPanelsOwnByTagNameFull("ПрЗначКоэф");
                    PanelAtrib aPrNP = p5.getAtribByTagname("ПрНП");
                    PanelAtrib akodSub = p5.getAtribByTagname("КодСуб");
                    List<string> prKoefs = new List<string>();
                    foreach (PanelLight kolp in kolps)
                    {
                        PanelAtrib aPrKoef = kolp.getAtribByTagname("ПрКоэф");
                        prKoefs.Add(aPrKoef.Value);
                    }
                    if ((prKoefs.Contains("01") || prKoefs.Contains("03")) && aPrNP.Value != "1")
                    {
                        addErrorHierarObjects(a, pBig, aPrNP, "должен принимать значение \"1\" при значении элемента <ПрКоэф> = 01 | 03");
                    }
                    if (prKoefs.Contains("02") && aPrNP.Value != "2")
                    {
                        addErrorHierarObjects(a, pBig, aPrNP, "должен принимать значение \"2\" при значении элемента <ПрКоэф> = 02");
                    }
                    if ((prKoefs.Contains("01") || prKoefs.Contains("02") || prKoefs.Contains("03") || aPrNP.Value == "1" || aPrNP.Value == "2") && akodSub.IsEmpty)
                    {
                        addErrorHierarObjects(a, pBig, akodSub, "обязательно к заполнению при значении элемента <ПрКоэф> = 01 | 02 | 03 или <ПрНП> = 1 | 2");
                    }
                    if ((!prKoefs.Contains("01") && !prKoefs.Contains("02") && !prKoefs.Contains("03") && aPrNP.Value != "1" && aPrNP.Value != "2") && !akodSub.IsEmpty)
                    {
                        addErrorHierarObjects(a, pBig, akodSub, "не заполняется при значении элемента <ПрКоэф> != 01 | 02 | 03 и <ПрНП> != 1 | 2");
                    }
                }
            }
        }
    }
}
