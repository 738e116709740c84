/*
 * Defines a declaration form for the NO_DOHINORG file, whose main node is ДохИнОрг and which
 * accepts only abonents where isUl() is true. setHandlers attaches expression rules (err1–err11)
 * to fields of СумНалПУКод and ДохРасчНал panels and collects those fields in listCheckMore.
 * check() runs the base checks, then four hand-coded cross-section checks, then queues and
 * evaluates those expression rules. setHandlers must therefore run before check(), and
 * loadReferences must run before check() so that tbNomCorrA is set. The class also keeps the
 * СведЮЛ/СведФЛ panels mutually exclusive, rejects repeated КодДох values and pads НомерУник
 * values to 12 digits.
 */
using CommonWpfLib.utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using WpfFormsLib;
using WpfFormsLib.classes;
using WpfFormsLib.classes.fake;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.forms;

namespace QuaroNia {




    public class NoDohinorg501 : generic_nbo_reorg {
        /// <summary>
        /// page1 is the PanelMul behind the tab at index 1; it is assigned in loadReferences.
        /// </summary>
        private PanelMul page1;
        private PanelMul panelParent;

        const string ID_SVED_UL = "СведЮЛ";
        const string ID_SVED_FL = "СведФЛ";

        protected override string getFilePrefix() {
            return "NO_DOHINORG";
        }

        protected override string getMainNodeName() {
            return "ДохИнОрг";
        }

        protected override string getHashtagForKbk() {
            return "dohinorg";
        }

        public override bool IsGoodAbonentType(Abonent a) {
            if( ! a.isUl()) return false;
            return base.IsGoodAbonentType(a);
        }
        public override void init(XmlDocument doc) {
            base.init(doc);


        }

        /// <summary>
        /// НомКорр box from pageFirst, set in loadReferences; check40_50_140 reads it and returns
        /// early when its value is above zero.
        /// </summary>
        TextBox1 tbNomCorrA;

        protected override void loadReferences() {
            base.loadReferences();

            // The tab index matters: findPanelByTagName below searches only inside this page.
            page1 = getMainElementOfTabItemByIndexAsPanelMul(1);


            panelParent = page1.findPanelByTagName("СумНалПУ");
            tbNomCorrA = findTextBoxById(pageFirst, "НомКорр");
        }

        public override bool isPanelCanBeClone(PanelMul p) {
            if (p.Id != null && p.Id == "KodDohod") {
                return false;
            }
            return base.isPanelCanBeClone(p);
        }

        /// <summary>
        /// For each p3_3 panel that is not excluded and has КодПрЛиц "2" or "4", this sets whether
        /// its СведФЛ panel is required. When both ДатаСобщ and НомСобщ are filled, СведФЛ is
        /// required only if it already holds text; when either is blank, it is always required. Any
        /// other code leaves Required unchanged.
        /// </summary>
        protected override void manualCondiReq() {
            base.manualCondiReq();

            var arr = findPanelMulById("p3_3");

            foreach (var p in arr) {
                if (p.Excluded) continue;
                var tbKod = p.findTextBoxById("КодПрЛиц");
                var svedNalDohod = p.findPanelByTagName("СобщНалНО");
                var dataSoob = svedNalDohod.findAtribById("ДатаСобщ");
                var tbNomSoob = svedNalDohod.findTextBoxById("НомСобщ");
                var ДанForSub = p.findPanelByTagName(ID_SVED_FL);
                if (tbKod.Text == "4" || tbKod.Text == "2") {
                    if ((dataSoob as ITagableAttrib).getText() != "" && tbNomSoob.getText() != "") {
                        if (!ДанForSub.IsEmptyText) {
                            ДанForSub.Required = true;
                        } else {
                            ДанForSub.Required = false;
                        }
                    } else {
                        ДанForSub.Required = true;
                    }
                }
            }
        }


