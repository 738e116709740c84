/*
 * Defines a declaration form on top of generic_nbo_oktmo, tying the panels of the first tab
 * (parentOktmoMul, one per СумПУ) to cloned panels of the second tab (oktmoChild) by matching
 * OKTMO values. xmlLoadFromDoc fills the first-tab panels from СумПУ nodes, clones one second-tab
 * copy per РасчНалТС node, and links each pair through a shared GUID in Ref/NameRef. calc1 first
 * computes per-panel amounts on the second tab, then sums them into the first-tab panel with the
 * same OKTMO. НалПУ1 and НалПУ2 share one НалПУ attribute, told apart by sign on load and save.
 * Fields listed in listIdSlashed are split across two text boxes in the same grid row and joined
 * with '/'.
 */
using System;
using RennefenUchetLib;
using System.Collections.Generic;
using System.Linq;
using WpfFormsLib.classes;
using System.Windows;
using System.Windows.Controls;
using WpfFormsLib;

using System.Xml;
using CommonWpfLib.utils;
using WpfFormsLib.forms;
using QuaroNia;
using WpfFormsLib.classes.nabivalka;
using CommonLib;

namespace QuaroNia
{
	public class NoTrand503 : generic_nbo_oktmo
	{
		/// <summary>
		/// Set by loadReferences. page1 is the main panel of tab index 1, and getParentPanels
		/// searches it.
		/// </summary>
		private PanelMul page1, panelParent;

		/// <summary>
		/// Separator used by processAtrValueBeforeSet to split a loaded value between a box and its
		/// row partner.
		/// </summary>
		private const char SLASH = '/';


		protected override String getFilePrefix()
		{
			return "NO_TRAND";
		}

		protected override String getVersForm()
		{
			return "5.03";
		}

		protected override string getMainNodeName()
		{
			return "ТрНалНД";
		}

		protected override string isPanelCanBeCloned(PanelMul p)
		{
			return base.isPanelCanBeCloned(p);
		}

		protected override string getHashtagForKbk()
		{
			return "trand";
		}


		/// <summary>
		/// Empty boxes are skipped. The check compares lengths after trimming zeros: "05" trims to
		/// "5" and is flagged, "50" is left alone, and a lone "0" trims to "" and is also flagged.
		/// </summary>
		private void checkLeadZeroes(List<ErrorItem> a, TextBox1 t1)
		{
			if (t1.IsEmpty) return;
			string s= t1.getText();

			string s1 = s.TrimStart( '0');
			if (s.Length != s1.Length)
				addError(a, t1, "не должно содержать ведущих нулей");
		}

		/// <summary>
		/// Only abonents for which isUl() is true pass; the rest of the decision is left to the
		/// base class.
		/// </summary>
		public override bool IsGoodAbonentType(Abonent a)
		{
			if (!a.isUl()) return false;
			return base.IsGoodAbonentType(a);
		}

		/// <summary>
		/// Tab index 1 is taken as the first tab. panelParent is the panel tagged СумПУ inside it.
		/// </summary>
		protected override void loadReferences()
		{
			base.loadReferences();

			page1 = getMainElementOfTabItemByIndexAsPanelMul(1);

			panelParent = page1.findPanelByTagName("СумПУ");
		}

		/// <summary>
		/// Returns every first-tab panel with id parentOktmoMul; check validates each of them.
		/// </summary>
		private PanelMul[] getParentPanels()
		{
			var res = findPanelMulById(page1, "parentOktmoMul");

			return res;

		}

		protected override void setInitialDataToChild(PanelMul c, string nameRef)
		{
			base.setInitialDataToChild(c, nameRef);	
		}


		protected override void afterRefPressed(TextBox1 cbr, Button btn, string val, string valOld, string[] sarr)
		{
			base.afterRefPressed(cbr, btn, val, valOld, sarr);
		}

		/// <summary>
		/// Throws if no razdel has this id. Only the first match is cleared, marked Excluded and
		/// given an empty OKTMO in its header.
		/// </summary>
		private void resetAndExclude(string id)
		{
			var r2 = getRazdelsById(id);
			if (r2.Length == 0)
				throw new Exception("Не найден раздел с id=" + id);
			r2[0].clearTextBoxes();
			r2[0].Excluded = true;
			updateHeaderWithOktmo(r2[0], "");
		}

		

		/// <summary>
		/// Base loading runs first; the form-specific pass then overwrites and extends what it set.
		/// </summary>
		public override void xmlLoadFromDoc(XmlDocument doc)
		{
			base.xmlLoadFromDoc(doc);

			xmlLoadFromDocTrand503(doc);
		}

