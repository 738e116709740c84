/*
 * Defines one report form on top of generic_nbo_reorg1 by overriding its hooks: a fixed file
 * prefix, a root node name and a tag, plus the text of the period reference lists for normal and
 * reorganization filing. When the reference is filtered, filterRefPeriod keeps the base result and
 * adds entries for the form's current period from three further blocks of twelve. Panels tagged
 * ПоставОрг/ПоставИП and ПолучОрг/ПолучИП behave as exclusive pairs, and validation adds an
 * empty-section check to the base errors.
 */
using CommonWpfLib.utils;
using QuaroNia.forms.fns.Boupr;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using WpfFormsLib;
using WpfFormsLib.classes;
using WpfFormsLib.classes.fake.boxes;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.forms;

namespace QuaroNia
{
	public class NoAkcavnef501 : WpfFormsLib.forms.generic_nbo_reorg1
	{
		protected override string getFilePrefix()
		{
			return "NO_AKCAVNEF";
		}
		protected override string getMainNodeName()
		{
			return "АкцАвтоНефт";
		}

		/// <summary>
		/// Returns the class name itself as the tag.
		/// </summary>
		protected override string getHashtagForKbk()
		{
			return "NoAkcavnef501";
		}
		
		/// <summary>
		/// Always true for this form, which turns on whatever the base ties to this flag.
		/// </summary>
		protected override bool IsFormHasAlterNalPuAtribs()
		{
			return true;
		}
		/// <summary>
		/// Appends one line break and then 36 lines after the base text: E1..EB due by the 15th of
		/// the next month, A1..AB by the 25th of the third month, and C1..CB by the 25th of the
		/// sixth month. Each block runs January to December, with 0, A and B used for October,
		/// November and December, so an entry's position is block*12 plus the month index.
		/// </summary>
		protected override string getRefContentPeriods()
		{
			string st = base.getRefContentPeriods();
			st += "\r\n";

			List<string> li = new List<string>();
			li.Add("E1-за январь не позднее 15-го числа следующего месяца");
			li.Add("E2-за февраль не позднее 15-го числа следующего месяца");
			li.Add("E3-за март не позднее 15-го числа следующего месяца");
			
			li.Add("E4-за апрель не позднее 15-го числа следующего месяца");
			li.Add("E5-за май не позднее 15-го числа следующего месяца");
			li.Add("E6-за июнь не позднее 15-го числа следующего месяца");
			
			li.Add("E7-за июль не позднее 15-го числа следующего месяца");
			li.Add("E8-за август не позднее 15-го числа следующего месяца");
			li.Add("E9-за сентябрь не позднее 15-го числа следующего месяца");
			
			li.Add("E0-за октябрь не позднее 15-го числа следующего месяца");
			li.Add("EA-за ноябрь не позднее 15-го числа следующего месяца");
			li.Add("EB-за декабрь не позднее 15-го числа следующего месяца");

			li.Add("A1-за январь не позднее 25-го числа третьего месяца");
			li.Add("A2-за февраль не позднее 25-го числа третьего месяца");
			li.Add("A3-за март не позднее 25-го числа третьего месяца");

			li.Add("A4-за апрель не позднее 25-го числа третьего месяца");
			li.Add("A5-за май не позднее 25-го числа третьего месяца");
			li.Add("A6-за июнь не позднее 25-го числа третьего месяца");

			li.Add("A7-за июль не позднее 25-го числа третьего месяца");
			li.Add("A8-за август не позднее 25-го числа третьего месяца");
			li.Add("A9-за сентябрь не позднее 25-го числа третьего месяца");

			li.Add("A0-за октябрь не позднее 25-го числа третьего месяца");
			li.Add("AA-за ноябрь не позднее 25-го числа третьего месяца");
			li.Add("AB-за декабрь не позднее 25-го числа третьего месяца");

			li.Add("C1-за январь не позднее 25-го числа шестого месяца");
			li.Add("C2-за февраль не позднее 25-го числа шестого месяца");
			li.Add("C3-за март не позднее 25-го числа шестого месяца");

			li.Add("C4-за апрель не позднее 25-го числа шестого месяца");
			li.Add("C5-за май не позднее 25-го числа шестого месяца");
			li.Add("C6-за июнь не позднее 25-го числа шестого месяца");

			li.Add("C7-за июль не позднее 25-го числа шестого месяца");
			li.Add("C8-за август не позднее 25-го числа шестого месяца");
			li.Add("C9-за сентябрь не позднее 25-го числа шестого месяца");

			li.Add("C0-за октябрь не позднее 25-го числа шестого месяца");
			li.Add("CA-за ноябрь не позднее 25-го числа шестого месяца");
			li.Add("CB-за декабрь не позднее 25-го числа шестого месяца");

			st += string.Join("\r\n", li);
			return st;
		}

