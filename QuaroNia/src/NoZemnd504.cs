/*
 * Validates and recalculates a tax return form whose section 1 parent panels (tbOktmo1/tbKbk) are
 * matched to section 2 panels with Id "oktmoChild" (lblOktmo/lbl_kbk). loadReferences caches the
 * tab panels that later lookups depend on, so it must run before chec503 or getParentPanels.
 * chec503 adds errors and warnings to the caller's list and ends with checkOKTMOKBK, which also
 * links each matched pair by a shared GUID. calc503 sums the matched children's paid-tax fields
 * into each parent, then splits the remainder after quarterly advances into one of two alternative
 * tax fields.
 */
using System;
using System.Linq;
using System.Xml;
using WpfFormsLib;
using WpfFormsLib.classes;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.forms;

namespace QuaroNia
{
    /// <summary>
    /// Form variant that narrows NoZemnd503 to abonents passing isUl and uses the alternative
    /// tax-due field ids below.
    /// </summary>
    class NoZemnd504 : NoZemnd503
    {
        /// <summary>
        /// Filled by loadReferences from tabs 0 and 1; page1 is where the parent panels are
        /// searched.
        /// </summary>
        private PanelMul page0, page1, panelParent;
        private string idRazdel2;
        /// <summary>
        /// PanelMul elements write their own tags through procTags, passing this form and the
        /// shared sbResLog; every other element goes to the base writer.
        /// </summary>
        public override void processTags(XmlTextWriter w, System.Windows.UIElement ui)
        {
            var panMul = ui as PanelMul;
            if (panMul == null)
            {
                base.processTags(w, ui);
            }
            else
            {
                panMul.procTags(w, this,sbResLog,"");
            }
        }

        /// <summary>
        /// Base references are loaded first, then tabs 0, 1 and 2 are read by index, so the form
        /// needs at least three tabs whose main elements are PanelMul.
        /// </summary>
        protected override void loadReferences()
        {
            base.loadReferences();
            page0 = getMainElementOfTabItemByIndexAsPanelMul(0);
            page1 = getMainElementOfTabItemByIndexAsPanelMul(1);
            PanelMul razdel2 = getMainElementOfTabItemByIndexAsPanelMul(2);
            idRazdel2 = razdel2.Id;
            panelParent = page1.findPanelByTagName("СумПУ");
        }

        protected override bool IsFormHasAlterNalPuAtribs()
        {
            return true;
        }

        /// <summary>
        /// Abonents failing isUl are rejected before the base rules are consulted.
        /// </summary>
        public override bool IsGoodAbonentType(Abonent a)
        {
            if (!a.isUl()) return false;
            return base.IsGoodAbonentType(a);
        }
        /// <summary>
        /// All section 1 parent panels on page1 with Id "parentOktmoMul"; used by both chec503 and
        /// checkOKTMOKBK.
        /// </summary>
        private PanelMul[] getParentPanels()
        {
            var panels = findPanelMulById(page1, "parentOktmoMul");
            return panels;
        }

        public override string ID_TB_NAL_PU1
        {
            get
            {
                return "nalpualter1_НалПУ";
            }
        }

        public override string ID_TB_NAL_PU2
        {
            get
            {
                return "nalpualter2_НалПУ";
            }
        }

        /// <summary>
        /// Empty override, so any call here writes nothing for the tax-due fields.
        /// </summary>
        protected override void writeNalPu(XmlTextWriter w, System.Windows.UIElement ui)
        {
        }