		public virtual void xmlLoadFromDocTrand503(XmlDocument doc)
		{
			// With no СумПУ nodes the method returns at once, and neither tab is touched by this
			// pass.
			var xnlList = doc.DocumentElement.SelectNodes("Документ/ТрНалНД/СумНалПУ/СумПУ");
			if (xnlList.Count == 0) return;

			// The КБК value is read from the СумНалПУ element into section 1's tbKbk box.
			var sumNalPU = doc.DocumentElement.SelectSingleNode("Документ/ТрНалНД/СумНалПУ");
			var razd1 = findFirstPanelMulById("razdel1");
			ITagableAttrib tbKbk = findTextBoxById(razd1, "tbKbk");
			setValueAndStateToAtrib(tbKbk,  sumNalPU);

			// РасчНалТС nodes from all СумПУ nodes, in document order; their count decides how
			// many second-tab copies exist.
			var tsxnlList = doc.DocumentElement.SelectNodes("Документ/ТрНалНД/СумНалПУ/СумПУ/РасчНалТС");

			var page1 = getMainElementOfTabItemByIndexAsPanelMul(1);
			var pRazd2 = getMainElementOfTabItemByIndexAsPanelMul(2);
			
			
			var mulPrntP = page1.findPanelById( "parentOktmoMul");
			// Gives one cloned panel per СумПУ node, so panels[i] matches xnlList[i].
			var panels = xmlClonePanelsFromNodesList(mulPrntP, xnlList);
			for (int i = 0; i < xnlList.Count; i++)
			{
				var node = xnlList[i];
				var c = panels[i];

			    c.setValsWithStates(node, setValueAndStateToAtrib);

				TextBox1 tbOktmo = c.findTextBoxByTagName("ОКТМО");
				var oktmoAtr = node.Attributes["ОКТМО"];
				var okatoAtr = node.Attributes["ОКАТО"];
				// When a node carries ОКАТО but no ОКТМО, the OKTMO box is filled from ОКАТО
				// instead.
				if (oktmoAtr == null && okatoAtr != null)
				{
					tbOktmo.parseNode(node, "ОКАТО");
				}


				// Strips a leading minus from the НалПУ2 attribute in the loaded document itself,
				// before setValuesFromAtribs copies attributes into the panel.
				var nalPu2 =  xnlList[i].Attributes["НалПУ2"];
				if (nalPu2 !=null)
				{
					nalPu2.Value = nalPu2.Value.TrimStart( '-');
				}



				panels[i].setValuesFromAtribs(xnlList[i]);

				// Both boxes are cleared first, so a value from an earlier load cannot remain. A
				// negative НалПУ goes, unsigned, into НалПУ2: "-150" gives НалПУ2 = 150, while
				// "150" gives НалПУ1 = 150.
				this.setCustomValuesToForm(panels[i], "НалПУ1", "");
				this.setCustomValuesToForm(panels[i], "НалПУ2", "");
				nalPu2 = xnlList[i].Attributes["НалПУ"];
				if (nalPu2 != null)
				{
					if (nalPu2.Value.StartsWith("-"))
					{
						panels[i].setValueToTextBoxById("НалПУ2", nalPu2.Value.TrimStart( '-'));
					}
					else
						panels[i].setValueToTextBoxById("НалПУ1", nalPu2.Value);
				}
			}
			


			// Tab index 2 is the second-tab template that is cloned once per РасчНалТС node.
			var tabItem2 = tab1.Items[2] as TabItem;
			// клонируем вторую вкладку в нужном количестве чтобы было столько же вкладок, сколько и записей с tsxnlList
			getClonedTabs(tabItem2, tsxnlList);


			// заполняем вторую вкладку данными из Xml
			List<PanelMul> panelsRazd2 = new List<PanelMul>();
			// Gathers the template and all its clones (every razdel sharing the template's Id) and
			// marks each as cloneable.
			processRazdels(p => {
				if (p.Id != null && p.Id == pRazd2.Id)
				{
					p.IsClonable = true;
					panelsRazd2.Add(p);
				}
			}
			);
			
			if (tsxnlList.Count != 0)
			{
				// The clone count must equal the node count, because panels and nodes are paired
				// by index below.
				if (panelsRazd2.Count != tsxnlList.Count)
					throw new Exception(String.Format(
						"Не совпадает количество узлов РасчНалТС для раздела 2 ({0}) и количество склонированных панелей ({1})", tsxnlList.Count,
						panelsRazd2.Count));


				for (int i = 0; i < panelsRazd2.Count; i++)
				{
					fillRazdel2(panelsRazd2[i], tsxnlList[i]);
				}
			}
			else
			{
				// With no РасчНалТС nodes, each second-tab panel only receives the OKTMO of the
				// СумПУ node at the same index.
				for (int i = 0; i < panelsRazd2.Count; i++)
				{
					fillRazdel2_wh_listrazd2_0(panelsRazd2[i], xnlList[i]);
				}
			}

			// устанавливаем референсы
			// сопоставляем первый октмо в разделе 2 с верхним октмо из раздела 1
			var p2 = findPanelMulById(page1, "parentOktmoMul"); 
			// Each first-tab panel gets a new GUID. Every second-tab panel whose lblOktmo equals
			// the panel's tbOktmo1 takes it as Ref, so several children can point to one parent,
			// and the header shows the OKTMO. Panels with a blank OKTMO stay unlinked.
			foreach (var p in p2)
			{
				var id = Guid.NewGuid().ToString();
				var innerOktmo = p.findTextBoxValueTrimmed("tbOktmo1");
				if (!String.IsNullOrWhiteSpace(innerOktmo))
				{
					foreach (var pRaz2 in panelsRazd2)
					{
						var oktmoPan = pRaz2.findTextBoxValueTrimmed("lblOktmo");
						if (!String.IsNullOrWhiteSpace(oktmoPan) && oktmoPan == innerOktmo)
						{
							pRaz2.Ref = id;
							p.NameRef = id;
							updateHeaderWithOktmo(pRaz2, innerOktmo);
						}
					}
				}

				
				
			}
			// Tab numbers are refreshed because cloning changed the tab count.
			updateTabsNumbers();
		}

