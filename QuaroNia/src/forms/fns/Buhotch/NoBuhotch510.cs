/*
 * Only swaps the capital tag name used by NoBuhotch509 for "Капитал".
 */
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.classes.nabivalka.panelext;

namespace QuaroNia.forms.fns.Buhotch
{
    public class NoBuhotch510 : NoBuhotch509
    {
        protected override string KapRezTagName => "Капитал";
    }
    
}
