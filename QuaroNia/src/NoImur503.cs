/*
 * Drives a multi-tab WPF form whose XML section is ИмущАв, extending the generic KBK/OKTMO form
 * with its own import, calculation, validation and XML mapping. Page 1 holds parent panels with a
 * KBK/OKTMO pair each, and every pair owns one copy of page 2 (РасОбДеятРФ) and one of page 3
 * (РасОБНедИО); the copies are found again by comparing their lbl_kbk/lblOktmo values with the
 * parent's tbKbk/tbOktmo1. Loading XML builds one parent and two child tabs per СумНалПУ node.
 * Calculation sums the child pages into each parent's НалПУ, and deleting a child tab also removes
 * its partner tab and parent. loadReferences must run before anything that uses page1, panelParent
 * or the stored page ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using System.Data;

using WpfFormsLib;
using CommonLib;
using CommonLib.util;
using System.Windows.Controls;
using System.Windows;
using WpfFormsLib.forms;
using WpfFormsLib.classes;
using WpfFormsLib.classes.nabivalka;

using System.Windows.Documents;
using CommonWpfLib.utils;
namespace QuaroNia
{
    /// <summary>
    /// Form class for version 5.03; most behaviour is hooked in by overriding base-class steps
    /// (load, check, calc, write, delete, clone).
    /// </summary>
    public class NoImur503 : generic_nbo_oktmo_kbk
    {
      
        PanelMul page1;  // первый раздел
        PanelMul panelParent;  // установщик числа реорганизации, всегда один
        /// <summary>
        /// Id of the page-2 main panel, taken from tab 2 in loadReferences; cloned pages are
        /// matched against this id in isRazdel2Or3 and calcRazd1.
        /// </summary>
        string idRazdel2;
        string idRazdel3;

        /// <summary>
        /// Exact tag of a page-2 panel; check matches it exactly, while deleteRazdel matches it as
        /// a prefix.
        /// </summary>
        private const string TAG_RAZD_2 = "РасОбДеятРФ";
        private const string TAG_RAZD_3 = "РасОБНедИО";
		private const char SLASH='/';

        /// <summary>
        /// Ids of fields written to XML as one "first/second" attribute; each has a partner
        /// TextBox1 in the same grid row, found by getSecondTextBox1.
        /// </summary>
        private List<string> listIdSlashed = new List<string>()
        {
            "2КодНалЛьг","2ДолСт","2КодЛгПНС","2КодЛгУмен","3КодНалЛьг","3ДолСт","3КодЛгПНС","3КоэфК","3КодЛгУмен",
            "3ДоляПравСоб", "3Доля_6.378.2"
        };

        /// <summary>
        /// Id of the computed tax field on each parent panel; it is filled by calcRazd1, written
        /// explicitly in afterOpenTagWriting and read back in xmlLoadParentAndChildren.
        /// </summary>
        private const string ID_TB_NAL_PU1 = "НалПУ";

        private const string RAS_OB = "РасОб";

        /// <summary>
        /// Returns the numeric part after the dot of a four-character value, or -1. For "5.03" the
        /// split gives "03", which parses to 3; a missing attribute, another length, no dot or a
        /// non-numeric tail all give -1.
        /// </summary>
        protected virtual int getLastDigit(XmlAttribute a)
        {
            if (a == null)
                return -1;
            if (a.Value.Length != 4)
                return -1;
            if (!a.Value.Contains("."))
                return -1;
            string[] parts = a.Value.Split(new char[] { '.' });
            int bres = 0;
            if (!int.TryParse(parts[1], out bres))
                return -1;
            return bres;
        }
        /// <summary>
        /// Runs the base import checks first, then adds the version check to the same list.
        /// </summary>
        public override List<ImportCheckItem> checkImportingFormat(XmlDocument doc)
        {
            List<ImportCheckItem> errors = base.checkImportingFormat(doc);
            return checkImportingFormat503(doc, errors);
        }
        /// <summary>
        /// Adds one error when ВерсФорм is missing or malformed, or when its minor part is above 3.
        /// For example "5.02" passes, while "5.04" or "503" fail.
        /// </summary>
        protected virtual List<ImportCheckItem> checkImportingFormat503(XmlDocument doc, List<ImportCheckItem> errors)
        {
            //проверяем версию формата
            XmlAttribute a = doc.DocumentElement.Attributes["ВерсФорм"];
            int bres = getLastDigit(a);
            if (bres == -1 || bres > 3)
                errors.Add(new ImportCheckItem("версия формата", "5.03"));
            return errors;
        }
        protected override string getVersForm()
        {
            return "5.03";
        }
        protected override string getFilePrefix()
        {
            return "NO_IMUR";
        }
        protected override string getMainNodeName()
        {
            return "ИмущАв";
        }
        /// <summary>
        /// Multi-panels serialize themselves through procTags, which receives this form and its
        /// result log; every other element goes to the base writer.
        /// </summary>
        public override void processTags(XmlTextWriter w, UIElement ui)
        {
            PanelMul pm = ui as PanelMul;
            if (pm == null)
                base.processTags(w, ui);
            else
            {
                pm.procTags(w, this, this.sbResLog, "");

                
            }
        }
        protected override string isPanelCanBeCloned(PanelMul p)
        {
            return base.isPanelCanBeCloned(p);
        }
        protected override void afterRefPressed(TextBox1 cbr, Button btn, string val, string valOld, string[] sarr)
        {
            base.afterRefPressed(cbr, btn, val, valOld, sarr);

        }
        protected override string getHashtagForKbk()
        {
            return "imur";
        }
        /// <summary>
        /// Caches the panels this class relies on. Tab index 1 is page 1, and tabs 2 and 3 supply
        /// the ids that identify every page-2 and page-3 copy. panelParent is the first СумНалПУ
        /// panel, used as the template when loading XML.
        /// </summary>
        protected override void loadReferences()
        {
            base.loadReferences();
            page1 = getMainElementOfTabItemByIndexAsPanelMul(1);
            PanelMul p2 = getMainElementOfTabItemByIndexAsPanelMul(2);
            PanelMul p3 = getMainElementOfTabItemByIndexAsPanelMul(3);
            idRazdel2 = p2.Id;
            idRazdel3 = p3.Id;
            panelParent = page1.findPanelByTagName("СумНалПУ");
    
        }

        /// <summary>
        /// All parent panels on page 1 share the id parentOktmoMul, so this returns one entry per
        /// KBK/OKTMO pair block.
        /// </summary>
        private PanelMul[] getParentPanels()
        {
            PanelMul[] parents = findPanelMulById(page1, "parentOktmoMul");
            return parents;
        }

        /// <summary>
        /// A page counts as page 2 or 3 when its Id equals one of the stored ids, so clones that
        /// keep the template's Id match as well.
        /// </summary>
        protected virtual bool isRazdel2Or3(PanelMul pm)
        {
            if (pm.Id != null && (pm.Id == idRazdel2 || pm.Id == idRazdel3))
                return true;
            return false;
        }
        /// <summary>
        /// Restores the first page with this id to its blank, excluded state: it clears all boxes
        /// and both labels, excludes the page, and forbids excluding and cloning it. It then
        /// refreshes the nabivalka buttons and blanks the tab header. It throws when no page has
        /// the id.
        /// </summary>
        protected virtual void resetAndExclude(string id)
        {
            PanelMul[] razdels = getRazdelsById(id);
            if (razdels.Length == 0)
                throw new Exception("Не найден раздел с id=" + id);
            razdels[0].clearTextBoxes();
            //и стереть кбк-октмо
            PanelMul p = razdels[0];
            p.setValueToTextBoxById("lblOktmo", "");
            p.setValueToTextBoxById("lbl_kbk", "");
            
            razdels[0].Excluded = true;
            razdels[0].IsExcludable = false;
            razdels[0].IsClonable = false;
            PanelNabivalka pn = engineLib.getPanelNabivalka(razdels[0]);
            pn.setEnabToButtonsByPageProps(razdels[0]);
            updateHeaderWithOktmo(razdels[0], "");

        }
        /// <summary>
        /// Reads the child-side pair from the label boxes lbl_kbk and lblOktmo, trimmed.
        /// </summary>
        private NoImur503.KBK_OKTMO getPairFromChild(PanelMul p)
        {
            string kbk = p.findTextBoxValueTrimmed("lbl_kbk");
            string oktmo = p.findTextBoxValueTrimmed("lblOktmo");
            KBK_OKTMO pair = new KBK_OKTMO();
            pair.kbk = kbk;
            pair.oktmo = oktmo;
            return pair;

        }
        /// <summary>
        /// Reads the parent-side pair from tbKbk and tbOktmo1, trimmed, so it can be compared with
        /// getPairFromChild.
        /// </summary>
        private NoImur503.KBK_OKTMO getPairFromParent(PanelMul p)
        {
            string kbk = p.findTextBoxValueTrimmed("tbKbk");
            string oktmo = p.findTextBoxValueTrimmed("tbOktmo1");
            KBK_OKTMO pair = new KBK_OKTMO();
            pair.oktmo = oktmo;
            pair.kbk = kbk;
            return pair;
        }
        /// <summary>
        /// Removes the first parent panel whose pair equals the given one, throwing if there is
        /// none. It then repeatedly removes the first matching tab until getTabItemByKbkOktmo finds
        /// no more, so the page-2 and page-3 tabs of that pair both go.
        /// </summary>
        private void deletePArentAndChilds(KBK_OKTMO pair)
        {
            PanelMul[] parents = getParentPanels();
            PanelMul p = null;
            foreach (PanelMul z in parents)
            {
                KBK_OKTMO pair1 = getPairFromParent(z);
                if (pair.kbk == pair1.kbk && pair.oktmo == pair1.oktmo)
                {
                    p = z;
                    break;
                }
            }
            if (p == null)
                throw new Exception(string.Format("Не найдена родительская панель кбк: {0} октмо: {1}!", pair.kbk, pair.oktmo));

            // The parent is detached from whatever Panel contains it, not through the multi-panel
            // API.
            Panel parentP = p.Parent as Panel;
            parentP.Children.Remove(p);
            //и дочерние страницы (вкладку) и панели удалить
            while (true)
            {
                bool toBreak = false;
                TabItem ti = getTabItemByKbkOktmo(pair);
                if (ti != null)
                {
                    tab1.Items.Remove(ti);
                    toBreak = true;
                }
                if (!toBreak)
                    break;
            }
        }

        /// <summary>
        /// Starts at index 1, so tab 0 is never examined; tabs without a main PanelMul, without an
        /// Id or not of page 2/3 are skipped. It returns the first tab whose labels equal the pair,
        /// or null.
        /// </summary>
        private TabItem getTabItemByKbkOktmo(KBK_OKTMO pair)
        {
            for (int i = 1; i < tab1.Items.Count; i++)
            {
                TabItem ti = tab1.Items[i] as TabItem;
                PanelMul mp = getMainElementOfTabItem(ti) as PanelMul;
                if (mp == null)
                    continue;
                if (mp.Id == null)
                    continue;
                if (!isRazdel2Or3(mp))
                    continue;
                KBK_OKTMO pair1 = getPairFromChild(mp);
                if (pair.kbk == pair1.kbk && pair.oktmo == pair1.oktmo)
                {
                    return ti;
                }
            }
            return null;
        }
        /// <summary>
        /// Only the first page found with each stored id is reset.
        /// </summary>
        protected virtual void resetAndExludeRazdel2And3()
        {
            resetAndExclude(idRazdel2);
            resetAndExclude(idRazdel3);
        }

        /// <summary>
        /// Deleting a page-2 or page-3 tab is handled here; other tabs go to the base class. It
        /// returns true after this method has removed or reset the pages, and false when the user
        /// declines or the deletion is refused.
        /// </summary>
        protected override bool deleteRazdel(PanelMul pm, TabItem ti)
        {
            if (isRazdel2Or3(pm))
            {
                //если есть другие панели дочернего уровня - можно удалять
                List<PanelMul> razd2 = findRazdelsByTagNameStart(TAG_RAZD_2);
                List<PanelMul> razd3 = findRazdelsByTagNameStart(TAG_RAZD_3);
                PanelMul[] parents = getParentPanels();
                // Several parents but only one page 2 and one page 3 means the remaining tabs must
                // stay; the message shown explains the refusal.
                if (parents.Length > 1 && razd2.Count == 1 && razd3.Count == 1)
                {
                    engineLib.tell("Нельзя удалить последние две множественные вкладки, если в разделе 1 есть блок, в котором не выбраны КБК/ОКТМО!");
                    return false;
                }
                // With a single parent the pages are not removed: after confirmation both are
                // reset to excluded and the parent's boxes are cleared.
                if (parents.Length == 1) //нельзя удалить последний - выключить - сбросить дочерние
                {
                    bool bo = engineLib.ask("Нельзя удалить последние две множественные вкладки. Привести их в исходное отключенное состояние?");
                    if (!bo)
                        return false;
                    resetAndExludeRazdel2And3();
                    parents[0].clearTextBoxes();
                    return true;
                }
                // In the general case the pair is read from the page being deleted, and its parent
                // and every tab with that pair are removed.
                bool b = engineLib.ask("Удаление этого раздела удалит также парный и родительский. Хотите продолжить?");
                if (b)
                {
                    KBK_OKTMO pair = getPairFromChild(pm);
                    deletePArentAndChilds(pair);
                    return true;
                }
                else
                    return false;
            }
            else return base.deleteRazdel(pm, ti);

        }

        /// <summary>
        /// Builds the combined attribute value: "1" with partner "2" becomes "1/2", and with an
        /// empty partner it is just "1".
        /// </summary>
        private string getSecondSlashValue(TextBox1 t)
        {
            string s = "";
            TextBox1 second = getSecondTextBox1(t);
            if (!second.IsEmpty)
                s = "/" + second.getText();
            return t.getText() + s;
        }

        /// <summary>
        /// Finds the partner field. It takes the Border around t, reads its Grid row, and scans the
        /// elements of that row in the enclosing Grid. It returns the first TextBox1 that is the
        /// first child of a cell and is not t itself, or null when there is none. It throws if the
        /// row is absent from the grid's row map.
        /// </summary>
        private TextBox1 getSecondTextBox1(TextBox1 t)
        {
           
                List<object> pars = t.getParentalsChain();

                
                Border b = t.getFirstParentByType(typeof(Border), pars) as Border;

                int i = Grid.GetRow(b);
               
                Grid g = b.getFirstParentByType(typeof(Grid)) as Grid;

                Dictionary<int, List<UIElement>> map = g.getMapOfRows();
                if (!map.ContainsKey(i))
                    throw new Exception("Не найден ряд " + i);
                List<UIElement> lst = map[i];
                foreach (UIElement u in lst)
                {
                    Border b2 = u as Border;
                    Panel p = b2.Child as Panel;
                    if (p.Children.Count>0 && p.Children[0] is TextBox1)
                    {
                        TextBox1 tnext = p.Children[0] as TextBox1;
                        if (tnext == t)
                        {
                            continue;
                        }
                        else
                        {
                            return tnext;
                        }
                    }

                }



       
            return null;
        }

       
        #region calcs
        /// <summary>
        /// Blank input and input that getDoubleOrNull cannot parse both give 0.
        /// </summary>
        public virtual double getDoubleFromString(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                s = "0";
            double? d = s.getDoubleOrNull();
            if (d == null)
                return 0;
            return d.Value;
        }
        /// <summary>
        /// Sums, over the РасОб blocks of a page-3 copy, the ОтчПер value СумАвИсчисл minus
        /// СумЛгУмен, adding only non-negative differences. For blocks (100, 30) and (20, 50) the
        /// result is 70, because -30 is skipped. An excluded page gives 0.
        /// </summary>
        protected virtual double getSumRazdel3(PanelMul pRaz3)
        {
            double sum = 0;
            if (!pRaz3.Excluded)
            {
                List<PanelMul> lst = pRaz3.findPanelsByTagName(RAS_OB);
                foreach (PanelMul p in lst)
                {
                    PanelMul pOtch = p.findPanelByTagName("ОтчПер");
                    string ssumav = pOtch.findTextBoxValueByTagNameTrimmed("СумАвИсчисл");
                    string ssumlg = pOtch.findTextBoxValueByTagNameTrimmed("СумЛгУмен");
                    double sumav = getDoubleFromString(ssumav);
                    double sumlg = getDoubleFromString(ssumlg);
                    double ressum = sumav - sumlg;
                    if (ressum >= 0)
                    {
                        sum += ressum;
                    }
                    else
                    {
                        continue;
                    }
                }
            }
            return sum;
        }
        /// <summary>
        /// Page-2 counterpart: for each РасОб block with a non-blank field 001 it adds field 230
        /// minus field 250 when that is non-negative; blocks without 001 are ignored and an
        /// excluded page gives 0.
        /// </summary>
        protected virtual double getSumRasOb(PanelMul pRazdel2)
        {
            double sum = 0;
            if (!pRazdel2.Excluded)
            {
                List<PanelMul> rasObs = pRazdel2.findPanelsByTagName(RAS_OB);
                for (int i = 0; i < rasObs.Count; i++)
                {
                    PanelMul prObs = rasObs[i];
                    string skodNalLg = prObs.findTextBoxValueTrimmed("001");
                    if (string.IsNullOrWhiteSpace(skodNalLg))
                        continue;
                    string sNalbaz = prObs.findTextBoxValueByIdTrimmedOrZero("230");
                    string sSumLg = prObs.findTextBoxValueByIdTrimmedOrZero("250");
                    double nalBaz = getDoubleOrZero(sNalbaz);
                    double sumLg = getDoubleOrZero(sSumLg);
                    double sumR = nalBaz - sumLg;
                    if (sumR >= 0)
                    {
                        sum += sumR;
                    }
                    else
                    {
                        continue;
                    }
                }
            }
            return sum;
        }
        protected virtual double getSumRazdel2(PanelMul pRazdel2)
        {
            double sum = getSumRasOb(pRazdel2);
            return sum;

        }

        /// <summary>
        /// Collects every page-2 and page-3 copy whose labels equal the pair, in the order
        /// processRazdels visits them.
        /// </summary>
        private List<PanelMul> getCoupleOfPanelsByKbkOktmo(KBK_OKTMO p)
        {
            List<PanelMul> res = new List<PanelMul>();
            processRazdels((PanelMul pm) =>
            {
                if (isRazdel2Or3(pm))
                {
                    KBK_OKTMO pair = getPairFromChild(pm);
                    if (pair.kbk == p.kbk && pair.oktmo == p.oktmo)
                    {
                        res.Add(pm);
                    }
                }
            }
            );
            return res;
        }

        #endregion

        #region checks
        /// <summary>
        /// Flags each parent's НалПУ whose text starts with a minus sign.
        /// </summary>
        private void checkRazdel1(List<ErrorItem> res)
        {
            PanelMul[] parents = getParentPanels();
            foreach (PanelMul p in parents)
            {
                TextBox1 t = p.findTextBoxById(ID_TB_NAL_PU1);
                if (t.getText().StartsWith("-"))
                    addError(res, t, "может содержать только 0 или положительное значение");
            }

        }
        /// <summary>
        /// Order of checks: base checks, page 1 signs, then each page-2 or page-3 copy by exact
        /// tag, and finally the cross-page rule that each complete pair keeps a child.
        /// </summary>
        public override List<ErrorItem> check()
        {
            List<ErrorItem> res = base.check();
            checkRazdel1(res);
            
            processRazdels((PanelMul p) =>
            {
                if (p.TagName != null && p.TagName == TAG_RAZD_2)
                {
                    checkRazd2(res, p);
                }
                if (p.TagName != null && p.TagName == TAG_RAZD_3)
                {
                    checkRazd3(res, p);
                }
            }
            );
            checkAtLeastOneIncluded(res);
            return res;
        }
		
        /// <summary>
        /// Counts parents whose pair is complete but whose children are all excluded; parents with
        /// a blank KBK or OKTMO are skipped. However many such pairs exist, one error is attached
        /// to page 1.
        /// </summary>
        protected virtual void checkAtLeastOneIncluded(List<ErrorItem> errorList)
        {
            PanelMul p1 = getMainElementOfTabItemByIndexAsPanelMul(1);//страница 1
            List<PanelMul> parents = p1.findPanelsById("parentOktmoMul");
            int empty = 0;
            parents.ForEach((PanelMul p)=> 
            {
                KBK_OKTMO pair = getPairFromParent(p);
                if (!pair.isFull)
                    return;
                List<PanelMul> children = getIncludedChildrenByKbkOktmo(pair.kbk, pair.oktmo);
                if (children.Count == 0)
                {
                    empty++;
                }
            }
            );
            if (empty != 0)
                addError(errorList, p1, "Для некоторых пар КБК/ОКТМО раздела 1 отключены оба дочерних раздела (2 и 3). Один из дочерних разделов должен быть включен");
            
        }
        /// <summary>
        /// Children are recognised here by an Id starting with oktmoChild, not by the stored page
        /// ids, and only non-excluded ones are returned.
        /// </summary>
        private List<PanelMul> getIncludedChildrenByKbkOktmo(string k, string o)
        {
            List<PanelMul> res = new List<PanelMul>();
            processRazdels((PanelMul p) =>
            {
                if (p.Id != null && p.Id.StartsWith("oktmoChild"))
                {
                    KBK_OKTMO pair = getPairFromChild(p);
                    if (pair.kbk == k && pair.oktmo == o && !p.Excluded)
                    {
                        res.Add(p);
                    }
                }
            }
            );
            return res;
        }
        /// <summary>
        /// Validates each РасОб block of a non-excluded page-2 copy. The checks cover the benefit
        /// code against its second part t160, property kind 5 against benefit codes, the share
        /// 2ДолСт/t180 (allowed and required only when ВидИмущ is 2), the paired code/value fields,
        /// and field 250 not exceeding field 230.
        /// </summary>
        protected virtual void checkRazd2(List<ErrorItem> errorList, PanelMul pBig)
        {
            if (pBig.Excluded)
                return;
            PanelMul[] rasOb = pBig.findPanelMulByTagname(RAS_OB);
            for (int z = 0; z < rasOb.Length; z++)
            {
                PanelMul pRasOb = rasOb[z];
                TextBox1 tVi = pRasOb.findTextBoxByTagName("ВидИмущ");
                string vi = tVi.getText();
                TextBox1 kodNalLg = pRasOb.findTextBoxById("2КодНалЛьг");
                TextBox1 kodLgt = pRasOb.findTextBoxById("t160");
                checkKodNalLg(errorList, kodNalLg, kodLgt);
                if (vi == "5" && (kodNalLg.IsNonEmpty || kodLgt.IsNonEmpty))
                {
                    // The warning is attached to whichever of the two fields is filled, preferring
                    // 2КодНалЛьг.
                    TextBox1 t2 = kodNalLg.IsEmpty ? kodLgt : kodNalLg;
                    addError(errorList, t2, ErrorItem.LVL_WARN, "при значении", tVi, "= 5 для организации, исключенной из единого реестра резидентов Особой экономической зоны в Калининградской области до получения свидетельства о выполнении условий инвестиционной декларации строка 130 не заполняется");
                }
                TextBox1 dolSt = pRasOb.findTextBoxById("2ДолСт");
                TextBox1 dolStSec = pRasOb.findTextBoxById("t180");
                checkDrob(errorList, dolSt,dolStSec);
                checkLeadZeroes(errorList, dolSt);
                checkLeadZeroes(errorList, dolStSec);
                addErrorBothMustBe(errorList, dolSt, dolStSec);

                if(vi!="2" && !dolSt.IsEmpty) addError(errorList, dolSt, "заполняется только если", tVi, "равно 2");
                if (vi != "2" && !dolStSec.IsEmpty) addError(errorList, dolStSec, "заполняется только если", tVi, "равно 2");
                if (vi == "2" && dolSt.IsEmpty) {
                    addError(errorList, dolSt, "обязательно к заполнению, если", tVi, "равно 2");
                }
                if (vi == "2" && dolStSec.IsEmpty)
                {
                    addError(errorList, dolStSec, "обязательно к заполнению, если", tVi, "равно 2");
                }
                TextBox1 kodLgtPNS = pRasOb.findTextBoxById("2КодЛгПНС");
                TextBox1 vluPNS = pRasOb.findTextBoxById("t200");
                TextBox1 kodLgtUmen = pRasOb.findTextBoxById("2КодЛгУмен");
                TextBox1 vluUmen = pRasOb.findTextBoxById("t240");
                
                addErrorBothMustBe(errorList, kodLgtPNS, vluPNS);
                addErrorBothMustBe(errorList, kodLgtUmen, vluUmen);
                TextBox1 stImurNeObl = pRasOb.findTextBoxById("СтИмущНеобл");
                if (!kodNalLg.IsEmpty && stImurNeObl.IsEmpty)
                {
                    addError(errorList, stImurNeObl, "должно быть заполнено, если заполнено ", kodNalLg);
                }
                TextBox1 nalBaz = pRasOb.findTextBoxById("250");
                TextBox1 sumLgt = pRasOb.findTextBoxById("230");
                checkNeRavno(errorList, nalBaz, sumLgt);
                addErrorBothMustBe(errorList, kodLgtUmen, nalBaz);
            }

        }

        /// <summary>
        /// Flags a filled field that starts with zeros, e.g. "05" trims to "5" and the lengths
        /// differ; a lone "0" trims to an empty string and is flagged too.
        /// </summary>
        protected virtual void checkLeadZeroes(List<ErrorItem> errorList, TextBox1 t1)
        {
            if(t1.IsEmpty)
                return;
			string s = t1.getText();			
			string ss = s.TrimStart('0');
			if(s.Length != ss.Length)
				addError(errorList, t1, "не должно содержать ведущих нулей");
        }

        /// <summary>
        /// The second part may be filled only when the main code is exactly 2012000, and it must be
        /// filled when the main code is that value.
        /// </summary>
        protected virtual void checkKodNalLg(List<ErrorItem> errorList, TextBox1 tMain, TextBox1 tSecond)
        {
            if (tSecond.IsNonEmpty && tMain.getText() != "2012000")
            {
                addError(errorList, tSecond, "заполняется только в случае, если в первой части показателя указан код льготы 2012000");
            }
            if (tMain.getText()=="2012000" && tSecond.IsEmpty)
            {
                addError(errorList, tSecond, "обязательно к заполнению при", tMain, "равном 2012000");
            }
        }
        /// <summary>
        /// Compares the two parts of a fraction only when both are integers: a negative part is an
        /// error, and so is a numerator above the denominator, so 3/2 fails while 1/2 passes.
        /// </summary>
        protected virtual void checkDrob(List<ErrorItem> errorList, TextBox1 t1, TextBox1 t2)
        {
            if (!t1.IsInteger || !t2.IsInteger)
                return;
            long l1 = long.Parse(t1.getText());
            long l2 = long.Parse(t2.getText());
            if (l1 < 0)
                addError(errorList, t1, "Значение не может быть отрицательным");
            if (l2 < 0)
                addError(errorList, t2, "Значение не может быть отрицательным");
            if (l1 > l2)
            {
                addError(errorList, t1, "Значение не должно превышать", t2);
            }
        }
        /// <summary>
        /// Integer-only check that t1 does not exceed t2; non-integer or empty fields are skipped
        /// silently.
        /// </summary>
        protected virtual void checkNeRavno(List<ErrorItem> errorList, TextBox1 t1, TextBox1 t2)
        {
            if (!t1.IsInteger || !t2.IsInteger)
                return;
            long l1 = long.Parse(t1.getText());
            long l2 = long.Parse(t2.getText());
            if (l1 > l2)
            {
                addError(errorList, t1, "Значение не должно превышать", t2);
            }
        }


        /// <summary>
        /// Validates each РасОб block of a non-excluded page-3 copy. СтИмущНеоблК must not exceed
        /// kada, and the benefit code is checked with its second part t040_3. Both fractions
        /// 3ДолСт/t050 and 3КоэфК/3КоэфК_2 get the fraction, leading-zero and both-or-neither
        /// checks. СумЛгУмен must not exceed СумАвИсчисл, and the code/value pairs must be filled
        /// together.
        /// </summary>
        protected virtual void checkRazd3(List<ErrorItem> errorList, PanelMul pBig)
        {
            if (pBig.Excluded)
                return;
            PanelMul[] rasOb = pBig.findPanelMulByTagname(RAS_OB);
            for (int z = 0; z < rasOb.Length; z++)
            {
                PanelMul pRasOb = rasOb[z];
                TextBox1 tLgt = pRasOb.findTextBoxById("kada");
                TextBox1 tStoimNeObl = pRasOb.findTextBoxById("СтИмущНеоблК");
                


                TextBox1 tklgt = pRasOb.findTextBoxById("3КодНалЛьг");
                TextBox1 tlgt = pRasOb.findTextBoxById("t040_3");
                checkNeRavno(errorList, tStoimNeObl, tLgt);
                checkKodNalLg(errorList, tklgt, tlgt);

                TextBox1 dolSt = pRasOb.findTextBoxById("3ДолСт");
                TextBox1 dolSt2 = pRasOb.findTextBoxById("t050");
                checkLeadZeroes(errorList, dolSt);
                checkLeadZeroes(errorList, dolSt2);
                addErrorBothMustBe(errorList, dolSt, dolSt2);
                checkDrob(errorList, dolSt, dolSt2);

                TextBox1 koef = pRasOb.findTextBoxById("3КоэфК");
                TextBox1 koef2 = pRasOb.findTextBoxById("3КоэфК_2");
                checkDrob(errorList, koef, koef2);
                addErrorBothMustBe(errorList, koef, koef2);
                checkLeadZeroes(errorList, koef);
                checkLeadZeroes(errorList, koef2);

                TextBox1 lgtPNS = pRasOb.findTextBoxById("3КодЛгПНС");
                TextBox1 lgtPNS2 = pRasOb.findTextBoxById("t70");
                TextBox1 lgtLimen = pRasOb.findTextBoxById("3КодЛгУмен");
                TextBox1 lgtLimen2 = pRasOb.findTextBoxById("t120");
                TextBox1 sumLg = pRasOb.findTextBoxById("СумЛгУмен");
                TextBox1 sumAv = pRasOb.findTextBoxById("СумАвИсчисл");

                checkNeRavno(errorList, sumLg, sumAv);
                addErrorBothMustBe(errorList, lgtLimen, sumLg);
                addErrorBothMustBe(errorList, lgtPNS, lgtPNS2);
                addErrorBothMustBe(errorList, lgtLimen, lgtLimen2);
            }
        }
        #endregion
        #region calcs

        /// <summary>
        /// For each parent it finds the two child copies with its pair and writes their sum into
        /// НалПУ. The page-2 part counts only when some field 001 is filled; the page-3 part is
        /// dropped when any 001 value is "4"; excluded pages give 0. For example 500 from page 2
        /// and 120 from page 3 give 620.
        /// </summary>
        private void calcRazd1()
        {
            PanelMul[] parents = getParentPanels();
            foreach (PanelMul p in parents)
            {
               KBK_OKTMO pair = getPairFromParent(p);
                List<PanelMul> couple = getCoupleOfPanelsByKbkOktmo(pair);
                double d2 = 0;
                double d3 = 0;
                if (couple.Count > 0)
                {
                    PanelMul p2 = null;
                    PanelMul p3 = null;
                    // The couple is sorted by Id: whichever entry has the page-2 id becomes p2 and
                    // the other becomes p3.
                    if (couple[0].Id == idRazdel2)
                        p2 = couple[0];
                    else p3 = couple[0];
                    if (couple[1].Id == idRazdel2)
                        p2 = couple[1];
                    else p3 = couple[1];
                    List<ITagableAttrib> lst = p2.getAtribsById("001");
                    List<string> lst1 = lst.Where((ITagableAttrib a) => !string.IsNullOrWhiteSpace(a.getText())).Select((ITagableAttrib a) => a.getText()).ToList();
                    if (lst1.Count > 0)
                    {
                        if (p2.Excluded)
                            d2 = 0;
                        else
                            d2 = getSumRazdel2(p2);
                    }
                    if (lst1.Contains("4"))
                    {
                        d3 = 0;
                    }
                    else
                    {
                        if (p3.Excluded)
                            d3 = 0;
                        else
                            d3 = getSumRazdel3(p3);
                    }
                }
                double res = d2 + d3;
                // The field is blanked first and then set, both through the IfAC setter.
                p.setValueToTextBoxByIdIfAC(ID_TB_NAL_PU1, "");
                string s = getStringFromDouble(res);
               
                p.setValueToTextBoxByIdIfAC(ID_TB_NAL_PU1, s);
            }


        }


       
        /// <summary>
        /// The base calculation runs before the parent sums are rebuilt.
        /// </summary>
        protected override void calc1()
        {

            base.calc1();
            calcImur503();
        }
        protected virtual void calcImur503()
        {
            calcRazd1();
        }
        #endregion

        #region Xml
        public override void xmlLoadFromDoc(XmlDocument doc)
        {
            base.xmlLoadFromDoc(doc);
            xmlLoadFromDocImur503(doc);
        }
        /// <summary>
        /// Rebuilds page 1 and the child tabs from the СумНалПУ nodes under Документ/ИмущАв, and
        /// stops if there are none. The first node fills the existing parent and tabs 2 and 3. Each
        /// later node fills a clone of the parent and is skipped when its KBK or OKTMO is blank;
        /// otherwise fresh copies of tabs 2 and 3 are cloned for it.
        /// </summary>
        protected virtual void xmlLoadFromDocImur503(XmlDocument doc)
        {
            XmlNode n = doc.DocumentElement.SelectSingleNode("Документ/ИмущАв");

            XmlNodeList nl = n.SelectNodes("СумНалПУ");

            if (nl.Count == 0)
                return;

            // These are the template tabs; the later clones are taken from them, so they must be
            // read before their contents are reloaded.
            TabItem pRazd2 = tab1.Items[2] as TabItem;
            
            TabItem pRazd3 = tab1.Items[3] as TabItem;
            OKATO_OKTMO(nl[0], panelParent);

            xmlLoadParentAndChildren(nl[0], panelParent, pRazd2, pRazd3);

            for (int i = 1; i < nl.Count; i++)
            {

                PanelMul pParClone = clonePanelPure(panelParent);


                setValuesToPanelWithStatesFull(pParClone, nl[i]);
                string kbk = pParClone.findTextBoxValueByIdTrimmed("tbKbk");
                string oktmo = pParClone.findTextBoxValueByIdTrimmed("tbOktmo1");
                if (string.IsNullOrWhiteSpace(kbk) || string.IsNullOrWhiteSpace(oktmo))
                    continue;
                TabItem tRazd2Clone = clonePageByTabItem(pRazd2, false, true);
                TabItem tRazd3Clone = clonePageByTabItem(pRazd3, false, true);
                OKATO_OKTMO(nl[i], pParClone);
                xmlLoadParentAndChildren(nl[i], pParClone, tRazd2Clone, tRazd3Clone);
             
            }
        }

        /// <summary>
        /// Fills the parent from the node's attributes; when the node has ОКАТО but no ОКТМО, the
        /// ОКТМО box is parsed from the ОКАТО attribute.
        /// </summary>
        protected virtual void OKATO_OKTMO(XmlNode n, PanelMul pPar)
        {
            //заполнить октмо и выполнить обязатльную конвертацию окато
            XmlNode nn = n;
            PanelMul pp = pPar;
            pp.setValsWithStates(nn, setValueAndStateToAtrib);
            TextBox1 tOktmo = pp.findTextBoxByTagName("ОКТМО");
            XmlAttribute aOktmo = nn.Attributes["ОКТМО"];
            XmlAttribute atrOkato = nn.Attributes["ОКАТО"];
            if (aOktmo == null && atrOkato != null)
            {
                tOktmo.parseNode(nn, "ОКАТО");
            }
        }
        /// <summary>
        /// Links the parent to its two child pages and fills all three from one СумНалПУ node.
        /// </summary>
        private void xmlLoadParentAndChildren(XmlNode n, PanelMul pPar, TabItem pRazd2, TabItem pRazd3)
        {


            //создаем линки
            PanelMul pRazd2p = this.getMainElementOfTabItem(pRazd2) as PanelMul;
            PanelMul pRazd3p = this.getMainElementOfTabItem(pRazd3) as PanelMul;
            // A new 32-hex-digit GUID ties the parent's NameRef to the Ref of both child pages.
            pPar.NameRef = Guid.NewGuid().ToString("N");
            pRazd2p.Ref = pPar.NameRef;
            pRazd3p.Ref = pPar.NameRef;

            //грузим реквизиты парента, а 001 и октмо потом 
            setValuesToPanelWithStates(pPar, n);
            // НалПУ is read back explicitly because afterOpenTagWriting writes it as an attribute
            // of СумНалПУ.
            XmlAttribute aNalPU1 = n.Attributes[ID_TB_NAL_PU1];
            if (aNalPU1 != null)
            {
                pPar.setValueToTextBoxById(ID_TB_NAL_PU1, aNalPU1.Value);
            }

            XmlNode nRazdel2 = n.SelectSingleNode(TAG_RAZD_2);
            XmlNode nRazdel3 = n.SelectSingleNode(TAG_RAZD_3);
            // A child page whose section is missing from the node is loaded as excluded.
            pRazd2p.Excluded = nRazdel2 == null ? true : false;
            pRazd3p.Excluded = nRazdel3 == null ? true : false;
            //загрузить куда надо октмо и окбк с получением СПН

            string sKBK = n.ReadAttr("КБК");
            // ОКАТО is used when ОКТМО is blank, matching the conversion in OKATO_OKTMO.
            string sOKTMO = n.ReadAttr("ОКТМО");
            if(string.IsNullOrWhiteSpace(sOKTMO))
                sOKTMO = n.ReadAttr("ОКАТО");
            setKbkOktmo(pRazd2p, sKBK, sOKTMO);
            setKbkOktmo(pRazd3p, sKBK, sOKTMO);
            //загрузить раздел2 и 3
            xmlRazdel2Or3(nRazdel2, pRazd2p);
            xmlRazdel2Or3(nRazdel3, pRazd3p);
            string call = getJoined(sOKTMO, sKBK);
            updateHeaderWithOktmo(pRazd2p, call);
            updateHeaderWithOktmo(pRazd3p, call);
            // A page may be excluded by the user only when it carries a KBK or an OKTMO label.
            pRazd2p.IsExcludable = isHasKbkOktmo(pRazd2p);
            pRazd3p.IsExcludable = isHasKbkOktmo(pRazd3p);

        }

        /// <summary>
        /// True when either label is non-blank, not both.
        /// </summary>
        protected virtual bool isHasKbkOktmo(PanelMul p)
        {
            string k = p.findTextBoxValueTrimmed("lbl_kbk");
            string o = p.findTextBoxValueTrimmed("lblOktmo");
            return !string.IsNullOrWhiteSpace(k) || !string.IsNullOrWhiteSpace(o);
        }
        protected virtual void setKbkOktmo(PanelMul p, string k, string o)
        {
            p.setValueToTextBoxById("lbl_kbk", k);
            p.setValueToTextBoxById("lblOktmo", o);
        }
        void log1(string s)
        {
        }
        /// <summary>
        /// Clones the template РасОб block once per РасОб node and fills each clone. The clone list
        /// is indexed in step with the nodes, and updatePanelsMapId must run before the bl1–bl5 and
        /// blKad lookups. A null node leaves the page untouched.
        /// </summary>
        private void xmlRazdel2Or3(XmlNode n2, PanelMul p2)
        {
            if (n2 == null)
                return;
            XmlNodeList nodes = n2.SelectNodes(RAS_OB);//получили узлы 
            PanelMul pRasOb = p2.findPanelByTagName(RAS_OB);
            List<PanelMul> lst = xmlClonePanelsFromNodesList(pRasOb, nodes);
            for (int i = 0; i < nodes.Count; i++)
            {
                lst[i].updatePanelsMapId();
                //загрузить виды имущества
                lst[i].setValueToTextBoxByTagNameFromAtr("ВидИмущ", nodes[i]);
                PanelMul pStoimMes = lst[i].findPanelByTagName("СтоимМес");
                XmlNode nStTec = nodes[i].SelectSingleNode("ДанРас/СтоимМес");
                xmlLoadPanelWithSubPanels(pStoimMes, nStTec, (XmlNode n, PanelMul p) =>
                {
                    p.setValuesFromAtribs(n);
                });
                // СтОстВс is stored as element text, not as an attribute, so it is set directly
                // into the bl5 box along with its _AC_ attribute.
                if (nStTec != null)
                {
                    XmlNode nn = nStTec.SelectSingleNode("СтОстВс");
                    if (nn != null)
                    {
                        PanelMul pnInv = lst[i].getPanelFromIdMap("bl5");

                        TextBox1 t1 = pnInv.findTextBoxByTagName("СтОстВс");
                        setACattrPure(t1, nn,"_AC_");
                        t1.Text = nn.InnerText;
                    }
                }

                Dictionary<string, PanelMul> pp = lst[i].mapPanelsId;
                PanelMul p2r1 = lst[i];
                PanelMul pRaz2Part1 = p2r1.getPanelFromIdMap("bl1");
                PanelMul pKad = p2r1.getPanelFromIdMap("bl2");
                PanelMul pInv = p2r1.getPanelFromIdMap("bl3");
                PanelMul pEd = p2r1.getPanelFromIdMap("bl4");
                XmlNode nRasOb1 = nodes[i];
                XmlNode nRasob = nRasOb1.SelectSingleNode("ДанРас");
                // ДанРас and ОтчПер attributes are applied to the same four blocks bl1–bl4, and
                // СведСтКад goes to blKad.
                if (nRasob != null)
                {
                    setValuesToPanelWithStates(pRaz2Part1, nRasob);
                   setValuesToPanelWithStates(pKad, nRasob);
                    setValuesToPanelWithStates(pInv, nRasob);
                    setValuesToPanelWithStates(pEd, nRasob);
                    XmlNode nSvStKad = nRasob.SelectSingleNode("СведСтКад");
                    if (nSvStKad != null)
                    {
                        PanelMul pKad1 = p2r1.getPanelFromIdMap("blKad");
                        setValuesToPanelWithStates(pKad1, nSvStKad);
                    }
                }
                nRasob = nodes[i].SelectSingleNode("ОтчПер");
                if (nRasob != null)
                {
                    setValuesToPanelWithStates(pRaz2Part1, nRasob);
                    setValuesToPanelWithStates(pKad, nRasob);
                    setValuesToPanelWithStates(pInv, nRasob);
                    setValuesToPanelWithStates(pEd, nRasob);
                }

            }

        }
        /// <summary>
        /// When the СумНалПУ element has just been opened, the parent's НалПУ box is written as its
        /// attribute.
        /// </summary>
        protected override void afterOpenTagWriting(XmlTextWriter w, UIElement ui, string tag)
        {
            base.afterOpenTagWriting(w, ui, tag);
			if(tag == "СумНалПУ")
			{
				 PanelMul p = ui as PanelMul;
                TextBox1 t = p.findTextBoxById(ID_TB_NAL_PU1);
                if (this.IsDatabaseSaveLoad)
                {
                    writeTagableAttrib(w, t);
                }
                else
                {
                    writeTagableAttrib(w, t);
                }
			}
		}
        /// <summary>
        /// Slashed fields are written as "first/second"; every other field uses the base value.
        /// </summary>
        protected override string processAtrValue(TextBox1 tb)
        {
            if (listIdSlashed.Contains(tb.Id))
            {
                return getSecondSlashValue(tb);
            }
            
            return base.processAtrValue(tb);
        }

        /// <summary>
        /// Reverse of processAtrValue: "1/2/3" puts "2/3" into the partner field and returns "1"
        /// for this field. A value without a slash is returned whole and the partner is left
        /// unchanged.
        /// </summary>
        protected override string processAtrValueBeforeSet(ITagableAttrib a, string s, object o)
        {
            if (listIdSlashed.Contains(a.Id))
            {
                string[] arr = s.Split(SLASH);
                if (arr.Length > 1)
                {
                    List<string> lst = new List<string>(arr);
                    TextBox1 tSecond = getSecondTextBox1(a as TextBox1);
                    lst.RemoveAt(0);
                    tSecond.Text = string.Join(SLASH.ToString(), lst.ToArray());
                }
                return arr[0];
            }
            return base.processAtrValueBeforeSet(a, s, o);
        }

        protected override string processTagName(ITagableAttrib a)
        {
            return base.processTagName(a);
        }
        #endregion

        #region interface
        /// <summary>
        /// The ПНС code lists are narrowed with the requisite 2012400 and the Умен lists with
        /// 2012500; other fields use the base filter.
        /// </summary>
        public override string[] filterRef(string[] sarr1, TextBox1 cbr)
        {
            //providing - filter for 2КодЛгПНС, 3КодЛгПНС, 2КодЛгУмен, 3КодЛгУмен
            if (cbr.Id=="2КодЛгПНС" || cbr.Id=="3КодЛгПНС")
            {
                return filterByRequisit(sarr1, new string[] { "2012400" });
            }
            if (cbr.Id=="2КодЛгУмен"|| cbr.Id=="3КодЛгУмен")
            {
                return filterByRequisit(sarr1, new string[] { "2012500" });
            }

            return base.filterRef(sarr1, cbr);

        }

        
        /********************интерфейсные функции************************************/
        protected override string[] filterRefPeriod(string[] sarr1, string[] sa, string[] arr2)
        {
            // Picks period codes by the index of the form's period. An index past the reference
            // list is logged and the first entry is returned. Index 0 takes the first entry,
            // indices 1 and 2 add their two listed codes, and any other index adds nothing.
            int res = PeriodItem.getIndexOfPeriod(FormInfo.PeriodOnForm.Period);
            List<string> lst = new List<string>();
            if (res > sa.Length-1)
            {
                engineLib.log(string.Format("ошибка фильтрации периодов: в справочнике элементов {0}, а индекс на форме {1}. возвращаем первый из справочника",sa.Length,res),false);
                lst.Add(sa[0]);
                return lst.ToArray();
            }
            if (res == 0)
            {
                lst.Add(sa[res]);
            }
            if (res == 1)
            {
                lst.Add("17 – полугодие (II квартал)");
                lst.Add("31 – полугодие (II квартал) (код применяется до 2016 года)");
            }
            if (res == 2)
            {
                lst.Add("18 – девять месяцев (III квартал)");
                lst.Add("33 – девять месяцев (III квартал) (код применяется до 2016 года)");
            }
            // When reorganisation codes are supplied, the two lists must have equal length or an
            // exception is thrown; the same index rules then add the reorganisation codes.
            if (arr2 != null)
            {
                if (arr2.Length != sa.Length)
                    throw new Exception(string.Format("не совпадает количество периодов простых ({0}) и для реорганизации/ликвидации ({1})", sa.Length, arr2.Length));
                if (res == 0)
                {
                    lst.Add(arr2[res]);
                }
                if (res == 1)
                {
                    lst.Add("47 – полугодие (II квартал) при реорганизации (ликвидации) организации");
                    lst.Add("52 – полугодие (II квартал) при реорганизации (ликвидации) организации (код применяется до 2016 года)");
                }
                if (res == 2)
                {
                    lst.Add("48 – девять месяцев (III квартал) при реорганизации (ликвидации) организации");
                    lst.Add("53 – девять месяцев (III квартал) при реорганизации (ликвидации) организации (код применяется до 2016 года)");
                }
            }

            return lst.ToArray();
        }
        /// <summary>
        /// Reorganisation codes as "code – text" lines separated by CRLF.
        /// </summary>
        protected override string getReorgString()
        {
            string sres = "1 – преобразование\r\n" +
"2 – слияние\r\n" +
"3 – разделение\r\n" +
"5 – присоединение\r\n" +
"6 – разделение с одновременным присоединением";
            return sres;
        }
        /// <summary>
        /// Ordinary period codes in the same line format.
        /// </summary>
        protected override string getRefContentPeriods()
        {
            return "21 – I квартал\r\n" +
"17 – полугодие (II квартал)\r\n" +
"31 – полугодие (II квартал) (код применяется до 2016 года)\r\n" +
"18 – девять месяцев (III квартал)\r\n" +
"33 – девять месяцев (III квартал) (код применяется до 2016 года)";
        }
        /// <summary>
        /// Reorganisation period codes, in the same order as the ordinary list.
        /// </summary>
        protected override string getRefContentPeriodsReorg()
        {
            return "51 – I квартал при реорганизации (ликвидации) организации\r\n" +
"47 – полугодие (II квартал) при реорганизации (ликвидации) организации\r\n" +
"52 – полугодие (II квартал) при реорганизации (ликвидации) организации (код применяется до 2016 года)\r\n" +
"48 – девять месяцев (III квартал) при реорганизации (ликвидации) организации\r\n" +
"53 – девять месяцев (III квартал) при реорганизации (ликвидации) организации (код применяется до 2016 года)";
        }
        public override void init(XmlDocument doc)
        {
            base.init(doc);

        }
        /// <summary>
        /// Sets the exclusion flag of the named sub-panel; the caller passes the state to force.
        /// </summary>
        private void setState(PanelMul p, string id, bool excl)
        {
            PanelMul p1 = p.findPanelById(id);
            p1.Excluded = excl;
        }
        /// <summary>
        /// Writes a raz3excl element after the base extra information.
        /// </summary>
        protected override void writeExtraInfo(XmlTextWriter w)
        {
            base.writeExtraInfo(w);
            w.WriteStartElement("raz3excl");
            processRazdels((PanelMul p) =>
            {
                if (p.Id == "oktmoChild3")
                {
                    List<PanelMul> lm = p.findPanelsByTagName("");
                }
            });
            w.WriteEndElement();

        }
        /// <summary>
        /// Keeps blKad and blInv mutually exclusive: when one of them changes, the other one inside
        /// the nearest parent PanelMul is set to the opposite of this panel's Excluded value at the
        /// time of the call.
        /// </summary>
        public override void OnPanelExcluding(PanelMul p)
        {
            base.OnPanelExcluding(p);
            string kad = "blKad";
            string inv = "blInv";
            if (p.Id == kad || p.Id == inv)
            {
                PanelMul pm = p.getFirstParentByType(typeof(PanelMul)) as PanelMul;
                if (p.Id == kad)
                    setState(pm, inv, !p.Excluded);
                else
                    setState(pm, kad, !p.Excluded);

            }
        }
        /// <summary>
        /// Only abonents for which isUl is true pass; the rest are rejected before the base test.
        /// </summary>
        public override bool IsGoodAbonentType(Abonent a)
        {
            if (!a.isUl())
                return false;
            return base.IsGoodAbonentType(a);
        }

        /// <summary>
        /// Child pages set up for a parent can never be cloned on their own.
        /// </summary>
        protected override void setInitialDataToChild(PanelMul c, string nameRef)
        {
            base.setInitialDataToChild(c, nameRef);
            c.IsClonable = false;
        }
        /// <summary>
        /// A cloned child page may be excluded but not cloned again.
        /// </summary>
        protected override void afterChildClone(PanelMul p)
        {
            base.afterChildClone(p);
            p.IsExcludable = true;
            p.IsClonable = false;
        }



        /// <summary>
        /// Clearing the first parent block also resets pages 2 and 3 to their excluded state, and
        /// the base step is skipped in that case.
        /// </summary>
        protected override void beforeClearPanelSingle(PanelMul panelMul)
        {
            if (panelMul.Id == "parentOktmoMul" && panelMul == getParentPanels()[0])
                resetAndExludeRazdel2And3();
            else base.beforeClearPanelSingle(panelMul);
        }
        protected override void setHints(Dictionary<string, string> map)
        {
            base.setHints(map);
            setHintsImur503(map);
        }
        /// <summary>
        /// Adds hint texts under the keys 2_150, 2_170 and 2_210; Dictionary.Add throws if the base
        /// class has already added any of these keys.
        /// </summary>
        protected virtual void setHintsImur503(Dictionary<string, string> map)
        {
            map.Add("2_150", "-при представлении Расчета за первый квартал как частное от деления на 4 суммы значений по графе 3 строк с [b]кодами 020 - 050[/b];\r\n\r\n" +
"-при представлении Расчета за полугодие как частное от деления на 7 суммы значений по графе 3 строк с [b]кодами 020 - 080[/b];\r\n\r\n" +
"-при представлении Расчета по авансовому платежу за 9 месяцев как частное от деления на 10 суммы значений по графе 3 строк с [b]кодами 020 - 110[/b];");
            map.Add("2_170", "-при представлении Расчета за первый квартал как частное от деления на 4 суммы значений по графе 4 строк с [b]кодами 020 - 050[/b];\r\n\r\n" +
"-при представлении Расчета за полугодие как частное от деления на 7 суммы значений по графе 4 строк с [b]кодами 020 - 080[/b];\r\n\r\n" +
"-при представлении Расчета за полугодие как частное от деления на 10 суммы значений по графе 4 строк с [b]кодами 020 - 110[/b];");
map.Add("2_210", "-при отражении по строке с [b]кодом 130[/b] кода налоговой льготы [b]2010401[/b] в строке с [b]кодом 170[/b] указывается налоговая ставка в размере 0 процентов;\r\n\r\n" +
"-при отражении по строке с [b]кодом 130[/b] кода налоговой льготы [b]2010402[/b] в строке с [b]кодом 170[/b] указывается налоговая ставка в размере, установленном законом Калининградской области, уменьшенная на 50 процентов;");
        }
        #endregion
        #region classes
        /// <summary>
        /// Value pair used to match parents with child pages by plain string equality of trimmed
        /// values.
        /// </summary>
        struct KBK_OKTMO
        {

            public string kbk { get; set; }
            public string oktmo { get; set; }
            /// <summary>
            /// True only when both the KBK and the OKTMO are non-blank; checkAtLeastOneIncluded
            /// skips pairs that are not full.
            /// </summary>
            public bool isFull
            {
                get
                {
                    return !string.IsNullOrWhiteSpace(kbk) && !string.IsNullOrWhiteSpace(oktmo);
                }
            }
        }

        #endregion
    }
}
