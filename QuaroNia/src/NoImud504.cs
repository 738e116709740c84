/*
 * Extends the NoImud503 form logic for format 5.04 and above. Page 1 holds one parent block per
 * KBK/OKTMO pair, and each pair owns a trio of tab pages (the idRazdel2, idRazdel2_1 and idRazdel3
 * pages) whose lbl_kbk and lblOktmo boxes carry the same pair. Import reads each СумНалПУ node
 * into a parent block; for every node after the first it clones the parent and the three pages and
 * ties them together with a fresh GUID reference. Calculation walks the parent blocks, finds the
 * pages with a matching pair, and writes the sum into НалПУ1, or its absolute value into НалПУ2
 * when it is negative. loadReferences must run before the delete, exclude and calculate hooks,
 * because it caches the ids and panels they compare against.
 */
using CommonLib;
using CommonLib.util;
using WpfFormsRes.forms.fns.imud;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using WpfFormsLib;
using WpfFormsLib.classes;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.forms;

namespace QuaroNia
{
    public class NoImud504 : NoImud503
    {
        /// <summary>
        /// The tab-1 panel that holds the parent blocks; getParentPanels searches it.
        /// </summary>
        PanelMul page1;
        /// <summary>
        /// The first СумНалПУ block on page1. Import loads the first node into it and clones it for
        /// every later node.
        /// </summary>
        PanelMul panelParent;
        /// <summary>
        /// A page counts as one of the trio only when its Id equals one of these cached ids, as
        /// checked in isRazdel2Or3 and calcRazd1.
        /// </summary>
        string idRazdel2;
        string idRazdel3;
        string idRazdel2_1;

        const string TAG_RAZD_2 = "РасОбДеятРФ";
        const string TAG_RAZD_3 = "РасОБНедИО";
        /// <summary>
        /// Tag of the repeated row panels inside the trio pages; the sums and checks iterate over
        /// these rows.
        /// </summary>
        const string RAS_OB = "РасОб";

        /// <summary>
        /// Returns the number after the dot, but only for a four-character value that contains a
        /// dot; otherwise it returns -1. For example, "5.04" splits into "5" and "04" and gives 4,
        /// "5.4" has three characters and gives -1, and a null attribute also gives -1.
        /// </summary>
        int getLastDigit(XmlAttribute a)
        {
            if (a == null) return -1;
            if (a.Value.Length != 4) return -1;
            if (!a.Value.Contains(".")) return -1;
            string[] parts = a.Value.Split('.');
            int d;
            if (!int.TryParse(parts[1], out d)) return -1;
            return d;
        }

        /// <summary>
        /// Appends a check item asking for 5.04 or above when ВерсФорм is missing or malformed, or
        /// when its part after the dot is below 4. For example, "5.03" gives 3 and adds the item.
        /// The list passed in is returned either way.
        /// </summary>
        protected override List<ImportCheckItem> checkImportingFormat503(XmlDocument doc, List<ImportCheckItem> a)
        {
            XmlAttribute att = doc.DocumentElement.Attributes["ВерсФорм"];
            int d = getLastDigit(att);
            if (d == -1 || d < 4) a.Add(new ImportCheckItem("версия формата", "5.04 или выше"));
            return a;
        }

        /// <summary>
        /// Runs the base first, then caches pages by tab index: 1 is the parent page, 2 is
        /// idRazdel2, 3 is idRazdel2_1 and 4 is idRazdel3. xmlLoadFromDocImud503 reads tabs 2 to 4
        /// by the same indexes, so the tab order must stay as it is.
        /// </summary>
        protected override void loadReferences()
        {
            base.loadReferences();
            page1 = getMainElementOfTabItemByIndexAsPanelMul(1);
            var page_2 = getMainElementOfTabItemByIndexAsPanelMul(2);
            var page_2_1 = getMainElementOfTabItemByIndexAsPanelMul(3);
            var page_3 = getMainElementOfTabItemByIndexAsPanelMul(4);
            idRazdel2 = page_2.Id;
            idRazdel2_1 = page_2_1.Id;
            idRazdel3 = page_3.Id;
            panelParent = page1.findPanelByTagName("СумНалПУ");
        }

        /// <summary>
        /// Every block with id parentOktmoMul on page1, one per pair, including the ones cloned
        /// during import.
        /// </summary>
        PanelMul[] getParentPanels()
        {
            var parents = findPanelMulById(page1, "parentOktmoMul");
            return parents;
        }

        /// <summary>
        /// Key that links a parent block to its trio. Both fields are compared with plain string
        /// equality, and the values come from trimmed text boxes.
        /// </summary>
        struct KBK_OKTMO
        {
            public string kbk { get; set; }
            public string oktmo { get; set; }

            /// <summary>
            /// True only when both parts are non-blank, whereas isHasKbkOktmo is satisfied by
            /// either part.
            /// </summary>
            public bool isFull
            {
                get
                {
                    return !string.IsNullOrWhiteSpace(kbk) && !string.IsNullOrWhiteSpace(oktmo);
                }
            }
        }

