/*
 * Declares NoNdpi507 as an internal form type that takes all behavior of NoNdpi506 unchanged,
 * adding no members of its own.
 */
using WpfFormsLib.classes;
using WpfFormsLib;
using WpfFormsLib.classes.nabivalka;
using WpfFormsLib.classes.nabivalka.panelext;
using WpfFormsRes.forms.fns.ndpi;
using System.Xaml;
using System.Windows;
using System.Windows.Controls;
using System.Security.Policy;
using System.Security.Cryptography;


namespace QuaroNia {
    internal class NoNdpi507 : NoNdpi506 { }
}