        /// <summary>
        /// Runs only when НомКорр is zero or below. For each НалВыплДохКод row with a non-blank
        /// КодДох, it compares СумУплКв + СумУплНеПер with the sum of СумНалогР over the
        /// non-excluded p3_2 panels that have the same КодДох. Example: 100 + 50 against matching
        /// rows of 60 and 90 gives 150 = 150, so no warning. Both sides are doubles compared
        /// exactly.
        /// </summary>
        private void check40_50_140(List<ErrorItem> a) {
            int kod = tbNomCorrA.getInteger();
            if (kod > 0) return;

            PanelMul[] panels = findPanelMulByTagname("НалВыплДохКод");
            PanelMul[] panels2 = findPanelMulById("p3_2");
            foreach (var p1 in panels) {
                string kodDoh = p1.findTextBoxValueByIdTrimmed("КодДох");
                if (String.IsNullOrWhiteSpace(kodDoh)) {
                    continue;
                }
                double kv = FormProcGeneric.getDoubleOrZero(p1.findTextBoxValueByIdTrimmed("СумУплКв"));
                double nekv = FormProcGeneric.getDoubleOrZero(p1.findTextBoxValueByIdTrimmed("СумУплНеПер"));
               
                // listNamesAll gathers the codes of every non-excluded p3_2 panel, not only the
                // matching ones, so it can be used for the missing-code test below.
                List<string> listNamesAll = new List<string>();
                List<TextBox1> listDoh = new List<TextBox1>(); ;

                foreach (var p2 in panels2) {
                    if (p2.Excluded) continue;
                    string kodDoh2 = p2.findTextBoxValueByIdTrimmed("КодДох");
                    listNamesAll.Add(kodDoh2);
                    if (kodDoh == kodDoh2) {
                        var tb = findTextBoxById(p2, "СумНалогР");
                        listDoh.Add(tb);
                    }
                }

               

                double total = sumElemsInArray(listDoh.ToArray());

                if (total != kv+nekv) {
                    addError(a,p1, ErrorItem.LVL_WARN, "ст. 040 + ст. 050 (с одним из КД по ст. 010 от 01 до 28) должна быть равна сумме ст. 140 пр. 3.2 Р. 3 (с соответствующим КД по ст. 020) "
                        );
                }


                string[] x = listNamesAll.ToArray();
                // The missing-code warning is skipped when no non-excluded p3_2 panel exists,
                // because x is then empty.
                if (!x.Contains(kodDoh) && x.Length!=0) {
                    addError(a,p1, ErrorItem.LVL_WARN, "По указанному в разделе 2 Коду дохода отсутствует подраздел 3.2");
                }
            }
        }

        private string err1 = @"if ('[СтавкаНал]'=='0' || '[СтавкаНал]'=='99.99')
{
(EMPTY || VALUE=='0')
}
else
{
true
}
/*==При указании по строке 070 показателя «0-.--» или «99.99» строки 080 - 140 не заполняются==*/";

        private string err2 = @"if ('[КодПрЛиц]'=='2' || '[КодПрЛиц]'=='4' )
{
EMPTY
}
else
{
true
}
/*==В случае если по строке 020 «Код признака лица» подраздела 3.3 Раздела 3 по соответствующему уникальному номеру указан цифровой код «2» или цифровой код «4», строки 070-140, 160 подраздела 3.2 не заполняются==*/";

        private string err2_2 = @"if ('[КодПрЛиц]'=='2' || '[КодПрЛиц]'=='4' )
{
(EMPTY || VALUE=='0')
}
else
{
true
}
/*==В случае если по строке 020 «Код признака лица» подраздела 3.3 Раздела 3 по соответствующему уникальному номеру указан цифровой код «2» или цифровой код «4», строки 070-140, 160 подраздела 3.2 не заполняются==*/";

        /// <summary>
        /// Registered on НалПУ by SumNalPuP, together with err4.
        /// </summary>
        private string err3 = @"sum(p1\НалПУ) == (sum(p2\СумУплКв) + sum(p2\СумУплНеПер))
/*==!WARN!Сумма стр. 040 Раздела 1 не равна сумме строк 040, 050 Раздела 2==*/";