        /// <summary>
        /// Removes the parent block whose tbKbk/tbOktmo1 match the pair, then every trio tab with
        /// the same pair. It throws before removing anything if no parent block matches.
        /// </summary>
        void deletePArentAndChilds(KBK_OKTMO pair)
        {
            var parents = getParentPanels();
            PanelMul pe = null;
            foreach (var p in parents)
            {
                var pair2 = getPairFromParent(p);
                if (pair.kbk == pair2.kbk && pair.oktmo == pair2.oktmo)
                {
                    pe = p;
                    break;
                }
            }
            if (pe == null) throw new Exception(string.Format("Не найдена родительская панель кбк: {0} октмо: {1}!", pair.kbk, pair.oktmo));
            //получили парент панель, теперь удаляем ее
            var par = pe.Parent as Panel;
            par.Children.Remove(pe);
            // getTabItemByKbkOktmo returns one match per call, so the search repeats after each
            // removal until nothing matches. For a full pair that takes three passes plus a final
            // empty one.
            while (true)
            {
                bool res = false;
                var ti = getTabItemByKbkOktmo(pair);
                if (ti != null)
                {
                    tab1.Items.Remove(ti);
                    res = true;
                }
                if (!res) break;
            }
        }

        TabItem getTabItemByKbkOktmo(KBK_OKTMO pair)
        {
            // Starts at index 1, so the first tab is never examined. Tabs whose main element is
            // not a PanelMul with an Id are skipped.
            for (int i = 1; i < tab1.Items.Count; i++)
            {
                var ti = tab1.Items[i] as TabItem;
                var pm = getMainElementOfTabItem(ti) as PanelMul;
                if (pm == null) continue;
                if (pm.Id == null) continue;
                if (!isRazdel2Or3(pm)) continue; //этот таб айтем не раздел 2 или 3
                //это раздел 2 или 3, надо вытащить кбк/октмо и если подходит - вернуть его

                var pai = getPairFromChild(pm);
                // Two blank pairs compare equal, so a reset trio with empty labels matches a
                // parent whose boxes are empty.
                if (pair.kbk == pai.kbk && pair.oktmo == pai.oktmo)
                {
                    return ti;
                }
            }
            return null;
        }

        /// <summary>
        /// Trio pages get three outcomes; other pages go to the base. With several parent blocks
        /// but only one РасОбДеятРФ and one РасОБНедИО page left, the delete is refused. With
        /// exactly one parent block, after the user confirms, the three original pages are reset
        /// and excluded instead of removed, and the parent's boxes are cleared. Otherwise, after
        /// the user confirms, the parent block and the whole trio are removed. The method returns
        /// true only when something changed.
        /// </summary>
        protected override bool deleteRazdel(PanelMul pm, TabItem ti)
        {
            if (isRazdel2Or3(pm))
            {
                // Counts pages whose tag starts with these names, which are the same strings as
                // TAG_RAZD_2 and TAG_RAZD_3.
                var razs_2 = findRazdelsByTagNameStart("РасОбДеятРФ");
                var razs_3 = findRazdelsByTagNameStart("РасОБНедИО");
                var pars = getParentPanels();
                if (pars.Length > 1 && razs_2.Count == 1 && razs_3.Count == 1)
                {
                    engineLib.tell("Нельзя удалить последние две множественные вкладки, если в разделе 1 есть блок, в котором не выбраны КБК/ОКТМО!");
                    return false;
                }
                if (pars.Length == 1)
                {
                    var res = engineLib.ask("Нельзя удалить последние две множественные вкладки. Привести их в исходное отключенное состояние?");
                    if (!res) return false;
                    resetAndExludeRazdel2And3();
                    pars[0].clearTextBoxes();
                    return true;
                }

                else
                {
                    var res = engineLib.ask("Удаление этого раздела удалит также парный и родительский. Хотите продолжить?");
                    if (res)
                    {
                        // The pair is read from the page being deleted, so its parent is found by
                        // matching KBK/OKTMO values, not by the NameRef/Ref link set at import.
                        var pair = getPairFromChild(pm);
                        deletePArentAndChilds(pair);
                        return true;
                    }
                    return false;
                }
            }
            else
            {
                return base.deleteRazdel(pm, ti);
            }
        }

        /// <summary>
        /// Also true for the idRazdel2_1 page. A null Id never matches.
        /// </summary>
        bool isRazdel2Or3(PanelMul pm)
        {
            if(pm.Id != null && (pm.Id == idRazdel2 || pm.Id == idRazdel3 || pm.Id == idRazdel2_1)) return true; 
            return false;
        }

        /// <summary>
        /// Trio pages hold the pair in lbl_kbk/lblOktmo, while parent blocks use tbKbk/tbOktmo1, so
        /// comparisons must pair getPairFromChild with getPairFromParent.
        /// </summary>
        KBK_OKTMO getPairFromChild(PanelMul p)
        {
            string kbk = p.findTextBoxValueTrimmed("lbl_kbk");
            string oktmo = p.findTextBoxValueTrimmed("lblOktmo");
            var res = new KBK_OKTMO() { kbk = kbk, oktmo = oktmo };
            return res;
        }

        KBK_OKTMO getPairFromParent(PanelMul p)
        {
            string kbk = p.findTextBoxValueTrimmed("tbKbk");
            string oktmo = p.findTextBoxValueTrimmed("tbOktmo1");
            var res = new KBK_OKTMO() { oktmo = oktmo, kbk = kbk };
            return res;
        }

        /// <summary>
        /// Collects every trio page, over all pages processRazdels visits, whose pair equals p.
        /// calcRazd1 reads three entries from the result.
        /// </summary>
        List<PanelMul> getCoupleOfPanelsByKbkOktmo(KBK_OKTMO p)
        {
            List<PanelMul> res = new List<PanelMul>();
            processRazdels(pm =>
            {
                if (isRazdel2Or3(pm))
                {
                    var pa = getPairFromChild(pm);
                    if (pa.kbk == p.kbk && pa.oktmo == p.oktmo)
                    {
                        res.Add(pm);
                    }
                }
            });
            return res;
        }