        /// <summary>
        /// Adds errors to the list; it does not stop at the first one, so one field can collect
        /// several messages.
        /// </summary>
        public override void chec503(System.Collections.Generic.List<ErrorItem> a)
        {
            var pagesItems = findPanelMulByTagname("Документ");
            foreach (var item in pagesItems)
            {
                var tb_2 = item.findTextBoxById("ПоМесту");
                var tb_3 = page1.findTextBoxById("НаимСРП");
                // НаимСРП on page1 is required when any Документ panel has ПоМесту equal to "250"
                // or "251".
                if ((tb_2.Text == "250" || tb_2.Text == "251") && string.IsNullOrWhiteSpace(tb_3.Text))
                {
                    addError(a, tb_3, "Элемент обязателен при ПоМесту = 250 | 251");
                }
            }
            var panels = getParentPanels();
            var panels2 = findPanelMulById("oktmoChild");
            foreach (var tb in panels)
            {
                var tb_1 = tb.findTextBoxById(ID_TB_NAL_PU1);
                var tb_2 = tb.findTextBoxById(ID_TB_NAL_PU2);
                string mess = "Поле должно быть пустым, или содержать положительное число";
                // Fields are compared as text: tb_1 fails only on a leading minus, while tb_2 also
                // fails on exactly "0".
                if (tb_1.getText().StartsWith("-")) addError(a, tb_1, mess);
                if (tb_2.getText()=="0" || tb_2.getText().StartsWith("-")) addError(a, tb_2, mess);
                // Exactly one of the two alternative fields must be filled: both empty flags tb_1,
                // both filled flags tb_2.
                if (tb_1.IsEmpty && tb_2.IsEmpty)
                {
                    addError(a, tb_1, "Должна быть указана или сумма налога или сумма налога к уменьшению");
                }
                if (!tb_1.IsEmpty && !tb_2.IsEmpty)
                {
                    addError(a, tb_2, "Нельзя одновременно указать сумму налога и сумму налога к уменьшению");
                }
            }
            foreach (var tb in panels2)
            {
                var t7 = tb.findTextBoxById("КодНалЛьгот");
                var t72 = tb.findTextBoxById("КодНалЛьгот2");
                var t73 = tb.findTextBoxById("КодНалЛьгот3");
                var t74 = tb.findTextBoxById("КодНалЛьгот4");
                var t75 = tb.findTextBoxById("КодНалЛьгот5");
                var t76 = tb.findTextBoxById("КодНалЛьгот6");
                var t8 = tb.findTextBoxById("attr");
                var t82 = tb.findTextBoxById("attr2");
                var t83 = tb.findTextBoxById("attr3");
                var t85 = tb.findTextBoxById("attr5");
                var t86 = tb.findTextBoxById("attr6");
                var t810 = tb.findTextBoxById("attr10");
                var t811 = tb.findTextBoxById("attr11");
                var t91 = tb.findTextBoxById("СумЛьг1");
                var t92 = tb.findTextBoxById("СумЛьг2");
                var t93 = tb.findTextBoxById("СумЛьг3");
                var t94 = tb.findTextBoxById("СумЛьг4");
                var t43 = tb.findTextBoxById("СумНеОбл");
                var t510 = tb.findTextBoxById("ДоляПлЗУ");
                var t511 = tb.findTextBoxById("ДоляЗУ");
                var mvl = tb.findTextBoxById("КолМесВлЗУ");
                var kv = tb.findTextBoxById("Кв");
                var mdl = tb.findTextBoxById("КолМесЛьгот");
                var kl = tb.findTextBoxById("Кл");
                string me = "Поле должно содержать положительное число";
                // ДоляЗУ pairs with attr10 and ДоляПлЗУ with attr11: filling one side of a pair
                // without the other flags the empty side.
                if (t511.getText() != "" && t810.getText() == "") addError(a, t810, me);
                if (t810.getText() != "" && t511.getText() == "") addError(a, t511, me);
                if (t811.getText() != "" && t510.getText() == "") addError(a, t510, me);
                if (t510.getText() != "" && t811.getText() == "") addError(a, t811, me);
                check_minus(a,t510,me);
                check_minus(a, t511, me);
                check_minus(a, t810, me);
                check_minus(a, t811, me);
                // Each benefit code field is passed to addErrorBothMustBe with its matching amount
                // or attr field; the sixth amount field may be absent from a panel, so that pair
                // is checked only when it exists.
                addErrorBothMustBe(a, t7, t43);
                addErrorBothMustBe(a, t72, t510);
                addErrorBothMustBe(a, t73, t91);
                addErrorBothMustBe(a, t74, t92);
                addErrorBothMustBe(a, t75, t93);
                if (t94 != null)
                {
                    addErrorBothMustBe(a, t76, t94);
                }
                addErrorBothMustBe(a, t7, t8);
                addErrorBothMustBe(a, t72, t82);
                addErrorBothMustBe(a, t73, t83);
                addErrorBothMustBe(a, t75, t85);
                addErrorBothMustBe(a, t76, t86);
                if (!string.IsNullOrWhiteSpace(mvl.Text))
                {
                    double v = Convert.ToDouble(mvl.Text);
                    // Kv must equal months owned divided by 12, rounded to 4 places away from zero
                    // and compared as formatted text; for example 7 months gives 0.58333…, so Kv
                    // must read as 0.5833.
                    if (kv.getText() != getStringFromDouble(Math.Round(v/12.0,4,MidpointRounding.AwayFromZero)))
                        addError(a, kv, ErrorItem.LVL_WARN, "Коэффициент Кв должен быть равен количеству полных месяцев владения земельным участком поделенному на 12");
                }
                // No benefit months (empty or "0") requires Kl to be the text "1" or "1.0"; other
                // spellings of one raise the warning.
                if (string.IsNullOrWhiteSpace(mdl.Text) || mdl.getText() == "0")
                {
                    if (kl.getText() != "1" && kl.getText() != "1.0")
                        addError(a, kl, ErrorItem.LVL_WARN, "Если количество полных месяцев использования льготы равно нулю, то Коэффициент Кл должен быть равен 1");
                }
                // If benefit months exceed ownership months, for example 8 against 6 giving -2, Kl
                // must be "0".
                if (getDoubleOrZero(mvl.getText()) - getDoubleOrZero(mdl.getText()) < 0)
                {
                    if (kl.getText() != "0")
                        addError(a, kl, ErrorItem.LVL_WARN, "Если количество полных месяцев использования льготы больше количества полных месяцев владения земельным участком в течение налогового периода, то Коэффициент Кл должен быть равен 0");
                }
                checkLeadZeroes(a,t510);
                checkLeadZeroes(a, t810);
                checkLeadZeroes(a, t511);
                checkLeadZeroes(a, t811);
                if (!t511.IsEmpty && !t810.IsEmpty)
                {
                    // The share numerator must not exceed its denominator: 3 over 2 is flagged, 2
                    // over 2 is not.
                    if (FormProcGeneric.getDouble(t810.Text, false) >= 0 && FormProcGeneric.getDouble(t511.Text, false) > FormProcGeneric.getDouble(t810.Text, false))
                    {
                        addError(a, t511, "Нельзя указывать неправильную дробь!");
                    }
                }
                if (!t510.IsEmpty && !t811.IsEmpty)
                {
                    if (FormProcGeneric.getDouble(t811.Text, false) >= 0 && FormProcGeneric.getDouble(t510.Text, false) > FormProcGeneric.getDouble(t811.Text, false))
                    {
                        addError(a, t510, "Нельзя указывать неправильную дробь!");
                    }
                }
                // Panels marked Excluded cannot be exported and are reported as an error.
                if (tb.Excluded)
                {
                    addError(a, tb, "Нельзя выгрузить отключенный Раздел 2");
                }
            }
            // Runs last, after all field checks, and also writes link GUIDs onto the panels.
            checkOKTMOKBK(a);
        }