        /// <summary>
        /// Applies only when titul НомКорр is '0', the same case in which check40_50_140 runs.
        /// </summary>
        private string err4 = @"if ('[titul\НомКорр]'=='0')
{
sum(p1\НалПУ) == sum(p3_2\СумНалогР)
}
else
{
true
}
/*==!WARN!Сумма стр. 040 Раздела 1 не равна сумме стр. 140 подраздела 3.2==*/";

        /// <summary>
        /// err5–err9 are all registered on СтавкаНал. Their КодДох groups do not overlap, so at
        /// most one of them constrains a given code. Codes outside every group, such as 10, fall
        /// through to true in all five.
        /// </summary>
        private string err5 = @"if ('[КодДох]'=='01' || '[КодДох]'=='02' || '[КодДох]'=='03' || '[КодДох]'=='04' || '[КодДох]'=='05')
{
VALUE == 15
}
else
{
true
}
/*==!WARN!стр. 070 д.б. равна 15%, если стр. 020 = 01 - 05. Если присутствует факт применения пониженной ставки налога/освобождения от налога, игнорируйте контроль==*/";

        private string err6 = @"if ('[КодДох]'=='06' || '[КодДох]'=='07' || '[КодДох]'=='08')
{
VALUE == 30
}
else
{
true
}
/*==!WARN!стр. 070 д.б. равна 30%, если стр. 020 = 06 - 08. Если присутствует факт применения пониженной ставки налога/освобождения от налога, игнорируйте контроль==*/";

        private string err7 = @"if ('[КодДох]'=='09' || '[КодДох]'=='11' || '[КодДох]'=='12'|| '[КодДох]'=='13'|| '[КодДох]'=='18'|| '[КодДох]'=='26'|| '[КодДох]'=='27'|| '[КодДох]'=='28')
{
VALUE == 20
}
else
{
true
}
/*==!WARN!стр. 070 д.б. равна 20%, если стр. 020 = 09, 11 - 13, 18, 26 - 28. Если присутствует факт применения пониженной ставки налога/освобождения от налога, игнорируйте контроль==*/";

        private string err8 = @"if ('[КодДох]'=='19' || '[КодДох]'=='20' || '[КодДох]'=='21')
{
(VALUE == 20 || VALUE == 10)
}
else
{
true
}
/*==!WARN!стр. 070 д.б. равна 10% или 20%, если стр. 020 = 19, 20, 21. Если присутствует факт применения пониженной ставки налога/освобождения от налога, игнорируйте контроль==*/";

        private string err9 = @"if ('[КодДох]'=='22')
{
VALUE == 10
}
else
{
true
}
/*==!WARN!стр. 070 д.б. равна 10%, если стр. 020 = 22. Если присутствует факт применения пониженной ставки налога/освобождения от налога, игнорируйте контроль==*/";

        private string err10 = @"if ('[Валюта]'=='643' && VALUE > '0')
{
VALUE == '[СумНалогР]'
}
else
{
true
}
/*==!WARN!если стр. 100 > 0, а стр. 050 = 643, то стр. 140 должна быть = стр. 100==*/";

        /// <summary>
        /// Registered on СумНалогР. When both СумНалог and КурсПрчислБюдж are positive, it expects
        /// the rounded product, for example 10 × 75.5 = 755.
        /// </summary>
        private string err11 = @"if ([СумНалог] > 0 && [КурсПрчислБюдж] > 0)
{
VALUE == Math.round([СумНалог]*[КурсПрчислБюдж])
}
else
{
true
}
/*==!WARN!если стр. 100 > 0 и стр. 120 > 0, то стр. 140 должна быть = стр. 100 * стр. 120==*/";

