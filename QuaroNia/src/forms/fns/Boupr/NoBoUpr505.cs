/*
 * Keeps NoBoUpr504's behaviour but uses different audit, file-name attribute and target-funds tag
 * names.
 */
namespace QuaroNia.forms.fns.Boupr
{
    public class NoBoUpr505 : NoBoUpr504
    {
        protected override string AuditZaklTag => "АудитОтчет";
        protected override string NaimFileAZ_AtribName => "НаимФайлАО";
        protected override string CelevSredstvaTagName => "ЦелевФин";
    }
}