        /// <summary>
        /// Resets the first page with the given id: clears its boxes, blanks the pair labels, marks
        /// it excluded, and forbids excluding or cloning it. It then refreshes the page's buttons
        /// from those flags and clears the OKTMO in its header. Throws when no page has the id.
        /// </summary>
        private void resetAndExclude(string id)
        {
            PanelMul[] re2 = getRazdelsById(id);
            if (re2.Length == 0) throw new Exception("Не найден раздел с id=" + id);
            re2[0].clearTextBoxes();
            var pm = re2[0];
            pm.setValueToTextBoxById("lblOktmo", "");
            pm.setValueToTextBoxById("lbl_kbk", "");
            re2[0].Excluded = true;
            re2[0].IsExcludable = false;
            re2[0].IsClonable = false;
            var nab = engineLib.getPanelNabivalka(re2[0]);
            nab.setEnabToButtonsByPageProps(re2[0]);
            updateHeaderWithOktmo(re2[0], "");
        }

        /// <summary>
        /// Used when the last pair is deleted, so the three original pages stay in the form but
        /// empty and excluded.
        /// </summary>
        protected override void resetAndExludeRazdel2And3()
        {
            resetAndExclude(idRazdel2);
            resetAndExclude(idRazdel2_1);
            resetAndExclude(idRazdel3);
        }

        /// <summary>
        /// Reads every СумНалПУ under Документ/ИмущНД and returns without changes if there are
        /// none. The first node fills panelParent and the original pages at tabs 2 to 4; each later
        /// node gets a cloned parent and three cloned pages.
        /// </summary>
        protected override void xmlLoadFromDocImud503(XmlDocument doc)
        {
            var imn = doc.DocumentElement.SelectSingleNode("Документ/ИмущНД");
            var sumNals = imn.SelectNodes("СумНалПУ");
            if (sumNals.Count == 0) return;
            // Tab 4 goes into the pRazd3 slot and tab 3 into the pRazd4 slot. Inside
            // xmlLoadParentAndChildren, r3 is therefore the idRazdel3 page and r4 the idRazdel2_1
            // page.
            var page_2 = tab1.Items[2] as TabItem;
            var page_4 = tab1.Items[4] as TabItem;
            var page_3 = tab1.Items[3] as TabItem;
            OKATO_OKTMO(sumNals[0], panelParent);
            xmlLoadParentAndChildren(sumNals[0], panelParent, page_2, page_4, page_3);

            for (int i = 1; i < sumNals.Count; i++)
            {
                // The clone is filled before its pair is checked. A node whose КБК or ОКТМО box
                // comes out blank gets no cloned pages; for example, with three nodes where the
                // second has an empty КБК, only the first and third get a trio.
                var pPar = clonePanelPure(panelParent);
                setValuesToPanelWithStatesFull(pPar, sumNals[i]);
                OKATO_OKTMO(sumNals[i], pPar);

                string kb = pPar.findTextBoxValueByIdTrimmed("tbKbk");
                string okt = pPar.findTextBoxValueByIdTrimmed("tbOktmo1");
                if (string.IsNullOrWhiteSpace(kb) || string.IsNullOrWhiteSpace(okt))
                {
                    continue;
                }

                var p2 = clonePageByTabItem(page_2, false, true);
                var p4 = clonePageByTabItem(page_4, false, true);
                var p3 = clonePageByTabItem(page_3, false, true);

                xmlLoadParentAndChildren(sumNals[i], pPar, p2, p4, p3);
            }
        }

        /// <summary>
        /// Fills the parent block from the node's attributes. If the node has ОКАТО but no ОКТМО,
        /// the ОКТМО box is filled from the ОКАТО attribute instead.
        /// </summary>
        private void OKATO_OKTMO(XmlNode n, PanelMul pPar)
        {
            var sum_n = n;
            var sum_p = pPar;
            sum_p.setValsWithStates(sum_n, setValueAndStateToAtrib);
            var okato = sum_p.findTextBoxByTagName("ОКТМО");
            var snOktmo = sum_n.Attributes["ОКТМО"];
            var snOkato = sum_n.Attributes["ОКАТО"];
            if (snOktmo == null && snOkato != null)
            {
                okato.parseNode(sum_n, "ОКАТО");
            }
        }

