/*
 * Keeps the tree captions of the "СведКАгент" sections in step with their contents. After a
 * section is added, copied or visualized, after calc, and after an XML load, it relabels each
 * section as "N. name". N is the section's 1-based position, and the name is either the
 * organisation's name or the person's full name.
 */
using WpfFormsLib.classes.nabivalka.panelext;
using System.Collections.Generic;
using System.Xml;

namespace QuaroNia.forms.fns.KoRrObnl501 {
	public class KoRrObnl501 : WpfFormsLib.forms.proc2018_hierar {

		public override void razdelAdd() {
			base.razdelAdd();
			refreshNamesOnVkladkas();
		}

		public override void razdelCopy() {
			base.razdelCopy();
			refreshNamesOnVkladkas();
		}

		protected override void afterVisualize(PanelLight current) {
			base.afterVisualize(current);
			refreshNamesOnVkladkas();
		}

		public override List<PanelError> calc() {
			List<PanelError> res = base.calc();
			refreshNamesOnVkladkas();
			return res;
		}

		public override void xmlLoadFromDoc(XmlDocument doc) {
			base.xmlLoadFromDoc(doc);
			refreshNamesOnVkladkas();
		}

		/// <summary>
		/// When "СведОрг" is excluded, the name is built from the surname, first name and
		/// patronymic in "СведФЛ"'s "ФИО", then trimmed so that missing parts leave no spaces at
		/// the ends. Otherwise "НаимОрг" is used. Example: a third section with the organisation
		/// name "Alpha" gets the caption "3. Alpha". A blank name leaves the existing caption
		/// unchanged.
		/// </summary>
		private void refreshNamesOnVkladkas() {
			List<PanelLight> razdels = getRazdelsByAbsoluteTag("СведКАгент");
			for (int i = 0; i < razdels.Count; i++) {
				PanelLight razd = razdels[i];
				string name = "";
				PanelLight org = razd.getPanelOwnByTagName("СведОрг");
				PanelLight fl = razd.getPanelOwnByTagName("СведФЛ");
				if (org.Excluded) {
					var fam = fl.findAtribByXpath("ФИО\\@Фамилия").Value;
					var im = fl.findAtribByXpath("ФИО\\@Имя").Value;
					var ot = fl.findAtribByXpath("ФИО\\@Отчество").Value;
					name = (fam + " " + im + " " + ot).Trim();
				} else {
					name = org.getAtribValueByTagname("НаимОрг").Trim();
				}
				var header = razd.ParentHierar.ParentTreeViewItem.Header as WpfFormsLib.forms.PanelTreeViewItem;
				if (!string.IsNullOrWhiteSpace(name))
					header.setDisplay(string.Format("{0}. {1}", i + 1, name));
			}
		}

	}
}
