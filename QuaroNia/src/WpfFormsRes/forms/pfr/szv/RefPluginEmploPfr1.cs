/*
 * After the base employee-reference handling, copies the chosen row into panels of the enclosing
 * tab. The name parts go into the ФИО panel, and single values go into the first attribute of the
 * СтраховойНомер and ДатаРождения panels. Each panel is optional, and only its first match is
 * used.
 */
using CommonWpfLib.utils;
using System.Collections.Generic;
using System.Windows.Controls;
using WpfFormsLib;
using WpfFormsLib.classes;
using WpfFormsLib.classes.fake.boxes;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.classes.refplugins;
using WpfFormsLib.forms;

namespace WpfFormsRes.forms.pfr.szv
{
    public class RefPluginEmploPfr1:RefPluginEmplo
    {
        public override void afterAllExt(RefButton b, FormProcGeneric proc, string[] resArr)
        {
            base.afterAllExt(b, proc, resArr);

            // The search is limited to the TabItem holding the button, so panels with the same
            // tags on other tabs are left alone.
            TabItem pan0 = CommonHelper.getAncestor(typeof(TabItem), b) as TabItem;
            PanelMul[] pan_fio = proc.findPanelMulByTagname1(pan0, "ФИО");
            PanelMul[] pan_snils = proc.findPanelMulByTagname1(pan0, "СтраховойНомер");
            PanelMul[] pan_dr = proc.findPanelMulByTagname1(pan0, "ДатаРождения");

            if (pan_fio.Length>0)
            {
                PanelMul pm_fio = pan_fio[0];
                // Positions 0, 1 and 2 of resArr go to the surname, first name and patronymic
                // boxes.
                pm_fio.setValueToTextBoxByTagName("Фамилия", resArr[0]);
                pm_fio.setValueToTextBoxByTagName("Имя", resArr[1]);
                pm_fio.setValueToTextBoxByTagName("Отчество", resArr[2]);
            }

            if (pan_snils.Length > 0)
            {
                PanelMul pm_snils = pan_snils[0];
                // Position 5 is read without a length check, so resArr needs at least six items
                // whenever this panel exists.
                List<IEditableAtrib> li = pm_snils.getAllAtribs1();
                if (li.Count>0)
                    li[0].setText(resArr[5]);    
            }

            if (pan_dr.Length>0)
            {
                PanelMul pm_dr = pan_dr[0];
                List<IEditableAtrib> li = pm_dr.getAllAtribs1();
                if (li.Count>0)
                if (resArr.Length > 6)
                {
                    li[0].setText(resArr[6]);
                }    
            }
        }                
    }
}