	    /// <summary>
	    /// Uses ОКТМО from the СумПУ node, falling back to ОКАТО. If both are blank, lblOktmo is
	    /// left as it was.
	    /// </summary>
	    private void fillRazdel2_wh_listrazd2_0(PanelMul p, XmlNode n)
	    {
	        var oktmo = XmlUtils.ReadAttr(n, "ОКТМО");
	        if (string.IsNullOrWhiteSpace(oktmo))
	        {
	            oktmo = XmlUtils.ReadAttr(n, "ОКАТО");
	        }
	        if (!string.IsNullOrWhiteSpace(oktmo))
	               p.setValueToTextBoxById("lblOktmo", oktmo);
	    }

		/// <summary>
		/// n is a РасчНалТС node; its OKTMO is read from the parent СумПУ element.
		/// </summary>
		private void fillRazdel2(PanelMul p, XmlNode n)
		{
			XmlNode parent = n.ParentNode;

		    var oktmo = XmlUtils.ReadAttr(parent, "ОКТМО");
            if(string.IsNullOrWhiteSpace(oktmo))
            {
                oktmo = XmlUtils.ReadAttr(parent, "ОКАТО");
            }
			if (!string.IsNullOrWhiteSpace(oktmo))
			    p.setValueToTextBoxById("lblOktmo", oktmo);

			p.setValsWithStates(n, setValueAndStateToAtrib);

			// Each of the three optional nested nodes, when present, fills the nested panel
			// carrying the same tag name.
			var lgOsvNlNode = n.SelectSingleNode("ЛьготОсвНал");
			if (lgOsvNlNode != null)
			{
				PanelMul pLg = p.findPanelByTagName("ЛьготОсвНал");
				pLg.setValsWithStates(lgOsvNlNode, setValueAndStateToAtrib);
			}

			var lgUmSumNode = n.SelectSingleNode("ЛьготУменСум");
			if (lgUmSumNode != null)
			{
				PanelMul pLg = p.findPanelByTagName("ЛьготУменСум");
				pLg.setValsWithStates(lgUmSumNode, setValueAndStateToAtrib);
			}

			var lgSnSumNode = n.SelectSingleNode("ЛьготСнижСтав");
			if (lgSnSumNode != null)
			{
				PanelMul pLg = p.findPanelByTagName("ЛьготСнижСтав");
				pLg.setValsWithStates(lgSnSumNode, setValueAndStateToAtrib);
			}


			// A panel filled from XML is always marked as included, even if it had been excluded
			// before.
			p.Excluded = false; // для безопасности
		}

