/*
 * A hierarchical form whose panel-walk override only calls the base, so it adds no behaviour.
 */
using WpfFormsLib.forms;
using WpfFormsLib.classes.nabivalka.panelext;

namespace QuaroNia.forms.fns.IuSogntob {
	public class IuSogntob503 : proc2018_hierar {
		protected override void runThruPanelsManual(PanelLight spravka, int vkladkaIndex) {
			base.runThruPanelsManual(spravka, vkladkaIndex);
		}
	}
}