		protected override string getRefContentPeriodsReorg()
		{
			// Uses the same layout as the normal list with codes F, B and D, but leaves a blank
			// line after the base text.
			string st = base.getRefContentPeriodsReorg();
			st += "\r\n";
			st += "\r\n";
			List<string> li = new List<string>();
			li.Add("F1-за январь не позднее 15-го числа следующего месяца");
			li.Add("F2-за февраль не позднее 15-го числа следующего месяца");
			li.Add("F3-за март не позднее 15-го числа следующего месяца");

			li.Add("F4-за апрель не позднее 15-го числа следующего месяца");
			li.Add("F5-за май не позднее 15-го числа следующего месяца");
			li.Add("F6-за июнь не позднее 15-го числа следующего месяца");

			li.Add("F7-за июль не позднее 15-го числа следующего месяца");
			li.Add("F8-за август не позднее 15-го числа следующего месяца");
			li.Add("F9-за сентябрь не позднее 15-го числа следующего месяца");

			li.Add("F0-за октябрь не позднее 15-го числа следующего месяца");
			li.Add("FA-за ноябрь не позднее 15-го числа следующего месяца");
			li.Add("FB-за декабрь не позднее 15-го числа следующего месяца");

			li.Add("B1-за январь не позднее 25-го числа третьего месяца");
			li.Add("B2-за февраль не позднее 25-го числа третьего месяца");
			li.Add("B3-за март не позднее 25-го числа третьего месяца");

			li.Add("B4-за апрель не позднее 25-го числа третьего месяца");
			li.Add("B5-за май не позднее 25-го числа третьего месяца");
			li.Add("B6-за июнь не позднее 25-го числа третьего месяца");

			li.Add("B7-за июль не позднее 25-го числа третьего месяца");
			li.Add("B8-за август не позднее 25-го числа третьего месяца");
			li.Add("B9-за сентябрь не позднее 25-го числа третьего месяца");

			li.Add("B0-за октябрь не позднее 25-го числа третьего месяца");
			li.Add("BA-за ноябрь не позднее 25-го числа третьего месяца");
			li.Add("BB-за декабрь не позднее 25-го числа третьего месяца");

			li.Add("D1-за январь не позднее 25-го числа шестого месяца");
			li.Add("D2-за февраль не позднее 25-го числа шестого месяца");
			li.Add("D3-за март не позднее 25-го числа шестого месяца");

			li.Add("D4-за апрель не позднее 25-го числа шестого месяца");
			li.Add("D5-за май не позднее 25-го числа шестого месяца");
			li.Add("D6-за июнь не позднее 25-го числа шестого месяца");

			li.Add("D7-за июль не позднее 25-го числа шестого месяца");
			li.Add("D8-за август не позднее 25-го числа шестого месяца");
			li.Add("D9-за сентябрь не позднее 25-го числа шестого месяца");

			li.Add("D0-за октябрь не позднее 25-го числа шестого месяца");
			li.Add("DA-за ноябрь не позднее 25-го числа шестого месяца");
			li.Add("DB-за декабрь не позднее 25-го числа шестого месяца");

			// The suffix is appended to every one of the 36 entries before joining, so each line
			// describes the reorganization (liquidation) case.
			for (int i=0;i< li.Count;i++)
                li[i] += " при реорганизации (ликвидации) организации";

			st += string.Join("\r\n", li);
			return st;
		}

		/// <summary>
		/// Pure pass-through that adds nothing to the base behaviour.
		/// </summary>
		public override string[] filterRef(string[] sarr1, TextBox1 cbr)
		{
			return base.filterRef(sarr1, cbr);
		}
		protected override string[] filterRefPeriod(string[] sarr1, string[] sa, string[] arr2)
		{
			string [] sa1 = base.filterRefPeriod(sarr1, sa, arr2);
			List<string> li = new List<string>(sa1);
			// j is the zero-based slot of the form's period, and the reads below take it from the
			// second, third and fourth blocks of twelve in both sa and arr2. For j = 2 they read
			// indexes 14, 26 and 38. Each array must therefore hold at least 37 + j items, or the
			// indexing throws.
			int j = PeriodItem.getIndexOfPeriod(FormInfo.PeriodOnForm.Period);
			// Entries are added in pairs, sa then arr2, block by block, after everything the base
			// already kept.
			li.Add(sa[12 + j]);
			li.Add(arr2[12 + j]);
			li.Add(sa[24 + j]);
			li.Add(arr2[24 + j]);
			li.Add(sa[36 + j]);
			li.Add(arr2[36 + j]);
			return li.ToArray();
		}

		/// <summary>
		/// Only the two partner pairs are handled here. Any other tag goes to the base, and the
		/// base is not called for these four tags.
		/// </summary>
		public override void OnPanelExcluding(PanelMul p)
		{
			if (p.TagName == "ПоставОрг" || p.TagName == "ПоставИП")
			{
				// The partner is looked up inside the nearest enclosing PanelMul, so both panels
				// of a pair must share that parent.
				PanelMul pm0 = CommonHelper.getFirstParentByType(p, typeof(PanelMul)) as PanelMul;
				string st2 = p.TagName == "ПоставОрг" ? "ПоставИП" : "ПоставОрг";
				PanelMul p2 = pm0.findPanelByTagName(st2);
				// The partner gets the opposite state: if p.Excluded is true, the partner becomes
				// included, and the reverse.
				p2.Excluded = !p.Excluded;
			}
			else if (p.TagName == "ПолучОрг" || p.TagName == "ПолучИП")
			{
				// Same pairing rule as above, applied to the recipient panels.
				PanelMul pm0 = CommonHelper.getFirstParentByType(p, typeof(PanelMul)) as PanelMul;
				string st2 = p.TagName == "ПолучОрг" ? "ПолучИП" : "ПолучОрг";
				PanelMul p2 = pm0.findPanelByTagName(st2);
				p2.Excluded = !p.Excluded;
			}
			else
				base.OnPanelExcluding(p);
		}

		public override List<ErrorItem> check()
		{
			// Empty-section findings are appended to the same list the base returned, after its
			// own errors.
			List<ErrorItem> li = base.check();
			
			base.checkEmptyRazdels(li,null);
			return li;
		}
	}
}