        /// <summary>
        /// For each p3_2 panel that is not excluded, it gathers КодПрЛиц from its non-excluded
        /// СвЛицПравДох sub-panels. If any of them is "2" or "4", every filled field among the
        /// rate, amount, rate-base and date fields is reported with message cb.
        /// </summary>
        private void check_kodPrLica(List<ErrorItem> a) {
            const string cb = "В случае если по строке 020 «Код признака лица» подраздела 3.3 Раздела 3 по соответствующему уникальному номеру указан цифровой код «2» или цифровой код «4», строки 070-140, 160 подраздела 3.2 не заполняются";

            var arr = findPanelMulById("p3_2");
            foreach (var p1 in arr) {
                if (p1.Excluded) continue;
                var tb1 = p1.findTextBoxById("СумНалРЕПО");
                var tb2 = p1.findTextBoxById("СумНалог");
                var tb3 = p1.findTextBoxById("КурсПрчислБюдж");
                var tb4 = p1.findTextBoxById("СумНалогР");
                var tb5 = p1.findTextBoxById("СтавкаНал");
                var tb6 = p1.findTextBoxById("ОснПонСтав");

                var er1 = p1.findAtribById("ДатаИсчислНА") as DatePicker1;
                var er2 = p1.findAtribById("СрокУплБюдж") as DatePicker1;
                var er3 = p1.findAtribById("ДатаПрчислБюдж") as DatePicker1;

                var ds = p1.findPanelsByTagName("СвЛицПравДох");
                List<string> naimenList = new List<string>();
                foreach (var d in ds) {
                    if (d.Excluded) continue;
                    var kodPrLica = d.findTextBoxValueByIdTrimmed("КодПрЛиц");
                    naimenList.Add(kodPrLica);
                }



                var naimen = naimenList.ToArray();
                if (naimen.Contains("4") || naimen.Contains("2")) {
                    // A СтавкаНал of "0" is allowed here, unlike the other fields, which must be
                    // empty.
                    if (!tb5.IsEmpty && tb5.getText() != "0") {
                        addError(a, tb5,cb);
                    }
                    error2_4_data(a, er1, cb);
                    error2_4(a, tb1, cb);
                    error2_4(a, tb2, cb);
                    error2_4_data(a, er2, cb);
                    error2_4(a, tb3, cb);
                    error2_4_data(a, er3, cb);
                    error2_4(a, tb4, cb);
                    error2_4(a, tb6, cb);

                }
            }
        }

        /// <summary>
        /// Adds err for the date picker only when it holds a value.
        /// </summary>
        private void error2_4_data(List<ErrorItem> a,DatePicker1 databox1,string err) {
            if (!databox1.IsEmpty) {
                addError(a, databox1, err);
            }
        }
        /// <summary>
        /// Adds err for the text box only when it holds a value.
        /// </summary>
        private void error2_4(List<ErrorItem> a, TextBox1 tb1,string err) {
            if (!tb1.IsEmpty) {
                addError(a, tb1, err);
            }
        }

        /// <summary>
        /// Compares each row's СумУплПред with СумНачПер of the НалВыплДохКод node that has the
        /// same КодДох in the previous document. It does nothing when there is no previous
        /// document. A row is skipped when its code is blank, when no matching node or attribute
        /// exists, or when the attribute does not parse as a number.
        /// </summary>
        private void check30_20(List<ErrorItem> a) {
            var doc = FormInfo.getPreviosDoc();
            if (doc == null) return;

            PanelMul[] panels = findPanelMulByTagname("НалВыплДохКод");

            foreach (var p1 in panels) {
                string kodDoh = p1.findTextBoxValueByIdTrimmed("КодДох");
                if (String.IsNullOrWhiteSpace(kodDoh)) {
                    continue;
                }
                double sum = FormProcGeneric.getDoubleOrZero(p1.findTextBoxValueByIdTrimmed("СумУплПред"));
                XmlNode node = doc.DocumentElement.SelectSingleNode(string.Format("Документ/ДохИнОрг/НалВыплДох/НалВыплДохКод[@КодДох='{0}']", kodDoh));
                if (node == null) {
                    continue;
                }
                var attrib = node.Attributes["СумНачПер"];
                if (attrib == null) {
                    continue;
                }
                double? d = CommonLib.util.CommonUtils.getDoubleOrNull(attrib.Value);
                if (!d.HasValue) {
                    continue;
                }
                double val = d.Value;

                if (val != sum) {

                    // The message quotes the previous document's raw attribute text, so the user
                    // sees the expected value.
                    addError(a, p1, ErrorItem.LVL_WARN, "ст. 030 (с кодом дохода по ст. 010 от 01 до 28) = ст. 020 Р. 2 НРА поп (с соответствующим КД по ст. 010 от 01 до 28). Значение ст. 020: " + attrib.Value);
                }
            }
        }

