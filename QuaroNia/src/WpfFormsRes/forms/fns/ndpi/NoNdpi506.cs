using WpfFormsLib.forms;

namespace WpfFormsRes.forms.fns.ndpi
{
    /// <summary>Base of the mineral-extraction tax declarations (NoNdpi507 and later), a hierarchical form.</summary>
    public class NoNdpi506 : proc2018_hierar
    {
    }
}
