using System.Collections.Generic;
using System.Xml;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.forms;

namespace QuaroNia
{
    /// <summary>
    /// Base of the reports on the average headcount (NoEdupr402): the root attributes and the
    /// loading go to the *SrChis hooks; TAG_NPFL is the tag of an individual taxpayer.
    /// </summary>
    public class NoSrchis401 : generic_nbo
    {
        protected virtual string TAG_NPFL => "НПФЛ";

        public override void writeRootAttribs(XmlTextWriter w)
        {
            base.writeRootAttribs(w);
            writeRootAttribsSrChis(w);
        }

        protected virtual void writeRootAttribsSrChis(XmlTextWriter w) { }

        public override void xmlLoadFromDoc(XmlDocument doc)
        {
            base.xmlLoadFromDoc(doc);
            xmlLoadFromDocSrChis(doc);
        }

        protected virtual void xmlLoadFromDocSrChis(XmlDocument doc) { }

        protected virtual void checkDay(List<ErrorItem> a) { }
    }
}
