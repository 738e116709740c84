/*
 * Keeps one ПериодРаботы XML fragment as raw text and shows its start and end dates in the ish_1
 * and ish_2 fields. loadPfr stores the node's outer XML and calls verbose. verbose reparses it,
 * inserts a Количество element when ДополнительныеСтроки lacks one, saves the rewritten XML back,
 * and then shows the dates. loadDataToDialog hands the stored XML to a dialog's first page for
 * editing.
 */
using System;
using System.Xml;
using WpfFormsLib;
using WpfFormsLib.forms;
using WpfFormsRes.forms.pfr.szv;
using WpfFormsRes.forms.pfr.szv.pfr_szv_stazh;

namespace QuaroNia.forms.pfr.szv_k
{
    public class PanelPeriodRaboty : PanelMulSzvBase
    {
        protected override string getNameOfBlock()
        {
            return "ish";
        }

        public override void loadPfr(XmlNode n, FormProcGeneric proc, System.Xml.XmlNamespaceManager nsm, Func<PanelMul, PanelMul> clonePanel)
        {
            xml = n.OuterXml;
            verbose();
        }
        /// <summary>
        /// Replaces the stored XML without calling verbose, so the shown dates are not refreshed
        /// here.
        /// </summary>
        public void setNewXml(string a)
        {
            xml = a;
        }

        protected override string getRootNodeName()
        {
            return "ПериодРаботы";
        }

        protected override SzvTypes getTypeOfPage()
        {
            return SzvTypes.diapazon;
        }

        /// <summary>
        /// Parses the stored text with no namespace manager; LoadXml throws unless xml holds a
        /// well-formed document.
        /// </summary>
        protected override XmlDocument getFullDocument(out XmlNamespaceManager nsm)
        {
            nsm = null;
            XmlDocument d = new XmlDocument();
            d.LoadXml(xml);
            return d;
        }
        protected override void verbose()
        {
            // Blank XML leaves the page untouched.
            if (string.IsNullOrWhiteSpace(xml)) return;
            XmlNamespaceManager nsm;
            XmlDocument doc = getFullDocument(out nsm);
            XmlNode r = doc.DocumentElement.SelectSingleNode("ОсновнаяСтрока/ДатаНачалаПериода");
            XmlNode r2 = doc.DocumentElement.SelectSingleNode("ОсновнаяСтрока/ДатаКонцаПериода");
            XmlNode r3 = doc.DocumentElement.SelectSingleNode("ДополнительныеСтроки");
            XmlNode r4 = doc.DocumentElement.SelectSingleNode("ДополнительныеСтроки/Количество");
            // When Количество is missing it is set to the count of ОсобенностиУчета children and
            // inserted first; for example three such children give <Количество>3</Количество>.
            if(r3 !=null && r4 == null)
            {
                XmlNodeList ox = r3.SelectNodes("ОсобенностиУчета");
                XmlNode q = doc.CreateElement("Количество");
                q.InnerText = ox.Count.ToString();
                r3.InsertBefore(q, r3.FirstChild);
                xml = doc.DocumentElement.OuterXml;
            }
            writeValueFromInnerText("ish_1", r);
            writeValueFromInnerText("ish_2", r2);
        }

        /// <summary>
        /// After base setup, the first page cannot be cloned or selected and is not highlighted.
        /// </summary>
        protected override void preprocessPageFirst(PanelMul pan)
        {
            base.preprocessPageFirst(pan);
            pan.IsClonable = false;
            pan.IsSelectable = false;
            pan.highlight(false);
        }
        /// <summary>
        /// The dialog's first page loads from a fresh parse of the stored XML, using the dialog's
        /// own pure clone function.
        /// </summary>
        protected override void loadDataToDialog(FormProcGeneric proc1)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            PanelMul page1 = proc1.PageFirst as PanelMul;
            page1.loadPfr(doc.DocumentElement, proc1, null, proc1.clonePanelPure);
        }
    }
}
