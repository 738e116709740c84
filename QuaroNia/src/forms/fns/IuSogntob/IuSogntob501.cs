/*
 * Adds one manual rule to a hierarchical form. In the "СоглНТОбщ" section, the "ТекстСвед" text
 * may be filled in only when at least one "КодСвед" object carries the code "1400".
 */
using WpfFormsLib.classes.nabivalka.panelext;
using System.Collections.Generic;

namespace QuaroNia.forms.fns.IuSogntob {
	public class IuSogntob501 : WpfFormsLib.forms.proc2018_hierar {
		public IuSogntob501() {
		}

		protected override void controlManual(List<PanelError> res) {
			base.controlManual(res);
			check1400(res);
		}

		/// <summary>
		/// Collects the code of every "КодСвед" panel. If none of them is "1400" and the text is
		/// not empty, it reports an error on the text within the section.
		/// </summary>
		private void check1400(List<PanelError> a) {
			PanelLight razd = getRazdelByAbsoluteTag("СоглНТОбщ");
			List<PanelLight> sveds = razd.getPanelsOwnByTagNameFull("КодСвед");
			PanelAtrib txt = razd.getAtribByTagname("ТекстСвед");
			List<string> enumsUsedInObjects = new List<string>();
			foreach (PanelLight svedObj in sveds) {
				PanelAtrib codeSv = svedObj.getAtribByTagname("КодСвед");
				enumsUsedInObjects.Add(codeSv.Value);
			}
			if (!enumsUsedInObjects.Contains("1400") && !txt.IsEmpty) {
				this.addErrorHierarObjects(a, razd,
					txt, "заполняется только если есть код сведений '1400'");
			}
		}


	}
}
