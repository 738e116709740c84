/*
 * Hierarchical form whose tree captions show the person named in each section. After calc,
 * razdelAdd, razdelCopy and xmlLoadFromDoc, refreshNamesOnVkladkas reads surname, first name and
 * patronymic through УТ2-prefixed XPaths on each tree item's light panel. It then shows the result
 * in short form, such as "A B. C." for surname A, first name Bb and patronymic Cc, with
 * "[неизвестный]" when all three are blank.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using WpfFormsLib.classes.nabivalka.panelext;
using WpfFormsLib.forms;

namespace QuaroNia.forms.pfr.zppv
{
    public class zppv : proc2018_hierar
    {
        public override List<PanelError> calc()
        {
            List<PanelError> ret = base.calc();
            refreshNamesOnVkladkas();
            return ret;
        }
        /// <summary>
        /// Holds the three name parts read from one section.
        /// </summary>
        private class SpravkaInfo
        {
            public string Surname { get; set; }
            public string FirstName { get; set; }
            public string Otch { get; set; }
        }

        public override void razdelAdd()
        {
            base.razdelAdd();
            refreshNamesOnVkladkas();
        }
        public override void razdelCopy()
        {
            base.razdelCopy();
            refreshNamesOnVkladkas();
        }
        private void refreshNamesOnVkladkas()
        {
            // Starts at index 1, so the first tree item keeps its caption.
            for (int i = 1; i < tree1.Items.Count; i++)
            {
                TreeViewItem tvi = tree1.Items[i] as TreeViewItem;
                PanelTreeViewItem pvi = tvi.Header as PanelTreeViewItem;
                PanelLight light = pvi.Hierar.Light;
                var s = getSpravkaInfo(light);
                bool has;
                string fio = getFioForTitul(s.Surname, s.FirstName, s.Otch, out has);
                if (!has) fio = "[неизвестный]";
                pvi.setDisplay(fio);
            }
        }
        private SpravkaInfo getSpravkaInfo(PanelLight light)
        {
            PanelAtrib fam = light.findAtribByXpath("УТ2:ФИО/УТ2:Фамилия/@Фамилия");
            PanelAtrib ima = light.findAtribByXpath("УТ2:ФИО/УТ2:Имя/@Имя");
            PanelAtrib otch = light.findAtribByXpath("УТ2:ФИО/УТ2:Отчество/@Отчество");
            SpravkaInfo p = new SpravkaInfo();
            p.Surname = fam.Value;
            p.FirstName = ima.Value;
            p.Otch = otch.Value;
            return p;
        }
        /// <summary>
        /// Each given name adds its first letter and a dot; when all three parts are blank, the
        /// result becomes "[]" and has is false.
        /// </summary>
        private string getFioForTitul(string Fam, string Ima, string Otch, out bool has)
        {
            has = true;
            string ret = Fam;
            if (!string.IsNullOrWhiteSpace(Ima))
            {
                ret += " " + Ima.Substring(0, 1) + ".";
            }
            if (!string.IsNullOrWhiteSpace(Otch))
            {
                ret += " " + Otch.Substring(0, 1) + ".";
            }
            if (string.IsNullOrWhiteSpace(ret))
            {
                ret = "[]";
                Fam = ret;
                has = false;
            }
            // Trim drops the leading space left when the surname is blank, so first name Bb alone
            // yields "B.".
            return ret.Trim();
        }

        public override void xmlLoadFromDoc(System.Xml.XmlDocument doc)
        {
            base.xmlLoadFromDoc(doc);
            refreshNamesOnVkladkas();
        }
    }
}