        /// <summary>
        /// The hand-coded checks add their errors first. The expression rules are then queued as
        /// CalcedItem2 objects and evaluated together by getCalcResult.
        /// </summary>
        public override List<ErrorItem> check() {
            var a = base.check();

            check40_50_140(a);
            check_kodPrLica(a);
            check30_20(a);
            checkRazdel3_3(a);



            var list6 = new List<CalcedItemGeneric>();

            foreach (var tb in listCheckMore) {

                // Fields whose tab cannot be found, or whose tab's main element is an excluded
                // PanelMul, have none of their rules queued.
                var tabItem = FormProcGeneric.getTabItemByElement(tb);
                if (tabItem == null) continue;

                var ele = getMainElementOfTabItem(tabItem);

                if (ele is PanelMul) {
                    var p = ele as PanelMul;
                    if (p.Excluded) continue;
                    // Index i picks which registered rule the CalcedItem2 evaluates. When
                    // tb.check() returns non-null, no rule is queued for that iteration.
                    for (int i = 0; i < tb.checkList.Count; i++) {
                        var check = tb.check();
                        if (check != null) continue;
                        CalcedItem2 ci = new CalcedItem2(tb, tabItem, this, tab1);
                        ci.init(CalcType.EXPRESSION, i);
                        list6.Add(ci);
                    }
                }
            }

            var list7 = getCalcResult(list6, CalcType.EXPRESSION);
            a.AddRange(list7);

            return a;
        }

        List<string> getAllKodDohodOnPage(FrameworkElement fe) {
            return getAllAnyElemOnPage(fe, "КодДох");
        }

        /// <summary>
        /// Climbs to the root PanelMul above fe and returns the text of every element with the
        /// given id beneath it, including blank ones.
        /// </summary>
        protected List<string> getAllAnyElemOnPage(FrameworkElement fe, string id) {
            PanelMul root = getParentalRootPanelMul(fe);
            var allKodDoh = findElementsById(root, id);

            var allKodDoh2 = allKodDoh.Select(a => (a as ITagableAttrib).getText()).ToList();

            return allKodDoh2;
        }