		private double[] getArrDouble1(string[] elems)
		{
			
			List<double> result = new List<double> { };
			foreach (string elem in elems)
			{
                double value1;
                if (elem.Contains("/"))
                {
                    string el1 = elem.Substring(0, elem.IndexOf("/"));
                    string el2 = elem.Substring(elem.IndexOf("/") + 1);
                    value1 = Convert.ToDouble(el1) / Convert.ToDouble(el2);
                }
                else
				    value1 = FormProcGeneric.getDouble(elem, false);

				result.Add(value1);
            }

			return result.ToArray();
		}
		/// <summary>
		/// Blank strings are dropped first. No values give 0, one value is returned as is, and more
		/// are multiplied: {"1000", "1/2", "", "10"} gives 5000.
		/// </summary>
		public double multiElemsInArray(string[] elems)
		{
			double value = 1.0;
			
			var listeElems = new List<string> { };
			foreach (string elem in elems)
			{
				if (!String.IsNullOrWhiteSpace(elem))
				{
					listeElems.Add(elem);
				}
			}
			double[] arrayDouble = getArrDouble1(listeElems.ToArray());


			if (arrayDouble.Length == 0)
			{
				value = 0.0;
			}
			else if (arrayDouble.Length == 1)
			{
				value = arrayDouble[0];
			}	
			else if (arrayDouble.Length > 1)
			{
				foreach (double element in arrayDouble)
				{
					value = value * element;
				}
			}

			return value;
		}

		/// <summary>
		/// Ids whose value is kept as a first box plus a partner box in the same grid row, and
		/// written as "first/second".
		/// </summary>
		List<string> listIdSlashed = new List<string> { "ДоляТС", "КодОсвНал", "КодУменСум", "КодСнижСтав" };
		/// <summary>
		/// On save, НалПУ2 is written with a minus sign, and slashed ids are joined with their
		/// partner box.
		/// </summary>
		protected override String processAtrValue(TextBox1 tb)
		{
			if (tb.Id == "НалПУ2")
			{ // отрицательное значение
				return minusNalPu( tb);
			}
			else if (listIdSlashed.Contains( tb.Id)) 
			{
				return getSecondSlashValue( tb);
			}
			return base.processAtrValue(tb);
		}

		/// <summary>
		/// "150" becomes "-150". An empty box is handled by the base conversion.
		/// </summary>
		protected virtual string minusNalPu(TextBox1 tb)
		{
			if (tb.IsEmpty)
				return base.processAtrValue(tb);

			var val = tb.getText();
			return "-" + val;
		}

		/// <summary>
		/// Once a СумПУ tag is open, a single НалПУ attribute is added for the panel.
		/// </summary>
		protected override void afterOpenTagWriting(XmlTextWriter w, UIElement ui, string tag)
		{
			base.afterOpenTagWriting(w, ui, tag);

			if (tag == "СумПУ")
			{
				writeNalPu(w, ui);
			}
		}

		/// <summary>
		/// Writes the НалПУ2 box when НалПУ1 is empty and НалПУ1 otherwise, so only one of them
		/// reaches the XML.
		/// </summary>
		protected virtual void writeNalPu(XmlTextWriter w, UIElement ui)
		{
			PanelMul p = ui as PanelMul;
			TextBox1 tbPu1 = p.findTextBoxById("НалПУ1");
			TextBox1 tbPu2 = p.findTextBoxById("НалПУ2");

			if (tbPu1.IsEmpty)
			{
				writeTagableAttrib(w, tbPu2);

			} else  writeTagableAttrib(w, tbPu1);


			
		}


		/// <summary>
		/// Virtual ids for the two boxes that check reads, so derived forms can point it at other
		/// boxes.
		/// </summary>
		public virtual string ID_TB_NAL_PU1 { get { return "НалПУ1"; } }
		public virtual string ID_TB_NAL_PU2 { get { return "НалПУ2"; } }