        /// <summary>
        /// Links one parent block to its three pages and loads them. A new GUID in "N" format (32
        /// hex digits, no dashes) becomes the parent's NameRef and each page's Ref.
        /// </summary>
        private void xmlLoadParentAndChildren(XmlNode snTemp, PanelMul pPar, TabItem pRazd2, TabItem pRazd3, TabItem pRazd4)
        {
            var r2 = getMainElementOfTabItem(pRazd2) as PanelMul;
            var r3 = getMainElementOfTabItem(pRazd3) as PanelMul;
            var r4 = getMainElementOfTabItem(pRazd4) as PanelMul;
            pPar.NameRef = Guid.NewGuid().ToString("N");
            r2.Ref = pPar.NameRef;
            r3.Ref = pPar.NameRef;
            r4.Ref = pPar.NameRef;

            // Strips the leading minus from the НалПУ2 attribute inside the XmlDocument itself,
            // before values are loaded, so the source document is modified.
            var att = snTemp.Attributes[ID_TB_NAL_PU2];
            if (att != null)
            {
                att.Value = att.Value.TrimStart('-');
            }
            setValuesToPanelWithStates(pPar, snTemp);
            // НалПУ is split by sign: "-150" puts "150" into НалПУ2, while "150" goes into НалПУ1.
            // calcRazd1 uses the same convention.
            att = snTemp.Attributes["НалПУ"];
            if (att != null)
            {
                if (att.Value.StartsWith("-"))
                {
                    pPar.setValueToTextBoxById("НалПУ2", att.Value.TrimStart('-'));
                }
                else pPar.setValueToTextBoxById("НалПУ1", att.Value);
            }
            var sn_r2 = snTemp.SelectSingleNode("РасОбДеятРФ");
            var sn_r3 = snTemp.SelectSingleNode("РасОБНедИО");
            var sn_r4 = snTemp.SelectSingleNode("ОбъектОблНал");
            // Each page is excluded exactly when its child node is absent from this СумНалПУ.
            r2.Excluded = sn_r2 == null;
            r3.Excluded = sn_r3 == null;
            r4.Excluded = sn_r4 == null;
            // Falls back to ОКАТО when ОКТМО is blank, the same rule OKATO_OKTMO applies to the
            // parent block.
            string kbk_ = XmlUtils.ReadAttr(snTemp, "КБК");
            string oktmo_ = XmlUtils.ReadAttr(snTemp, "ОКТМО");
            if (string.IsNullOrWhiteSpace(oktmo_)) oktmo_ = XmlUtils.ReadAttr(snTemp, "ОКАТО");
            setKbkOktmo(r2, kbk_, oktmo_);
            setKbkOktmo(r3, kbk_, oktmo_);
            setKbkOktmo(r4, kbk_, oktmo_);

            // When r4 is the ОбъектОблНал page, each excluded РасОбДеятРФ page with the same pair
            // takes r4's Excluded value. An included r4 therefore re-includes it, matching the
            // rule in OnPanelExcluding.
            if(r4.TagName == "ОбъектОблНал")
            {
                string oktmo = r4.findTextBoxValueByIdTrimmed("lblOktmo");
                string kbk = r4.findTextBoxValueByIdTrimmed("lbl_kbk");
                var ss = findPanelMulByTagname("РасОбДеятРФ");
                foreach(var p in ss)
                {
                    if (!p.Excluded) continue;
                    string oktmo1 = p.findTextBoxValueByIdTrimmed("lblOktmo");
                    string kbk1 = p.findTextBoxValueByIdTrimmed("lbl_kbk");
                    if(kbk == kbk1 && oktmo == oktmo1)
                    {
                        p.Excluded = r4.Excluded;
                    }
                }
            }

            // Rows are loaded only after the pair labels and exclusion flags are set. A null node
            // leaves that page's rows untouched.
            xmlRazdel2Or3(sn_r2, r2);
            xmlRazdel4(sn_r4, r4);
            xmlRazdel2Or3(sn_r3, r3);

            string par = getJoined(oktmo_, kbk_);
            updateHeaderWithOktmo(r2, par);
            updateHeaderWithOktmo(r3, par);
            updateHeaderWithOktmo(r4, par);

            // The user may exclude a page only if it carries at least part of a pair, so a page
            // with both labels blank stays locked.
            r2.IsExcludable = isHasKbkOktmo(r2);
            r3.IsExcludable = isHasKbkOktmo(r3);
            r4.IsExcludable = isHasKbkOktmo(r4);
        }

        private bool isHasKbkOktmo(PanelMul p)
        {
            string k = p.findTextBoxValueTrimmed("lbl_kbk");
            string o = p.findTextBoxValueTrimmed("lblOktmo");
            return !string.IsNullOrWhiteSpace(k) || !string.IsNullOrWhiteSpace(o);
        }

        private void setKbkOktmo(PanelMul p,string k, string o)
        {
            p.setValueToTextBoxById("lbl_kbk", k);
            p.setValueToTextBoxById("lblOktmo", o);
        }

        /// <summary>
        /// listIdSlashed holds the first-part id of each two-part field that checkRazd2 and
        /// checkRazd3 validate as a pair.
        /// </summary>
        public NoImud504()
        {
            listIdSlashed = new List<string>() { "2КодНалЛьг", "2ДолСт", "2КодЛгПНС","2КодЛгУмен", "3КодНалЛьг", "3ДолСт", "3КодЛгПНС", "3КоэфК", "3КодЛгУмен", "3ДоляПравСоб", "3Доля_6.378.2" };
        }

        /// <summary>
        /// Clones the РасОб template once per РасОб node and fills each clone, including its nested
        /// РасчНал when the node has one. The clones are indexed by node position, so pas must hold
        /// at least as many panels as there are nodes.
        /// </summary>
        private void xmlRazdel2Or3(XmlNode n2, PanelMul p2)
        {
            if (n2 == null) return;
            var sns = n2.SelectNodes("РасОб");
            var pTempl = p2.findPanelByTagName("РасОб");
            var pas = xmlClonePanelsFromNodesList(pTempl, sns);
            for (int q = 0; q < sns.Count; q++)
            {
                setValuesToPanelWithStatesFull(pas[q], sns[q]);
                var sn = sns[q].SelectSingleNode("РасчНал");
                if (sn != null)
                {
                    var p = pas[q].findPanelByTagName("РасчНал");
                    setValuesToPanelWithStatesFull(p, sn);
                }
            }
        }

