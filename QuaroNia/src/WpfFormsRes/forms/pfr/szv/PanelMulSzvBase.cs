using System.Collections.Generic;
using System.Xml;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.forms;
using WpfFormsRes.forms.pfr.szv.pfr_szv_stazh;

namespace WpfFormsRes.forms.pfr.szv
{
    /// <summary>
    /// A block of a pension-fund (SZV) page whose content is kept as the XML of its node (xml);
    /// verbose() shows its values in the block's text boxes.
    /// </summary>
    public class PanelMulSzvBase : PanelMul
    {
        protected string xml;

        protected virtual string getNameOfBlock() => null;

        protected virtual string getRootNodeName() => null;

        protected virtual SzvTypes getTypeOfPage() => SzvTypes.diapazon;

        protected virtual XmlDocument getFullDocument(out XmlNamespaceManager nsm)
        {
            nsm = null;
            var d = new XmlDocument();
            d.LoadXml(xml);
            return d;
        }

        protected virtual void verbose() { }

        protected virtual void preprocessPageFirst(PanelMul pan) { }

        protected virtual void loadDataToDialog(FormProcGeneric proc1) { }

        public string getXml() => xml;

        /// <summary>Shows the node's text in the text box id (empty when there is no node).</summary>
        protected void writeValueFromInnerText(string id, XmlNode n) => setValueToTextBoxById(id, n?.InnerText ?? "");

        /// <summary>The block must hold an XML document whose root is getRootNodeName().</summary>
        public void checkViaWindow(List<ErrorItem> a, FormProcGeneric proc)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(xml) && getFullDocument(out _).DocumentElement.Name == getRootNodeName()) return;
            }
            catch (XmlException) { }
            a.Add(new ErrorItem(this, "Не заполнен блок " + getRootNodeName()));
        }
    }
}

namespace WpfFormsRes.forms.pfr.szv.pfr_szv_stazh
{
    /// <summary>How an SZV page block is laid out; diapazon: a period from - to.</summary>
    public enum SzvTypes { diapazon }
}
