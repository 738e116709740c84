/*
 * Defines a form on generic_nbo_reorg1 with its own prefix and root node, refuses to delete the
 * last KodDohod panel, and adds an empty-section check to validation.
 */
using System;
using System.Collections.Generic;
using WpfFormsLib;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.forms;

namespace QuaroNia
{
    public class NoAkctabak501 : WpfFormsLib.forms.generic_nbo_reorg1
    {
		protected override string getFilePrefix()
		{
			return "NO_AKCTABAK";
		}
		protected override string getMainNodeName()
		{
			return "АкцТабак";
		}
		protected override bool IsFormHasAlterNalPuAtribs()
		{
			return true;
		}

		public override String isPanelCanBeDeleted(PanelMul pm)
		{
			String st = "KodDohod";
			// A non-null message from cantDeleteSinglePanel vetoes the deletion at once; only a
			// null result lets the base decide.
			String s1 = cantDeleteSinglePanel(st, pm);
			if (s1 != null)
				return s1;
			return base.isPanelCanBeDeleted(pm);
		}
		
		public override List<ErrorItem> check()
		{
			List<ErrorItem> li = base.check();
			
			base.checkEmptyRazdels(li, null);
			return li;
		}
	}
}