        /// <summary>
        /// Same cloning scheme for ИнфОбъект rows, which have no nested panel.
        /// </summary>
        private void xmlRazdel4(XmlNode n2, PanelMul p2)
        {
            if (n2 == null) return;
            var sns = n2.SelectNodes("ИнфОбъект");
            var pTempl = p2.findPanelByTagName("ИнфОбъект");
            var pas = xmlClonePanelsFromNodesList(pTempl, sns);
            for (int q = 0; q < sns.Count; q++)
            {
                setValuesToPanelWithStatesFull(pas[q], sns[q]);
            }
        }

        /// <summary>
        /// Keeps the РасОбДеятРФ and ОбъектОблНал pages of one pair in step. A change on
        /// РасОбДеятРФ is copied only to matching ОбъектОблНал pages that are still included, so it
        /// can only exclude them. A change on ОбъектОблНал is copied only to matching excluded
        /// РасОбДеятРФ pages, so it can only include them. The else belongs to the second if, so
        /// the base handler runs for every tag except ОбъектОблНал, including РасОбДеятРФ.
        /// </summary>
        public override void OnPanelExcluding(PanelMul p)
        {
            if(p.TagName == "РасОбДеятРФ")
            {
                string oktmo = p.findTextBoxValueByIdTrimmed("lblOktmo");
                string kbk = p.findTextBoxValueByIdTrimmed("lbl_kbk");
                var ss = findPanelMulByTagname("ОбъектОблНал");
                foreach (var p1 in ss)
                {
                    if (p1.Excluded) continue;
                    string oktmo1 = p1.findTextBoxValueByIdTrimmed("lblOktmo");
                    string kbk1 = p1.findTextBoxValueByIdTrimmed("lbl_kbk");
                    if (kbk == kbk1 && oktmo == oktmo1)
                    {
                        p1.Excluded = p.Excluded;
                    }
                }
            }
            if (p.TagName == "ОбъектОблНал")
            {
                string oktmo = p.findTextBoxValueByIdTrimmed("lblOktmo");
                string kbk = p.findTextBoxValueByIdTrimmed("lbl_kbk");
                var ss = findPanelMulByTagname("РасОбДеятРФ");
                foreach (var p1 in ss)
                {
                    if (!p1.Excluded) continue;
                    string oktmo1 = p1.findTextBoxValueByIdTrimmed("lblOktmo");
                    string kbk1 = p1.findTextBoxValueByIdTrimmed("lbl_kbk");
                    if (kbk == kbk1 && oktmo == oktmo1)
                    {
                        p1.Excluded = p.Excluded;
                    }
                }
            }
            else base.OnPanelExcluding(p);
        }

        /// <summary>
        /// Calculation consists solely of recomputing the parent blocks.
        /// </summary>
        protected override void calcImud503()
        {
            calcRazd1();
        }

        /// <summary>
        /// НалПУ1 receives a non-negative total; НалПУ2 receives the absolute value of a negative
        /// total.
        /// </summary>
        const string ID_TB_NAL_PU1 = "НалПУ1";
        const string ID_TB_NAL_PU2 = "НалПУ2";

        /// <summary>
        /// Sums each parent block's matching pages independently. Excluded pages contribute 0.
        /// </summary>
        private void calcRazd1()
        {
            
            var parents = getParentPanels();
            foreach (var p in parents)
            {
                var pair = getPairFromParent(p);
                var coup = getCoupleOfPanelsByKbkOktmo(pair);
                double sumRazd2 = 0;
                double sumRazd3 = 0;
                // With no matching pages both sums stay 0, so the formatted zero goes into НалПУ1.
                if (coup.Count > 0)
                {
                    // Each of the first three matches is put into a slot by its Id; anything that
                    // is neither idRazdel2 nor idRazdel3 lands in razd4Link. Indexes 0 to 2 are
                    // read directly, so the pair's full trio is relied upon.
                    PanelMul razd2Link = null;
                    PanelMul razd3Link = null;
                    PanelMul razd4Link = null;
                    if (coup[0].Id == idRazdel2) razd2Link = coup[0];
                    else if (coup[0].Id == idRazdel3) razd3Link = coup[0];
                    else razd4Link = coup[0];

                    if (coup[1].Id == idRazdel2) razd2Link = coup[1];
                    else if (coup[1].Id == idRazdel3) razd3Link = coup[1];
                    else razd4Link = coup[1];

                    if (coup[2].Id == idRazdel2) razd2Link = coup[2];
                    else if (coup[2].Id == idRazdel3) razd3Link = coup[2];
                    else razd4Link = coup[2];

                    // Non-blank values of the 001 attributes on the idRazdel2 page. If none are
                    // filled, that page contributes 0 even when it has rows.
                    var atrsKodVIdaImuhch = razd2Link.getAtribsById("001").Where(a => !string.IsNullOrWhiteSpace(a.getText())).Select(a => a.getText()).ToList();
                    if (atrsKodVIdaImuhch.Count > 0)
                    {
                        if (razd2Link.Excluded) sumRazd2 = 0;
                        else sumRazd2 = getSumRazdel2(razd2Link, atrsKodVIdaImuhch);
                    }
                    if (razd3Link.Excluded) sumRazd3 = 0;
                    else sumRazd3 = getSumRazdel3(razd3Link);
                    
                }
                // Example: an idRazdel2 sum of 1000 and an idRazdel3 sum of -1500 give -500, so
                // НалПУ1 stays empty and НалПУ2 gets "500". Both boxes are cleared first so a sign
                // change leaves no stale value in the other one.
                var sum = sumRazd2 + sumRazd3;
                p.setValueToTextBoxByIdIfAC("НалПУ1", "");
                p.setValueToTextBoxByIdIfAC("НалПУ2", "");
                if (sum >= 0)
                {
                    string res = getStringFromDouble(sum);
                    p.setValueToTextBoxByIdIfAC("НалПУ1", res);
                }
                else
                {
                    string res = getStringFromDouble(sum * -1);
                    p.setValueToTextBoxByIdIfAC("НалПУ2", res);
                }


            } //foreach (var p in parents)
        } //calcRazd1


