/*
 * Adds nothing to NoBoUpr503, so all of its behaviour comes from that base.
 */
using WpfFormsLib;

namespace QuaroNia
{
    public class NoBoUprre501 : QuaroNia.forms.fns.Boupr.NoBoUpr503
	{

	}
}