        /// <summary>
        /// Returns true when any code text occurs more than once on the page. For example,
        /// ["01","02","01"] gives 2 distinct values against 3, so it returns true. Two blank codes
        /// also count as a repeat.
        /// </summary>
        bool isKodDohodExists(FrameworkElement fe) {
            var all = getAllKodDohodOnPage(fe);
            var z2 = all.Distinct().Select(a => a).ToList();
            if (all.Count != z2.Count) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs after a reference value is picked. If that creates a duplicate КодДох, the box is
        /// restored to valOld and the user is told; otherwise the base handling runs.
        /// </summary>
        protected override void afterRefPressed(TextBox1 cbr, Button btn, string val, string valOld, params string[] sarr) {
            bool c = isKodDohodExists(cbr);
            if (c) {
                cbr.Text = valOld;
                string s = getAlreadyKodDohodErrText(val);
                engineLib.tell(s);
            } else {
                base.afterRefPressed(cbr, btn, val, valOld, sarr);
            }
        }

        protected virtual string getDenyReaseonText() {
            return "Нельзя добавить(копировать), если есть не выбранные коды дохода";
        }

        /// <summary>
        /// A KodDohod panel may be cloned only when every КодДох on its page is filled. A null
        /// return allows the clone, and a string gives the reason for refusing it.
        /// </summary>
        protected override string isPanelCanBeCloned(PanelMul p) {
            if (p.Id == "KodDohod") {
                var c = getAllKodDohodOnPage(p);
                bool empty = false;
                c.ForEach(s1 => {
                    if (String.IsNullOrWhiteSpace(s1)) empty = true;
                });
                if (empty) return getDenyReaseonText();
                return null;
            }
            return base.isPanelCanBeCloned(p);
        }

        protected virtual string getAlreadyKodDohodErrText(string val) {
            return String.Format("Такой Код Дохода уже выбран ({0})!", val);
        }

        List<TabControl1> getTabControlsList2() {
            var a = getInnerTabControls("РасчВыплДох");
            return a;
        }

        public override void setHandlers(UIElement uiTarget) {
            base.setHandlers(uiTarget);




            // Registers the expression rules on the matching panels found under uiTarget. Only
            // panels that are not excluded are handled here.
            processElements(uiTarget, u => {
                if (u is PanelMul) {
                    var p = u as PanelMul;
                    if (p != null) {

                        if (!p.Excluded && p.TagName == "СумНалПУКод") {
                            SumNalPuP(p);
                        }

                        if (!p.Excluded && p.TagName == "ДохРасчНал") {
                            DohRaschNalP(p);
                        }
                    }
                }
            });
            // uiTarget itself is also tested by tag name, so a target that is itself one of these
            // panels gets its rules.
            if (uiTarget is PanelMul && (uiTarget as PanelMul).TagName == "СумНалПУКод") {
                var p = uiTarget as PanelMul;
                SumNalPuP(p);
            }

            if (uiTarget is PanelMul && (uiTarget as PanelMul).TagName == "ДохРасчНал") {
                var p = uiTarget as PanelMul;
                DohRaschNalP(p);
            }




            processElements(uiTarget, u => {
                if (u is DatePicker1) {
                    var dp = u as DatePicker1;
                    if (dateList.Contains(dp.Id)) {

                        // Listed date pickers get this placeholder as the value to use instead of
                        // empty.
                        dp.ValueInsteadEmpty = "00.00.0000";
                    }


                }
            });

            processElements(uiTarget, u => {
                if (u is TextBox1) {
                    var dp = u as TextBox1;
                    // NomerUnik is a string constant, so Contains is a substring test; the exact
                    // id НомерУник matches.
                    if (NomerUnik.Contains(dp.Id)) {


                        dp.LostFocus += T001_LostFocus;

                    }
                }
            });
        }
        /// <summary>
        /// Adds the rules to the five fields and appends each field to listCheckMore, which check()
        /// walks.
        /// </summary>
        void DohRaschNalP(PanelMul p) {
            var tb1 = p.findTextBoxById("СумНалРЕПО");
            tb1.addCheck(err1);
            listCheckMore.Add(tb1);

            var tb2 = p.findTextBoxById("СумНалог");
            tb2.addCheck(err1);
            tb2.addCheck(err10);
            listCheckMore.Add(tb2);

            var tb3 = p.findTextBoxById("КурсПрчислБюдж");
            tb3.addCheck(err1);
            listCheckMore.Add(tb3);

            var tb4 = p.findTextBoxById("СумНалогР");
            tb4.addCheck(err1);
            tb4.addCheck(err11);
            listCheckMore.Add(tb4);

            var tb5 = p.findTextBoxById("СтавкаНал");
            tb5.addCheck(err5);
            tb5.addCheck(err6);
            tb5.addCheck(err7);
            tb5.addCheck(err8);
            tb5.addCheck(err9);
            listCheckMore.Add(tb5);
        }
        private void SumNalPuP(PanelMul p) {
            var tb1 = p.findTextBoxById("НалПУ");
            tb1.addCheck(err3);
            tb1.addCheck(err4);

            listCheckMore.Add(tb1);


        }


        List<TextBox1> listCheckMore = new List<TextBox1>();
        List<string> dateList = new List<string>() { "СрокУпл" };
        const string NomerUnik = "НомерУник";

        /// <summary>
        /// Left-pads a non-empty entry with zeros to 12 characters, for example "123" →
        /// "000000000123". Entries of 12 or more characters and empty entries stay as they are.
        /// </summary>
        private void T001_LostFocus(object sender, RoutedEventArgs e) {
            var tb = sender as TextBox1;
            if (tb.Text.Length > 0) tb.Text = String.Format("{0}", tb.Text.PadLeft(12, '0'));
        }


        public override void xmlLoadFromDoc(XmlDocument doc) {
            base.xmlLoadFromDoc(doc);
            // Runs after the base load so that fields are filled from the document once the base
            // handling is done.
            xmlLoadAuto(doc);
        }

        /// <summary>
        /// Walks every ДохРасчНал panel in the inner tab controls under РасчВыплДох. For each
        /// non-excluded СвЛицПравДох, codes 2 or 4 need the СведФЛ panel included, and codes 1, 3
        /// or 5 need СведЮЛ included. Other codes and a blank code are not checked.
        /// </summary>
        void checkRazdel3_3(List<ErrorItem> a) {
            var lists = getTabControlsList2();

            foreach (var tabControl1 in lists) {
                var items = getRazdelsByTagName(tabControl1, "ДохРасчНал");
                foreach (var p in items) {
                    if (p.Excluded) continue;

                    var ps = findPanelMulByTagname(p, "СвЛицПравДох");

                    foreach (var p2 in ps) {
                        if (p2.Excluded) continue;
                        var tb = p2.findTextBoxByTagName("КодПрЛиц");
                        var panelYl = p2.findPanelByTagName(ID_SVED_UL);
                        var panelFl = p2.findPanelByTagName(ID_SVED_FL);

                        if (!tb.IsEmpty) {

                    
                            if ((tb.Text == "2" || tb.Text == "4") && panelFl.Excluded) {
                                addError(a, tb, "при проставлении кодов 2 или 4 по строке 020 должен быть отражен раздел 'Сведения о физическом лице'");
                            }else if ((tb.Text == "1" || tb.Text == "3" || tb.Text == "5") && panelYl.Excluded) {
                                addError(a, tb, "при проставлении кодов 1, 3 или 5 по строке 020 должен быть отражен раздел 'Сведения о юридическом лице'");
                            }
                        } 
                    }
                }
            }
        }
        /// <summary>
        /// For СведЮЛ and СведФЛ, this sets the sibling panel under the same parent to the opposite
        /// of this panel's current Excluded state, and the base handler is not called. Every other
        /// panel goes to the base handler.
        /// </summary>
        public override void OnPanelExcluding(PanelMul p) {
            if( p.TagName== ID_SVED_UL || p.TagName == ID_SVED_FL) {
                PanelMul panelP = CommonHelper.getFirstParentByType(p, typeof(PanelMul)) as PanelMul;
                string reverse;
                if (p.TagName == ID_SVED_UL)
                    reverse = ID_SVED_FL;
                else reverse = ID_SVED_UL;
                var pResv = panelP.findPanelByTagName(reverse);
                pResv.Excluded =! p.Excluded;
                return;
            }
            base.OnPanelExcluding(p);

        }

        protected override string getRefContentPeriods() {
            // Quarterly forms get codes 21–34, and any other category gets the monthly codes
            // 35–46.
            if (FormInfo.PeriodOnForm.Period.Cat == PerCat.KVARTAL) {
                return getPerContKvart();
            } else {
                return getPerContMonth();
            }
        }

        protected override string getPerContKvart() {
            const string NORMA = @"21–первый квартал
31–полугодие
33–девять месяцев
34–год";
            return getRefStringFromFreeStrings(NORMA);
        }


        protected override string getPerContMonth() {
            const string NORMA = @"35–один месяц
36–два месяца
37–три месяца
38–четыре месяца
39–пять месяцев
40–шесть месяцев
41–семь месяцев
42–восемь месяцев
43–девять месяцев
44–десять месяцев
45–одиннадцать месяцев
46–год";
            return getRefStringFromFreeStrings(NORMA);
        }

        /// <summary>
        /// Appends the reorganisation period entry after whatever the base filter returns.
        /// </summary>
        protected override string[] filterRefPeriod(string[] sarr1, string[] sa, string[] arr2) {
            var z =  base.filterRefPeriod(sarr1, sa, arr2);
            List<string> x  = new List<string>(z);
            x.Add("50–последний налоговый период при реорганизации (ликвидации) организации");
            return x.ToArray();
        }

        protected override string getOtchestvo() {
            return "";
        }
    }
}