		/// <summary>
		/// Base errors come first. Then each first-tab panel and each oktmoChild panel is checked,
		/// and the combined list is returned.
		/// </summary>
		public override List<ErrorItem> check()
		{
			var errors = base.check();
			var page1 = getParentPanels();
			var panelsRazd2 = findPanelMulById("oktmoChild");

			foreach (var p in page1)
			{
				TextBox1 tbPu1 = p.findTextBoxById(ID_TB_NAL_PU1);
				TextBox1 tbPu2 = p.findTextBoxById(ID_TB_NAL_PU2);

				string NAL_PU_MSG = "Поле должно быть пустым, или содержать положительное число";

				if (tbPu1.getText().StartsWith("-"))
					addError(errors, tbPu1, NAL_PU_MSG);

				// "0" is rejected in НалПУ2 but allowed in НалПУ1.
				if (tbPu2.getText() == "0" || tbPu2.getText().StartsWith("-"))
					addError( errors, tbPu2, NAL_PU_MSG);

				// Together with the next rule, exactly one of НалПУ1 and НалПУ2 must be filled.
				if (tbPu1.IsEmpty && tbPu2.IsEmpty)
				{
					addError(errors, tbPu1, "Должна быть указана или сумма налога или сумма налога к уменьшению");
				}
				if (!tbPu1.IsEmpty && !tbPu2.IsEmpty)
				{
					addError( errors, tbPu2, "Нельзя одновременно указать сумму налога и сумму налога к уменьшению");
				}
			}

			foreach (var pChild in panelsRazd2)
			{
				var tbAtr2 = pChild.findTextBoxById("КодОсвНал");
				var tbAtr3 = pChild.findTextBoxById("КодУменСум");
				var tbAtr4 = pChild.findTextBoxById("КодСнижСтав");

				var tbAtr5 = pChild.findTextBoxById("СумОсвНал");
				var tbAtr6 = pChild.findTextBoxById("СумУменСум");
				var tbAtr7 = pChild.findTextBoxById("СумСнижСтав");

                var tbAtr8 = pChild.findTextBoxById("НомерСтатьи1");
                var tbAtr9 = pChild.findTextBoxById("НомерСтатьи2");
                var tbAtr10 = pChild.findTextBoxById("НомерСтатьи3");

				var tbAtr11 = pChild.findTextBoxById("ДоляТС");
				var tbAtr12 = pChild.findTextBoxById("attr4");

				var tbAtr13 = pChild.findTextBoxById("ВладенТС");
				var tbAtr14 = pChild.findTextBoxById("КоэфКв");

				string MSG_CANNOT_BE_EMPTY_OR_NEGATIVE = "Поле не должно быть пустым, должно содержать положительное число";
				string MSG_CANNOT_BE_EMPTY_IF_NOT_EMPTY_LGT = "Поле обязательно для заполнения, если заполнен Код льготы";

                string MSG_CANNOT_BE_SLASHED = "Нельзя указывать значение через слэш!";

                // The three article-number boxes may not contain a slash.
                if (tbAtr8.Text.Contains("/"))
                {
                    addError(errors, tbAtr8, MSG_CANNOT_BE_SLASHED);
                }
                if (tbAtr9.Text.Contains("/"))
                {
                    addError(errors, tbAtr9, MSG_CANNOT_BE_SLASHED);
                }
                if (tbAtr10.Text.Contains("/"))
                {
                    addError(errors, tbAtr10, MSG_CANNOT_BE_SLASHED);
                }

                // ДоляТС is the numerator and attr4 the denominator. 3 over 2 is flagged, while 1
                // over 1 passes.
                if (!tbAtr11.IsEmpty && !tbAtr12.IsEmpty)
                {
                    if (FormProcGeneric.getDouble(tbAtr11.Text, false) > FormProcGeneric.getDouble(tbAtr12.Text, false))
                    {
                        addError(errors, tbAtr11, "Нельзя указывать неправильную дробь!");
                    }
                }
					
				if (tbAtr11.getText() == "" || tbAtr11.getText().StartsWith("-"))
					addError(errors, tbAtr11, MSG_CANNOT_BE_EMPTY_OR_NEGATIVE);

				if (tbAtr12.getText() == "" || tbAtr12.getText().StartsWith("-"))
					addError(errors, tbAtr12, MSG_CANNOT_BE_EMPTY_OR_NEGATIVE);

				// КоэфКв must equal ВладенТС / 12, rounded to 4 places away from zero and compared
				// as text. For example, 6 requires "0.5". calc_razdel1 uses the same formula.
				if (!string.IsNullOrWhiteSpace(tbAtr13.Text))
				{
					double d = Convert.ToDouble(tbAtr13.Text);
					if (tbAtr14.getText() != getStringFromDouble(Math.Round(d /12.0 ,4, MidpointRounding.AwayFromZero)))
						addError(errors, tbAtr14, "должно быть равно значению", tbAtr13, "разделенному на 12");
				}

                // A filled code requires its amount. КодУменСум and КодСнижСтав also require their
                // article numbers.
                if (!String.IsNullOrWhiteSpace(tbAtr2.Text) && String.IsNullOrWhiteSpace(tbAtr5.Text)) {
                    addError(errors, tbAtr5, MSG_CANNOT_BE_EMPTY_IF_NOT_EMPTY_LGT);
                }
				if (!String.IsNullOrWhiteSpace(tbAtr3.Text) && String.IsNullOrWhiteSpace(tbAtr6.Text))
				{
					addError(errors, tbAtr6, MSG_CANNOT_BE_EMPTY_IF_NOT_EMPTY_LGT);
				}
                if (!String.IsNullOrWhiteSpace(tbAtr3.Text) && String.IsNullOrWhiteSpace(tbAtr9.Text))
				{
                    addError(errors, tbAtr9, MSG_CANNOT_BE_EMPTY_IF_NOT_EMPTY_LGT);
				}
				if (!String.IsNullOrWhiteSpace(tbAtr4.Text) && String.IsNullOrWhiteSpace(tbAtr7.Text))
				{
					addError(errors, tbAtr7, MSG_CANNOT_BE_EMPTY_IF_NOT_EMPTY_LGT);
				}
                if (!String.IsNullOrWhiteSpace(tbAtr4.Text) && String.IsNullOrWhiteSpace(tbAtr10.Text))
				{
                    addError(errors, tbAtr10, MSG_CANNOT_BE_EMPTY_IF_NOT_EMPTY_LGT);
				}

                // КодОсвНал needs НомерСтатьи1 unless it is "30200", in which case the box must
                // stay empty. calc_razdel1 clears it for that code.
                if (!String.IsNullOrWhiteSpace(tbAtr2.Text) && tbAtr2.Text != "30200" && String.IsNullOrWhiteSpace(tbAtr8.Text))
                {
                    addError(errors, tbAtr8, MSG_CANNOT_BE_EMPTY_IF_NOT_EMPTY_LGT);
                }
                if (tbAtr2.Text == "30200" && !String.IsNullOrWhiteSpace(tbAtr8.Text))
                {
                    addError(errors, tbAtr8, "Поле не заполняется, если Код льготы = \"30200\"");
                }

                // This block runs only when FormInfo.ProcInfo.Version equals "5.05".
                if (FormInfo.ProcInfo.Version == "5.05") // только для 5.05
                {
                    if ((tbAtr3.Text == "10201" || tbAtr3.Text == "10202" || tbAtr3.Text == "10203" || tbAtr3.Text == "10204") && tbAtr9.Text != "000000000000")
                    {
                        addError(errors, tbAtr9, "Должно быть равно 000000000000 если значение элемента КодУменСум из списка (10201|10202|10203|10204)");
                    }
                }

                // addErrorBothMustBe is applied to each code with its amount or article number,
                // and to the two ДоляТС parts.
                addErrorBothMustBe(errors, tbAtr2, tbAtr5);
				addErrorBothMustBe( errors,tbAtr3, tbAtr6);
				addErrorBothMustBe( errors,tbAtr4, tbAtr7);

				addErrorBothMustBe( errors,tbAtr3, tbAtr9);
				addErrorBothMustBe( errors,tbAtr4, tbAtr10);

				addErrorBothMustBe( errors,tbAtr12, tbAtr11);

				checkLeadZeroes(errors, tbAtr11);
				checkLeadZeroes(errors, tbAtr12);

				// An excluded second-tab panel blocks export.
				if (pChild.Excluded)
				{
					addError(errors, pChild, "Нельзя выгрузить отключенный Раздел 2");
				}

			}

			return errors;
		}

