/*
 * Extends the manual control of NoNdpi507 with two cross-field rules, which run after the base
 * checks and add to the same error list. In "ИсчУплНалИскл" sections, the "ПрКоэф" codes of each
 * "КолПИУчНал" block decide what "ПрНП" must be and whether "КодСуб" is filled. In "ИсчУплНалУг"
 * sections, the presence of "КодДПИ" 01150 decides whether "Куг" is filled. Excluded sections are
 * skipped in both rules, and every error is attached to its section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WpfFormsLib.classes.nabivalka.panelext;

namespace QuaroNia.forms.fns.NoNdpi508 {
	internal class NoNdpi508 : NoNdpi507 {

		protected override void controlManual(List<PanelError> res) {
			base.controlManual(res);
			checkKoefsRazdel5(res);
			checkRazdel7(res);
		}


		/// <summary>
		/// Collects all "ПрКоэф" codes of each block. The code 01 or 03 requires "ПрНП" = "1", and
		/// 02 requires "2". Any of 01, 02 or 03 makes "КодСуб" required, and none of them requires
		/// it to be empty. Example: codes {01, 02} add a "ПрНП" error whatever its value, because
		/// both the "1" rule and the "2" rule apply.
		/// </summary>
		public virtual void checkKoefsRazdel5(List<PanelError> a) {
			List<PanelLight> razds = getRazdelsByAbsoluteTag("ИсчУплНалИскл");
			foreach (PanelLight razd in razds) {
				if (razd.Excluded) continue;

				List<PanelLight> calcs = razd.getPanelsOwnByTagNameFull("КолПИУчНал");
				foreach (PanelLight calc in calcs) {
					List<PanelLight> kofObjs = calc.getPanelsOwnByTagNameFull("ПрЗначКоэф");
					PanelAtrib prNP = calc.getAtribByTagname("ПрНП");
					PanelAtrib kodSub = calc.getAtribByTagname("КодСуб");
					List<string> enumsUsedInPo = new List<string>();
					foreach (PanelLight kofObj in kofObjs) {
						PanelAtrib koef = kofObj.getAtribByTagname("ПрКоэф");
						enumsUsedInPo.Add(koef.Value);
					}
					if ((enumsUsedInPo.Contains("01") || enumsUsedInPo.Contains("03")) && prNP.Value != "1") {
						this.addErrorHierarObjects(a, razd, prNP, "должен принимать значение \"1\" при значении элемента <ПрКоэф> = 01 | 03");
					}

					if (enumsUsedInPo.Contains("02") && prNP.Value != "2") {
						this.addErrorHierarObjects(a, razd, prNP, "должен принимать значение \"2\" при значении элемента <ПрКоэф> = 02");
					}

					if ((enumsUsedInPo.Contains("01") || enumsUsedInPo.Contains("02") || enumsUsedInPo.Contains("03")) && kodSub.IsEmpty) {
						this.addErrorHierarObjects(a, razd, kodSub, "обязательно к заполнению при значении элемента <ПрКоэф> = 01 | 02 | 03");
					}

					if ((!enumsUsedInPo.Contains("01") && !enumsUsedInPo.Contains("02") && !enumsUsedInPo.Contains("03")) && !kodSub.IsEmpty) {
						this.addErrorHierarObjects(a, razd, kodSub, "не заполняется при значении элемента <ПрКоэф> != 01 | 02 | 03");
					}
				}
			}
		}

		/// <summary>
		/// "Куг" must be filled exactly when some "ДанДПИУгУч" row under "ДанДПИУг" has "КодДПИ"
		/// 01150. Each direction of the rule has its own error message.
		/// </summary>
		public virtual void checkRazdel7(List<PanelError> a) {
			List<PanelLight> razds = getRazdelsByAbsoluteTag("ИсчУплНалУг");
			foreach (PanelLight razd in razds) {
				if (razd.Excluded) continue;
				PanelLight dpiObj = razd.getPanelOwnByTagName("ДанДПИУг");
				List<PanelLight> udpis = dpiObj.getPanelsOwnByTagNameFull("ДанДПИУгУч");
				PanelAtrib kug = razd.getAtribByTagname("Куг");
				List<string> enumsUsedInPo = new List<string>();
				foreach (PanelLight uDpi in udpis) {
					PanelAtrib codDpi = uDpi.getAtribByTagname("КодДПИ");
					enumsUsedInPo.Add(codDpi.Value);
				}
				if (enumsUsedInPo.Contains("01150") && kug.IsEmpty) {
					this.addErrorHierarObjects(a, razd, kug, "обязательно к заполнению при значении элемента <КодДПИ> = 01150");
				}
				if (!enumsUsedInPo.Contains("01150") && !kug.IsEmpty) {
					this.addErrorHierarObjects(a, razd, kug, "не заполняется при значении элемента <КодДПИ> отличном от 01150");
				}
			}
		}
	}
}
