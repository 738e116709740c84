/*
 * Defines a tax return form on top of generic_nbo_reorg. It supplies the file prefix, the version
 * "5.04" and the main node name, and hands multi-instance panels their own tag writing. Its check
 * runs the base checks and then one consistency rule for each section tagged "РасчУбытУмНБ": every
 * "УбытСлед" total must equal the sum of the "СумУбыт" amounts in its "УбытСледГод" rows.
 * loadReferences limits two repeatable panels to 10 instances each.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using WpfFormsLib.forms;
using WpfFormsLib.classes;
using System.Windows;
using WpfFormsLib.classes.nabivalka;

namespace QuaroNia.forms.fns.Eshn {
	class NoEshn504 : generic_nbo_reorg {
		#region про форму
		protected override string getFilePrefix() {
			return "NO_ESHN";
		}

		protected override string getVersForm() {
			return "5.04";
		}

		protected override string getMainNodeName() {
			return "ЕСХН";
		}
		#endregion

		/// <summary>
		/// A PanelMul writes its own tags and logs to the form's sbResLog. Every other element goes
		/// through the base writer.
		/// </summary>
		public override void processTags(XmlTextWriter w, UIElement ui) {
			if (ui is PanelMul) {
				PanelMul p = ui as PanelMul;
				p.procTags(w, this, sbResLog, "");
			} else
				base.processTags(w, ui);
		}
		public override void init(System.Xml.XmlDocument doc) {
			base.init(doc);
		}
		public override void xmlLoadFromDoc(XmlDocument doc) {
			base.xmlLoadFromDoc(doc);
			// xmlLoadAuto runs after the base load has finished with the document.
			xmlLoadAuto(doc);
		}

		protected override bool IsFormHasAlterNalPuAtribs() {
			return true;
		}

		public override List<ErrorItem> check() {
			List<ErrorItem> result = base.check();
			// The callback visits each section, but only sections tagged "РасчУбытУмНБ" are
			// checked. Its errors are added to the same list that holds the base check's results.
			base.processRazdels((p) => {
				if (p.TagName != null && p.TagName == "РасчУбытУмНБ") {
					checkRazd2(result, p);
				}
			});
			return result;
		}

		/// <summary>
		/// Skips excluded sections. For each "УбытСлед" block it sums the "СумУбыт" fields of its
		/// "УбытСледГод" rows, treating a NaN sum as 0. It then compares that sum exactly with the
		/// "УбытСледВс" value. Example: rows of 100 and 50 against a total of 150 pass, and a total
		/// of 140 adds an error on the total field.
		/// </summary>
		private void checkRazd2(List<ErrorItem> a, PanelMul pBig) {
			if (pBig.Excluded)
				return;
			PanelMul[] pmuls = base.findPanelMulByTagname(pBig, "УбытСлед");
			for(int i = 0; i < pmuls.Length; i++) {
				PanelMul p = pmuls[i];
				TextBox1 sum1 = p.findTextBoxById("УбытСледВс");
				List<TextBox1> toSum = new List<TextBox1>();
				PanelMul[] pmuls2 = base.findPanelMulByTagname(p, "УбытСледГод");
				for(int j = 0; j < pmuls2.Length; j++) {
					TextBox1 tV = base.findTextBoxById(pmuls2[j], "СумУбыт");
					toSum.Add(tV);
				}
				IElement[] tArr = toSum.ToArray();
				double sum2 = sumElemsInArray(tArr);
				if (double.IsNaN(sum2))
					sum2 = 0;
				double sum1d = FormProcGeneric.getDoubleOrZero(sum1.Text);
				if (sum2 != sum1d) {
					this.addError(a, sum1, "Сумма строк 140-230 должна быть равной значению в строке 130");
				}
			}
		}

		protected override void loadReferences() {
			base.loadReferences();
			// The panels with ids "020" and "140" can each be repeated at most 10 times.
			PanelMul p = findFirstPanelMulById("020");
			p.MaxCount = 10;
			PanelMul p2 = findFirstPanelMulById("140");
			p2.MaxCount = 10;
		}

		protected override string getRefContentPeriods() {
			string refPeriods = "34 - календарный год\r\n" +
				"50 - последний налоговый период при реорганизации (ликвидации) организации\r\n" +
				"95 - последний налоговый период при переходе на иной режим налогообложения\r\n" +
				"96 - последний налоговый период при прекращении предпринимательской деятельности";
			// Each line of the period list has the form "code - description", and
			// getRefStringFromFreeStrings turns the list into reference content.
			string res = this.getRefStringFromFreeStrings(refPeriods);
			return res;
		}

		protected override bool isNeedsMainTag() {
			return false;
		}
	}
}
