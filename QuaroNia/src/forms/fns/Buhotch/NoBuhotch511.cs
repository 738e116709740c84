/*
 * Behaves like NoBuhotch510, with the audit tag and file-name attribute renamed.
 */
namespace QuaroNia.forms.fns.Buhotch
{
    public class NoBuhotch511 : NoBuhotch510
    {
        protected override string AuditZaklTag => "АудитОтчет";
        protected override string NaimFileAz_AtrName => "НаимФайлАО";
    }
}
