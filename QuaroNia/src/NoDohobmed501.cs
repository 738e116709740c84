/*
 * Declares a form for the NO_DOHOBMED file, accepted only for abonents where isUl() is true. It
 * reports that no main tag is needed and, after the base XML load, fills fields with xmlLoadAuto.
 */
using System.Xml;
using WpfFormsLib;
using WpfFormsLib.classes;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.forms;

namespace QuaroNia {
    public class NoDohobmed501:generic_nbo  {
        protected override string getFilePrefix() {
            return "NO_DOHOBMED";
        }
        public override bool IsGoodAbonentType(Abonent a) {

            if (!a.isUl()) return false;
            return base.IsGoodAbonentType(a);
        }
        protected override bool isNeedsMainTag() {
            return false;
        }

        public override void xmlLoadFromDoc(XmlDocument doc) {
            base.xmlLoadFromDoc(doc);
            xmlLoadAuto(doc);
        }
    }
}
