/*
 * Fills, clears and reads employee identity fields on a hierarchical form, locating every field by
 * its tag name. NO_PERSSVFL_501 works from the PanelMul that encloses a given button, putting the
 * three name fields in its nested "ФИО" panel and the other identity fields directly in it. It
 * also overrides the hooks that read and write reference ("spravka") panels.
 * RefPluginEmploPerssvfl connects the employee lookup to this form: after base handling it passes
 * the chosen EmploItem to setEmplo, and it routes clearing to clearEmplo.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using WpfFormsLib;
using WpfFormsLib.classes.fake.boxes;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.classes.nabivalka.panelext;
using WpfFormsLib.classes.refplugins;
using WpfFormsLib.forms;

namespace QuaroNia.forms.fns.perssvfl
{
    public class NO_PERSSVFL_501 : proc2018_hierar_fl
    {
        /// <summary>
        /// Empties every employee field reached from button b, including ДатаРожд, which goes
        /// through the generic attribute setter with false, as in setEmplo. Any exception, such as
        /// a missing "ФИО" panel, is shown through engineLib.tell instead of propagating.
        /// </summary>
        public void clearEmplo(Button b)
        {
            try
            {
                PanelMul pmm = PanelMul.getFirstParentPanelMul(b);
                PanelMul pmm1 = pmm.findPanelByTagName("ФИО");
                pmm1.setValueToTextBoxByTagName("Фамилия", "");
                pmm1.setValueToTextBoxByTagName("Имя", "");
                pmm1.setValueToTextBoxByTagName("Отчество", "");
                pmm.setValueToTextBoxByTagName("ИННФЛ", "");
                pmm.setValueToTextBoxByTagName("СНИЛС", "");
                pmm.setValueToTextBoxByTagName("СерНомДок", "");
                pmm.setValueToTextBoxByTagName("Гражд", "");
                pmm.setValueToTextBoxByTagName("ГодРожд", "");
                pmm.setValueToAnyAtribByTagName("ДатаРожд", "",false);
                pmm.setValueToTextBoxByTagName("КодВидДок", "");
            }
            catch (Exception ex)
            {
                engineLib.tell(ex.Message);
            }
        }

        /// <summary>
        /// Acts only for the button whose Id is "id_emplo"; calls from other reference buttons
        /// change nothing. It fills the same fields that clearEmplo empties.
        /// </summary>
        internal void setEmplo(RefButton b, WpfFormsLib.classes.nabivalka.abn.EmploItem e)
        {
            // The null test comes first so that Equals is never called on a null Id.
            if (b.Id != null && b.Id.Equals("id_emplo"))
            {
                try
                {
                    PanelMul pmm = PanelMul.getFirstParentPanelMul(b);
                    PanelMul pmm1 = pmm.findPanelByTagName("ФИО");
                    pmm1.setValueToTextBoxByTagName("Фамилия", e.Fam);
                    pmm1.setValueToTextBoxByTagName("Имя", e.Ima);
                    pmm1.setValueToTextBoxByTagName("Отчество", e.Otch);
                    pmm.setValueToTextBoxByTagName("ИННФЛ", e.Inn);
                    pmm.setValueToTextBoxByTagName("СНИЛС", e.Snils);
                    pmm.setValueToTextBoxByTagName("СерНомДок", e.SerNom);
                    pmm.setValueToTextBoxByTagName("Гражд", e.Grazhd);
                    pmm.setValueToTextBoxByTagName("КодВидДок", e.KodUdLich);
                    // The birth fields are written only when Date1 has a value; otherwise whatever
                    // they held before stays. ГодРожд gets the four-digit year and ДатаРожд the
                    // full date in the current culture's short format.
                    if (e.Date1 != null)
                    {
                        DateTime dt = e.Date1.Value;
                        var s1 = dt.Year.ToString();
                        pmm.setValueToTextBoxByTagName("ГодРожд", s1);
                        pmm.setValueToAnyAtribByTagName("ДатаРожд", dt.ToShortDateString(), false);
                    }
                }
                catch (Exception ex)
                {
                    engineLib.tell(ex.Message);
                }
            }
        }

        /// <summary>
        /// A null panel yields a SpravkaInfo with nothing set. Otherwise the INN comes from the
        /// panel itself and the three names from its "ФИО" child.
        /// </summary>
        protected override SpravkaInfo getSpravkaInfo(PanelLight light)
        {
            PanelLight light1 = light;
            SpravkaInfo ret = new SpravkaInfo();
            if (light1 != null)
            {
                var light2 = light1.getPanelOwnByTagName("ФИО");
                ret.Inn = light1.getAtribValueByTagname("ИННФЛ");
                ret.Fam = light2.getAtribValueByTagname("Фамилия");
                ret.Ima = light2.getAtribValueByTagname("Имя");
                ret.Otch = light2.getAtribValueByTagname("Отчество");
            }
            return ret;

        }

        protected override string getTagNameOfSpravkaRazdel()
        {
            return "ПерсСвФЛ";
        }

        protected override List<PanelHierar> getEnumeratedHierarhs()
        {
            // Uses the children of the first child of hierarMain, so hierarMain must have at least
            // one child.
            return hierarMain.listChildHierarhs[0].listChildHierarhs;
        }

        /// <summary>
        /// Writes only INN, SNILS and the three names into the reference panel; document and birth
        /// fields are not copied here, unlike setEmplo.
        /// </summary>
        protected override void setDataToSpravka(PanelLight spravka0, WpfFormsLib.classes.nabivalka.abn.EmploItem ei)
        {
            var light = spravka0.getPanelOwnByTagName("ФИО");
            spravka0.setAtrValueByTag("ИННФЛ", ei.Inn);
            spravka0.setAtrValueByTag("СНИЛС", ei.Snils);
            light.setAtrValueByTag("Фамилия", ei.Fam);
            light.setAtrValueByTag("Имя", ei.Ima);
            light.setAtrValueByTag("Отчество", ei.Otch);
        }
    }

    public class RefPluginEmploPerssvfl : RefPluginEmplo
    {
        public override void afterAllExt(RefButton b, FormProcGeneric proc, string[] resArr)
        {
            base.afterAllExt(b, proc, resArr);
        }

        /// <summary>
        /// The base handling runs first. The selected object is forwarded to setEmplo only when the
        /// form is a NO_PERSSVFL_501; other form types get the base behaviour alone.
        /// </summary>
        public override void afterAllExt2(RefButton refButton, FormProcGeneric proc, object o)
        {
            base.afterAllExt2(refButton, proc, o);
            WpfFormsLib.classes.nabivalka.abn.EmploItem ap= o as WpfFormsLib.classes.nabivalka.abn.EmploItem;
            if (proc is NO_PERSSVFL_501)
            {
                NO_PERSSVFL_501 pr = (NO_PERSSVFL_501)proc;
                pr.setEmplo(refButton, ap);

            }
        }

        /// <summary>
        /// Clearing is delegated entirely to clearEmplo, so p is expected to be a NO_PERSSVFL_501.
        /// </summary>
        public override void clearMultiFields(proc2018_hierar p, Button b)
        {
            NO_PERSSVFL_501 pr = p as NO_PERSSVFL_501;
            pr.clearEmplo(b);
        }
    }
}