        /// <summary>
        /// A fresh GUID is made for each parent; every section 2 child with the same non-blank
        /// OKTMO and KBK gets it as Ref, and the parent gets it as NameRef.
        /// </summary>
        private void checkOKTMOKBK(System.Collections.Generic.List<ErrorItem> a)
        {
            var panels = getParentPanels();
            var panels2 = findPanelMulById("oktmoChild");
            foreach (var tb in panels)
            {
                string newGuid = Guid.NewGuid().ToString();
                string oktmo1 = tb.findTextBoxValueTrimmed("tbOktmo1");
                string kbk = tb.findTextBoxValueTrimmed("tbKbk");
                System.Collections.Generic.List<string> rrr = new System.Collections.Generic.List<string>();
                // A parent with blank OKTMO or KBK skips matching, so it always ends up with the
                // missing-section-2 error.
                if (!string.IsNullOrWhiteSpace(oktmo1) && !string.IsNullOrWhiteSpace(kbk))
                {
                    foreach (var item in panels2)
                    {
                        string lbl1 = item.findTextBoxValueTrimmed("lblOktmo");
                        string lbl2 = item.findTextBoxValueTrimmed("lbl_kbk");
                        if(!string.IsNullOrWhiteSpace(lbl1) && lbl1==oktmo1 &&
                            !string.IsNullOrWhiteSpace(lbl2) && lbl2 == kbk)
                        {
                            // If two parents match the same child, the child keeps the GUID of the
                            // last parent processed.
                            item.Ref = newGuid;
                            tb.NameRef = newGuid;
                            rrr.Add(newGuid);
                        }
                    }
                }
                string[] refsToKeep = rrr.ToArray();
                // rrr holds this parent's GUID only when at least one child matched, so an empty
                // list means no section 2 pair exists.
                if(!refsToKeep.Contains(newGuid))
                {
                    addError(a, tb, "По указанной паре КБК/ОКТМО раздела 1 отсутствует раздел 2");
                }
            }
            
        }