        /// <summary>
        /// Takes all non-04 rows minus the 04 contribution; the code list only decides whether the
        /// 04 pass runs. For example, non-04 rows giving 850 and 300 and one 04 row giving 800
        /// yield 1150 − 800 = 350.
        /// </summary>
        private double getSumRazdel2(PanelMul pRazdel2, List<string> listKod)
        {
            bool containsKod04 = listKod.Contains("04");
            double sum = getSumRasOb(pRazdel2, false);
            double sum04 = 0;
            if (containsKod04)
            {
                sum04 = getSumRasOb(pRazdel2, true);
            }
            sum = sum - sum04;
            return sum;
        }

        /// <summary>
        /// A blank or unparseable string counts as 0.
        /// </summary>
        private double getDoubleFromString(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) s = "0";
            var d = CommonUtils.getDoubleOrNull(s);
            if (!d.HasValue) return 0;
            return d.Value;
        }

        /// <summary>
        /// Each РасОб row adds СумНалИсчисл − (СумАвИсчисл + СумЛгУмен); for example, 500 − (200 +
        /// 100) = 200. Exclusion is checked by the caller.
        /// </summary>
        private double getSumRazdel3(PanelMul pRaz3)
        {
            var ras = pRaz3.findPanelsByTagName(RAS_OB);
            double R = 0;
            foreach (var r in ras)
            {
                string a_s = r.findTextBoxValueByTagNameTrimmed("СумНалИсчисл");
                string b_s = r.findTextBoxValueByTagNameTrimmed("СумАвИсчисл");
                string c_s = r.findTextBoxValueByTagNameTrimmed("СумЛгУмен");

                double a = getDoubleFromString(a_s);
                double b = getDoubleFromString(b_s);
                double c = getDoubleFromString(c_s);
                double Rn = a - (b + c);
                R += Rn;
            }
            return R;
        }

        /// <summary>
        /// Serves two passes. With isKod4 false, it sums 220 − (230 + 250) over rows whose 001 is
        /// not "04"; with isKod4 true, it sums min(220 − 250, 260) over the "04" rows. Rows with a
        /// blank 001 are skipped in both passes. For example, with a=1000, b=100, c=50 and d=800, a
        /// non-04 row gives 850 and an 04 row gives min(950, 800) = 800.
        /// </summary>
        private double getSumRasOb(PanelMul pRazdel2, bool isKod4)
        {
            var ras = pRazdel2.findPanelsByTagName(RAS_OB);
            double R = 0;
            for (int i = 0; i < ras.Count; i++)
            {
                var r = ras[i];
                string kod = r.findTextBoxValueTrimmed("001");
                if (string.IsNullOrWhiteSpace(kod)) continue;
                if (!isKod4 && kod == "04") continue;
                if (isKod4 && kod != "04") continue;
                //получаем РасчНал
                PanelMul pRaschNal = r.findPanelByTagName("РасчНал");
                string a_s = pRaschNal.findTextBoxValueByIdTrimmedOrZero("220");
                string b_s = pRaschNal.findTextBoxValueByIdTrimmedOrZero("230");
                string c_s = pRaschNal.findTextBoxValueByIdTrimmedOrZero("250");
                string d_s = pRaschNal.findTextBoxValueByIdTrimmedOrZero("260");
                double a = FormProcGeneric.getDoubleOrZero(a_s);
                double b = FormProcGeneric.getDoubleOrZero(b_s);
                double c = FormProcGeneric.getDoubleOrZero(c_s);
                double d = FormProcGeneric.getDoubleOrZero(d_s);
                double Rn = a - (b + c);
                double Rn1 = a - c;
                double rRes = Math.Min(Rn1, d);
                if (isKod4)
                {
                    R += rRes;
                }
                else
                {
                    R += Rn;
                }
            }
            return R;
        }