		/// <summary>
		/// Joins a box with its row partner: "1" and "3" give "1/3". If the partner is empty, only
		/// "1" is returned.
		/// </summary>
		private string getSecondSlashValue(TextBox1 t)
		{
			string s = "";
			TextBox1 t1 = getSecondTextBox1(t);
			if (!t1.IsEmpty)
				s = "/" + t1.getText();

			return t.getText() + s;
		}

		/// <summary>
		/// Same as getSecondSlashValue, except an empty first box gives "". multiElemsInArray then
		/// drops a blank share from the product.
		/// </summary>
		private string getSecondSlashValue1(TextBox1 t)
		{

			if (string.IsNullOrWhiteSpace(t.getText()))
				return "";
			string s = "";
			TextBox1 t1 = getSecondTextBox1(t);
			if (!t1.IsEmpty)
				s = "/" + t1.getText();

			return t.getText() + s;
		}

		/// <summary>
		/// Finds the Border holding t and its Grid row. It returns the first TextBox1, other than
		/// t, that is the first child of a Panel inside a Border in that row. Returns null if there
		/// is none, and throws if the row is not in the grid map.
		/// </summary>
		private TextBox1 getSecondTextBox1(TextBox1 t)
		{
			var parentals = CommonHelper.getParentalsChain(t, true);

			Border b = CommonHelper.getFirstParentByType(t, typeof(Border), parentals) as Border;

			int row = Grid.GetRow(b);
			Grid g = CommonHelper.getFirstParentByType(b, typeof(Grid)) as Grid;
			var rowDict = CommonHelper.getMapOfRows(g);
			if (!rowDict.ContainsKey(row)) throw new Exception("Не найден ряд " + row);
			var borders = rowDict[row];

			foreach (Border border in borders)
			{
				var panel = border.Child as Panel;
				if (panel.Children.Count > 0 && panel.Children[0] is TextBox1)
				{
					var tb2 = panel.Children[0] as TextBox1;
					if (tb2 != t)
					{
						// предполагаем, что это вторая колонка
						return tb2;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// On load, a slashed value is split. For "1/3", the box gets "1" and the partner gets "3".
		/// Remove cuts the first part and one slash, so "1/3/4" leaves "3/4" in the partner. A
		/// value without a slash is returned unchanged.
		/// </summary>
		protected override string processAtrValueBeforeSet(ITagableAttrib a, string s, object o)
		{
			if (listIdSlashed.Contains( ((IElement)a).Id))
			{
				var vals = s.Split(SLASH);
				foreach (var val in vals)
				{
					RennefenLogger.info("Слэши " + val);
				}
				if (vals.Length > 1)
				{
					var f2 = getSecondTextBox1( a as TextBox1);
					var frst = vals[0];
					int ind = s.IndexOf(frst);

					f2.Text = s.Remove(ind, frst.Length + 1);
				}
				return vals[0];
			}

			return  base.processAtrValueBeforeSet(a,s,o);
		}

		/// <summary>
		/// For each first-tab panel, sums СумИсчислУпл from oktmoChild panels whose lblOktmo equals
		/// its tbOktmo1 into НалИсчисл. The three АвПУКв advances are then subtracted. For example,
		/// 1000 − 900 = 100 goes to НалПУ1, and 1000 − 1200 = −200 goes to НалПУ2.
		/// </summary>
		protected virtual void calc_razdel2()
		{
			var fstPage = findFirstPanelMulById("razdel1");
			var p1Mul = findPanelMulById(fstPage, "parentOktmoMul");

			var p2Mul = findPanelMulById("oktmoChild");

			for (int i = 0; i < p1Mul.Length; i++)
			{
				var tbx = new List<TextBox1> { };
				var tb1 = findTextBoxById(p1Mul[i], "tbOktmo1");
				var atr1 = findTextBoxById(p1Mul[i], "НалИсчисл");

				var atr5 = p1Mul[i].findTextBoxById("НалПУ1");
				var atr6 = p1Mul[i].findTextBoxById("НалПУ2");
				var atr7 = p1Mul[i].findTextBoxById("АвПУКв1");
				var atr8 = p1Mul[i].findTextBoxById("АвПУКв2");
				var atr9 = p1Mul[i].findTextBoxById("АвПУКв3");

				processRazdels(p => {
					if (p.Id != null && p.Id == "oktmoChild")
					{
						var innerOktmo = findTextBoxById(p, "lblOktmo");
						if (tb1.Text == innerOktmo.Text)
						{
							var tbAtr1 = findTextBoxById(p, "СумИсчислУпл");
							tbx.Add(tbAtr1);
						}
					}
				});

				var arrHelp = tbx.ToArray();
				double sumHelp = sumElemsInArray(arrHelp);
				setCustomValuesToForm(p1Mul[i], "НалИсчисл", getStringFromDouble(sumHelp));

				IElement[] arrInput = { atr7, atr8, atr9 };
				double num3 = FormProcGeneric.getDouble(atr1.Text, true);

				double sumHelpAll = sumElemsInArray(arrInput);

				double subtract = num3 - sumHelpAll;
				if (!String.IsNullOrWhiteSpace(getStringFromDouble(sumHelpAll)))
				{
					if (subtract >= 0.0)
					{
						setCustomValuesToForm(p1Mul[i], "НалПУ1", getStringFromDouble(subtract));
						// When atr5.AC is set, НалПУ2 is cleared so only НалПУ1 holds a value.
						if (atr5.AC)
							atr6.Text = "";
					}
					else
					{
						setCustomValuesToForm(p1Mul[i], "НалПУ2", getStringFromDouble(subtract));
						// When atr6.AC is set, НалПУ1 is cleared and НалПУ2 shows the difference
						// without its sign, for example 200.
						if (atr6.AC)
						{
							atr5.Text = "";
							atr6.Text = getStringFromDouble(subtract).TrimStart( '-');
						}
					}
				}
			}
		}

		/// <summary>
		/// Works on every oktmoChild panel. It derives КоэфКв from ВладенТС / 12 (7 gives 0.5833)
		/// and КоэфКл from ЛьготМесТС / 12, both to 4 places. It then computes the amounts
		/// multiplied from base, share, rate and coefficients.
		/// </summary>
		protected virtual void calc_razdel1()
		{
			
			var p2Mul = findPanelMulById("oktmoChild");

			for (int i = 0; i < p2Mul.Length; i++)
			{
				if (!String.IsNullOrWhiteSpace(findTextBoxById(p2Mul[i], "ВладенТС").Text))
				{
					double d = Convert.ToDouble(findTextBoxById(p2Mul[i], "ВладенТС").Text);
					double val = Math.Round(d / 12.0, 4, MidpointRounding.AwayFromZero);
					this.setCustomValuesToForm(p2Mul[i], "КоэфКв", getStringFromDouble(val));
				}
				if (!String.IsNullOrWhiteSpace(findTextBoxById(p2Mul[i], "ЛьготМесТС").Text))
				{
					double d = Convert.ToDouble(findTextBoxById(p2Mul[i], "ЛьготМесТС").Text);
					double val = Math.Round(d / 12.0, 4, MidpointRounding.AwayFromZero);
					this.setCustomValuesToForm(p2Mul[i], "КоэфКл", getStringFromDouble(val));
				}
				// For code "30200" the article number is cleared, matching the rule check
				// enforces.
				if (findTextBoxById(p2Mul[i], "КодОсвНал").Text == "30200")
				{
					var tbAtr2 = p2Mul[i].findTextBoxById("НомерСтатьи1");
					tbAtr2.Text = "";
				}

				string[] elems = { findTextBoxById(p2Mul[i], "НалБаза").Text, 
									getSecondSlashValue1(findTextBoxById(p2Mul[i], "ДоляТС")),
									findTextBoxById(p2Mul[i], "НалСтавка").Text, 
									findTextBoxById(p2Mul[i], "КоэфКв").Text, 
									findTextBoxById(p2Mul[i], "КоэфКп").Text 
					};
                // СумИсчисл is the product rounded to whole units, for example 150 × 1/2 × 25 ×
                // 0.5 × 1 = 937.5, which gives 938. Blank factors are skipped, not treated as
                // zero.
                var value = Math.Round( multiElemsInArray(elems), 0 , MidpointRounding.AwayFromZero);
				this.setCustomValuesToForm(p2Mul[i], "СумИсчисл", getStringFromDouble(value));

				
				string[] elems2 = {findTextBoxById(p2Mul[i], "НалБаза").Text, 
									getSecondSlashValue1(findTextBoxById(p2Mul[i], "ДоляТС")),
									findTextBoxById(p2Mul[i], "НалСтавка").Text, 
									findTextBoxById(p2Mul[i], "КоэфКл").Text, 
									findTextBoxById(p2Mul[i], "КоэфКп").Text 
					};

				// Same product but with КоэфКл. It becomes СумОсвНал only when КодОсвНал is
				// filled.
				var value2 = Math.Round( multiElemsInArray(elems2) ,0, MidpointRounding.AwayFromZero)   ;
				
				var atr2 = p2Mul[i].findTextBoxById("КодОсвНал");
				var atr5 = p2Mul[i].findTextBoxById("СумОсвНал");
				var atr6 = p2Mul[i].findTextBoxById("СумУменСум");
				var atr7 = p2Mul[i].findTextBoxById("СумСнижСтав");
				if (!String.IsNullOrWhiteSpace(atr2.Text))
				{
					this.setCustomValuesToForm(p2Mul[i], "СумОсвНал", getStringFromDouble(value2));
				}
				double atrNum1 = FormProcGeneric.getDouble(atr5.Text, true);
				double atrNum2 = FormProcGeneric.getDouble(atr6.Text, true);
				double atrNum3 = FormProcGeneric.getDouble(atr7.Text, true);
				double atrSum = atrNum1 + atrNum2 + atrNum3;

				double difference = value - atrSum;

				// СумИсчислУпл is СумИсчисл minus the three reduction amounts, floored at 0.
				if (difference > 0.0)
				{
					this.setCustomValuesToForm(p2Mul[i], "СумИсчислУпл", getStringFromDouble(difference));
				}
				else
				{
					this.setCustomValuesToForm(p2Mul[i], "СумИсчислУпл", "0");
				}
			}

			
		}

		/// <summary>
		/// calc_razdel1 must run first, because calc_razdel2 sums the СумИсчислУпл values it
		/// writes.
		/// </summary>
		protected override void calc1()
		{
			base.calc1();

			calc_razdel1();
			calc_razdel2();
		}

		/// <summary>
		/// The list goes through getRefStringFromFreeStrings, while the periods list below is
		/// returned as raw text.
		/// </summary>
		protected override string getRefContentPoMestu()
		{
			var f = "213 – по месту учета в качестве крупнейшего налогоплательщика\r\n216 – по месту учета правопреемника, являющегося крупнейшим налогоплательщиком\r\n260 – по месту нахождения транспортных средств";
			return getRefStringFromFreeStrings(f);
		}
		protected override string getRefContentPeriods()
		{
			var f = "34 – год\r\n50 - последний налоговый период при реорганизации (ликвидации) организации";

			return f;
		}
	}
}
