/*
 * Extends the NoBoUpr503 form with an audit section whose tag comes from AuditZaklTag. Outside
 * database save/load mode, uploading passes that section to writeRazdelOtherWay1 with the target
 * file's directory and path, and loading from XML reads it back through the attribute named by
 * NaimFileAZ_AtribName. In the "Файл" tab the section is set to auto-activate. The "КапРез"
 * section and its target-funds sibling are reconciled so that, when only one of them holds text,
 * only that one stays included.
 */
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.classes.nabivalka.panelext;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace QuaroNia.forms.fns.Boupr
{
    public class NoBoUpr504 : NoBoUpr503
    {
        private List<string> enableTagsLocal = null;
        public NoBoUpr504()
        {
            // AuditZaklTag is virtual and read here in the constructor, so a subclass override
            // such as the one in NoBoUpr505 already supplies the tag in this list.
            enableTagsLocal = new List<string>(new string[] { "Пояснения", AuditZaklTag });
        }

        public override void beforeUploadExt(string full)
        {
            base.beforeUploadExt(full);
            if (!IsDatabaseSaveLoad)
            {
                PanelLight AZpl = getRazdelByAbsoluteTag(AuditZaklTag);
                // An excluded audit section is skipped, so nothing extra is written for it.
                if (!AZpl.Excluded)
                {
                    string dir = Path.GetDirectoryName(full);
                    writeRazdelOtherWay1(AZpl, dir, full, "NO_BUHAZ", NaimFileAZ_AtribName); 
                }
            }
        }

        protected virtual string NaimFileAZ_AtribName { get => "НаимФайлАЗ"; }

        protected override List<string> enableTags { get => enableTagsLocal; }

        public override void xmlLoadFromDoc(XmlDocument doc)
        {
            base.xmlLoadFromDoc(doc);
            if (!IsDatabaseSaveLoad)
            {
                // The "@" prefix makes the attribute name an XPath attribute reference.
                loadExtraFromImported(doc, AuditZaklTag, "@"+NaimFileAZ_AtribName);
            }
        }

        protected override void runThruPanelsManual(PanelLight spravka, int vkladkaIndex)
        {
            base.runThruPanelsManual(spravka, vkladkaIndex);
            if (spravka.TagName == "Файл")
            {
                List<PanelLight> rls = spravka.getPanelsByXPathFull("Документ/"+AuditZaklTag);
                // Only the first matching section is activated, and nothing changes when there is
                // no match.
                if(rls.Count>0)
                    rls[0].AutoActive = true;
            }
        }

        protected virtual string CelevSredstvaTagName { get => "ЦелевСредства"; }

        /// <summary>
        /// Does not call the base version. If both sections have text, or both are empty, their
        /// Excluded flags stay as they were.
        /// </summary>
        protected override void includeKapResSiblings(PanelLight pl)
        {
            PanelLight kapres = pl.getPanelOwnByTagName("КапРез");
            PanelLight celevsredstva = pl.getPanelOwnByTagName(CelevSredstvaTagName);
            string kapresFT = kapres.getFullText();
            string celevFT = celevsredstva.getFullText();
            // For example, "КапРез" with text and an empty target-funds section gives "КапРез"
            // included and the target-funds section excluded.
            if (!string.IsNullOrEmpty(kapresFT) && string.IsNullOrEmpty(celevFT))
            {
                kapres.Excluded = false;
                celevsredstva.Excluded = true;
            }
            if (string.IsNullOrEmpty(kapresFT) && !string.IsNullOrEmpty(celevFT))
            {
                kapres.Excluded = true;
                celevsredstva.Excluded = false;
            }
        }
    }
}
