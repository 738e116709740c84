// Stand-in for the maker's form processor base classes (WpfFormsLib.forms): the members that
// the program and the form library call or override, with plain bodies.
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Xml;
using WpfFormsLib.classes;

namespace WpfFormsLib.forms
{
    public class FormProcGeneric
    {
    }
}