        /// <summary>
        /// Validates every РасОб row of an included page. For most two-part fields it checks
        /// leading zeros on both parts, requires both parts or neither, and requires the first to
        /// be no greater than the second when both are integers. For КоэфК only the second part is
        /// checked for leading zeros.
        /// </summary>
        protected override void checkRazd3(List<ErrorItem> a, PanelMul pBig)
        {
            if (pBig.Excluded) return;
            var pas = findPanelMulByTagname(pBig, RAS_OB);
            for (int i = 0; i < pas.Length; i++)
            {
                var pa = pas[i];
                var t_1_1 = pa.findTextBoxById("3КодНалЛьг");
                var t_1_2 = pa.findTextBoxById("t040_3");
                checkKodNalLg(a, t_1_1, t_1_2);

                var t_2_1 = pa.findTextBoxById("3ДолСт");
                var t_2_2 = pa.findTextBoxById("t050");
                checkLeadZeroes(a, t_2_1);
                checkLeadZeroes(a, t_2_2);
                addErrorBothMustBe(a, t_2_1, t_2_2);
                checkDrob(a, t_2_1, t_2_2);

                var t_3_1 = pa.findTextBoxById("3ДоляПравСоб");
                var t_3_2 = pa.findTextBoxById("t030_3");
                checkLeadZeroes(a, t_3_1);
                checkLeadZeroes(a, t_3_2);
                addErrorBothMustBe(a, t_3_1, t_3_2);
                checkDrob(a, t_3_1, t_3_2);

                var t_4_1 = pa.findTextBoxById("3Доля_6.378.2");
                var t_4_2 = pa.findTextBoxById("t035_3");
                checkLeadZeroes(a, t_4_1);
                checkLeadZeroes(a, t_4_2);
                addErrorBothMustBe(a, t_4_1, t_4_2);
                checkDrob(a, t_4_1, t_4_2);

                var t_5_1 = pa.findTextBoxById("3КоэфК");
                var t_5_2 = pa.findTextBoxById("3КоэфК_2");
                checkDrob(a, t_5_1, t_5_2);
                addErrorBothMustBe(a, t_5_1, t_5_2);
                checkLeadZeroes(a, t_5_2);

                var t_6_1 = pa.findTextBoxById("3КодЛгПНС");
                var t_6_2 = pa.findTextBoxById("t70");
                addErrorBothMustBe(a, t_6_1, t_6_2);

                var t_7_1 = pa.findTextBoxById("3КодЛгУмен");
                var t_7_2 = pa.findTextBoxById("t120");
                addErrorBothMustBe(a, t_7_1, t_7_2);
            }
        }

        /// <summary>
        /// Validates the РасОб rows of an included page, with several rules depending on the
        /// ВидИмущ code typed in the row.
        /// </summary>
        protected override void checkRazd2(List<ErrorItem> a, PanelMul pBig)
        {
            if (pBig.Excluded) return;
            var pas = findPanelMulByTagname(pBig, RAS_OB);
            for (int i = 0; i < pas.Length; i++)
            {
                var pa = pas[i];
                var t_vid = pa.findTextBoxByTagName("ВидИмущ");
                string vid = t_vid.getText();
                var t_code1 = pa.findTextBoxById("2КодНалЛьг");
                var t_code2 = pa.findTextBoxById("t160");
                checkKodNalLg(a, t_code1, t_code2);
                // For code "05", a filled benefit code produces a warning, placed on the first
                // part if it is filled and otherwise on the second.
                if (vid == "05" && (t_code1.IsNonEmpty || t_code2.IsNonEmpty))
                {
                    var main = t_code1.IsEmpty ? t_code2 : t_code1;
                    addError(a, main, ErrorItem.LVL_WARN, "при значении", t_vid, "= 5 для организации, исключенной из единого реестра резидентов Особой экономической зоны в Калининградской области до получения свидетельства о выполнении условий инвестиционной декларации строка 160 не заполняется");
                }

                var t_1_1 = pa.findTextBoxById("2ДолСт");
                var t_1_2 = pa.findTextBoxById("t180");
                checkDrob(a, t_1_1, t_1_2);
                //проверка на ведущие нули для дробей
                checkLeadZeroes(a, t_1_1);
                checkLeadZeroes(a, t_1_2);
                addErrorBothMustBe(a, t_1_1, t_1_2);

                // 2ДолСт/t180 are allowed only with code "02" and are required with it. For
                // example, code "01" with t180 = "2" is an error, and code "02" with t180 empty is
                // an error.
                if (vid != "02" && !t_1_1.IsEmpty) addError(a, t_1_1, "заполняется только если", t_vid, "равно 02");
                if (vid != "02" && !t_1_2.IsEmpty) addError(a, t_1_2, "заполняется только если", t_vid, "равно 02");

                if (vid == "02" && t_1_1.IsEmpty)
                {
                    addError(a, t_1_1, "обязательно к заполнению, если", t_vid, "равно 02");
                }
                if (vid == "02" && t_1_2.IsEmpty)
                {
                    addError(a, t_1_2, "обязательно к заполнению, если", t_vid, "равно 02");
                }

                // СумНалПред may be filled only with code "04".
                var t_2 = pa.findTextBoxByTagName("СумНалПред");
                if (!t_2.IsEmpty && vid != "04") addError(a, t_2, "заполняется только если", t_vid, "равно 04");
                
                var t4_1 = pa.findTextBoxById("2КодЛгПНС");
                var t4_2 = pa.findTextBoxById("t200");
                addErrorBothMustBe(a, t4_1, t4_2);
                
                var t5_1 = pa.findTextBoxById("2КодЛгУмен");
                var t5_2 = pa.findTextBoxById("t240");
                addErrorBothMustBe(a, t5_1, t5_2);
            }
        }

        /// <summary>
        /// Same as checkLeadZeroes, except that a lone "0" is accepted.
        /// </summary>
        private void checkLeadZeroesAndZero(List<ErrorItem> a, TextBox1 t1)
        {
            if (t1.IsEmpty) return;
            var s = t1.getText();
            if (s == "0") return;
            
            var sTrim = s.TrimStart('0');
            if (s.Length != sTrim.Length) addError(a, t1, "не должно содержать ведущих нулей");
        }


