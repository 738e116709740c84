/*
 * Empty subclass of NoBuhotch508, so this form behaves exactly like that base under its own class
 * name.
 */
using CommonWpfLib.utils;
using System.Windows;
using WpfFormsLib;
using WpfFormsLib.classes;
using WpfFormsLib.classes.fake.boxes;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.forms;

namespace QuaroNia
{
	public class NoBuhotchre501 : QuaroNia.forms.fns.Buhotch.NoBuhotch508
	{
			
    }
}