        /// <summary>
        /// For each parent panel in razdel1, the tax is recalculated from section 2 and then the
        /// advances are subtracted.
        /// </summary>
        protected override void calc503()
        {
            var razdel1 = findFirstPanelMulById("razdel1");
            var p = findPanelMulById(razdel1, "parentOktmoMul");
            var p2 = findPanelMulById("oktmoChild");
            for (int i = 0; i < p.Length; i++)
            {
                var tbx = new System.Collections.Generic.List<TextBox1>();
                var tb1 = findTextBoxById(p[i], "tbOktmo1");
                var tb_kbk = findTextBoxById(p[i], "tbKbk");
                var tb = findTextBoxById(p[i], "НалИсчисл");
                var tb_3 = p[i].findTextBoxById(ID_TB_NAL_PU1);
                var tb_4 = p[i].findTextBoxById(ID_TB_NAL_PU2);
                var t11 = p[i].findTextBoxById("АвПУКв1");
                var t12 = p[i].findTextBoxById("АвПУКв2");
                var t13 = p[i].findTextBoxById("АвПУКв3");
                // Only children with Id "oktmoChild" whose lblOktmo and lbl_kbk equal the parent's
                // texts contribute their СумНалУплат.
                processRazdels(delegate(PanelMul child)
                {
                    if (child.Id != null && child.Id == "oktmoChild")
                    {
                        var tb2 = findTextBoxById(child, "lblOktmo");
                        var tb2k = findTextBoxById(child, "lbl_kbk");
                        if (tb1.Text == tb2.Text && tb_kbk.Text == tb2k.Text)
                        {
                            var tba = findTextBoxById(child, "СумНалУплат");
                            tbx.Add(tba);
                        }
                    }
                });
                var tbx2 = tbx.ToArray();
                double r = sumElemsInArray(tbx2);
                setCustomValuesToForm(p[i], "НалИсчисл", getStringFromDouble(r));
                var t = new[] { t11, t12, t13 };
                // The НалИсчисл box is read only after the sum has been written to the field of
                // that id.
                double d = FormProcGeneric.getDouble(tb.Text, true);
                double t11v1 = sumElemsInArray(t);
                // The remainder is the tax minus the three quarterly advances; for example 1000 −
                // (300+300+300) = 100.
                double r2 = d - t11v1;
                if (!string.IsNullOrWhiteSpace(getStringFromDouble(t11v1)))
                {
                    // A non-negative remainder such as 100 goes to the first alternative field,
                    // and the second is cleared when tb_3.AC is set.
                    if (r2 >= 0)
                    {
                        setCustomValuesToForm(p[i], ID_TB_NAL_PU1, getStringFromDouble(r2));
                        if (tb_3.AC)
                        {
                            tb_4.Text = "";
                        }
                    }
                    else
                    {
                        // A negative remainder such as −200 goes to the second field; when tb_4.AC
                        // is set, the first is cleared and the second gets the text of −200 with
                        // its leading minus stripped.
                        setCustomValuesToForm(p[i], ID_TB_NAL_PU2, getStringFromDouble(r2));
                        if (tb_4.AC)
                        {
                            tb_3.Text = "";
                            tb_4.Text = getStringFromDouble(r2).TrimStart(new[] { '-' });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the message when the field's text starts with a minus sign.
        /// </summary>
        private void check_minus(System.Collections.Generic.List<ErrorItem> a, TextBox1 t7, string me)
        {
            if (t7.getText().StartsWith("-")) addError(a, t7, me);
        }
    }
}