        /// <summary>
        /// Flags any leading '0'. For example, "007" trims to "7" and the lengths differ; a lone
        /// "0" trims to empty and is flagged too.
        /// </summary>
        private void checkLeadZeroes(List<ErrorItem> a, TextBox1 t1)
        {
            if (t1.IsEmpty) return;
            var s = t1.getText();
            var sTrim = s.TrimStart('0');
            if (s.Length != sTrim.Length) addError(a, t1, "не должно содержать ведущих нулей");
        }

        /// <summary>
        /// The second part is allowed only when the main box is exactly "2012000", and it is
        /// required in that case.
        /// </summary>
        private void checkKodNalLg(List<ErrorItem> a, TextBox1 tMain, TextBox1 tSecond)
        {
            if (!tSecond.IsEmpty && tMain.getText() != "2012000")
            {
                addError(a, tSecond, "заполняется только в случае, если в первой части показателя указан код льготы 2012000");
            }
            if (tMain.getText() == "2012000" && tSecond.IsEmpty)
            {
                addError(a, tSecond, "обязательно к заполнению при", tMain, "равном 2012000");
            }
        }

        /// <summary>
        /// Runs only when both boxes hold integers. Each negative value is flagged, and the first
        /// box is flagged when it is greater than the second. For example, 3 and 2 give an error,
        /// while 1 and 2 pass.
        /// </summary>
        private void checkDrob(List<ErrorItem> a, TextBox1 t1, TextBox1 t2)
        {
            if (!t1.IsInteger || !t2.IsInteger) return;
            long val1 = long.Parse(t1.getText());
            long val2 = long.Parse(t2.getText());
            if (val1 < 0) addError(a, t1, "Значение не может быть отрицательным");
            if (val2 < 0) addError(a, t2, "Значение не может быть отрицательным");
            if (val1 > val2)
            {
                addError(a, t1, "Значение не должно превышать или быть равным", t2);
            }
        }

        /// <summary>
        /// No help content is supplied for any tab.
        /// </summary>
        protected override object getHelpForTabImud503(int i, TabItem ti)
        {
            return null;
        }

        /// <summary>
        /// Adds hint texts keyed by box id, with the [b] markup and \r\n line breaks kept inside
        /// the strings. Dictionary.Add throws if a key is already present, so the map must not hold
        /// these keys beforehand.
        /// </summary>
        protected override void setHintsImud503(Dictionary<string, string> map)
        {
            string p = "Значение строки с [b]кодом 030[/b] определяется:\r\n\r\n1. В случае отсутствия в Декларации Раздела 2 с отметкой 4 по строке \"код вида имущества\" - путем суммирования:\r\n    - разностей значений строк с [b]кодами 220[/b] и суммы значений строк с [b]кодами 230[/b] и [b]250[/b] всех Разделов 2 Декларации с соответствующими кодами по ОКТМО;\r\n    - разностей значений строк с [b]кодами 100[/b] и суммы значений строк с [b]кодами 110[/b] и [b]130[/b] Разделов 3 Декларации с соответствующими кодами по ОКТМО;\r\n\r\n2. В случае наличия в Декларации Раздела 2 с отметкой 4 по строке \"код вида имущества\" - путем суммирования:\r\n    - разностей значений строк с [b]кодами 220[/b] и суммы значений строк с [b]кодами 230[/b] и [b]250[/b] всех Разделов 2 Декларации с отметками 01, 02, 03, 05, 06, 07, 08, 09 и 10 по строке \"код вида имущества\" с соответствующими кодами по ОКТМО, за вычетом минимального из значений:\r\n        • разность значений строк с [b]кодами 220[/b] и [b]250[/b] Раздела 2 Декларации с отметкой 4 по строке \"код вида имущества\";\r\n        • значение строки с [b]кодом 260[/b] Раздела 2 Декларации с отметкой 4 по строке \"код вида имущества\";\r\n    - разностей значений строк с [b]кодами 100[/b] и суммы значений строк с [b]кодами 110[/b] и [b]130[/b] Разделов 3 Декларации с соответствующими кодами по ОКТМО;\r\n\r\nВ случае, если подсчитанное таким образом значение меньше нуля, то строка с [b]кодом 030[/b] оставляется пустой, а полученное значение заносится в строку с [b]кодом 040[/b] без знака \"минус\"";
            map.Add("id30_40", p);
            map.Add("2_190", "при заполнении Раздела 2 с отметкой 02 по строке \"код вида имущества\":\r\n- как произведение разницы значений строк с [b]кодами 150 и 170[/b] на значение строки с кодом 180;\r\nпри заполнении раздела 2 с прочими отметками по строке \"код вида имущества\":\r\n- как разница значений строк с кодами [b]150 и 170[/b] данного раздела;");
            map.Add("2_210", "при заполнении Раздела 2 с отметкой 05 по строке \"код вида имущества\":\r\n- при отражении по строке с кодом [b]160[/b] кода налоговой льготы [b]2010401[/b] в строке с кодом [b]210[/b] указывается налоговая ставка в размере [b]0[/b] процентов;\r\n- при отражении по строке с кодом [b]160[/b] кода налоговой льготы [b]2010402[/b] в строке с кодом [b]210[/b] указывается налоговая ставка в размере, установленном законом Калининградской области, уменьшенная на 50 процентов;");
        }
    }
}
