// Stand-in for the maker's form processor base classes (WpfFormsLib.forms): the members that
// the program and the form library call or override, with plain bodies.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using System.Xml;
using WpfFormsLib.classes;
using WpfFormsLib.classes.interfaces.loaders;
using WpfFormsLib.classes.nabivalka;

namespace WpfFormsLib.forms
{
    public class FormProcGeneric
    {
        private Abonent abn;

        public FormInfo FormInfo { get; set; }
        public Dispatcher Disp { get; set; }
        public IFormLoader Loader { get; private set; }
        public string WayImportedFrom { get; private set; }
        public bool IsLoadingExternal { get; set; }
        public virtual bool NeedAbnInfoInXml => true;

        public Abonent getAbn() => abn ?? engineLib.abnCurr;

        public void setAbn(Abonent a) => abn = a;

        public virtual bool IsGoodAbonentType(Abonent a) => true;

        /// <summary>A processor can import XML when it overrides xmlLoadFromDoc.</summary>
        public bool isCanLoad() => GetType().GetMethod(nameof(xmlLoadFromDoc)).DeclaringType != typeof(FormProcGeneric);

        public virtual void xmlLoadFromDoc(XmlDocument doc) { }

        /// <summary>An element to show before the form is first opened, or null.</summary>
        public virtual UIElement getElementToAsk() => null;

        public virtual string getFilterForImportFile(Abonent a) => "XML|*.xml";

        /// <summary>The format mismatches of an imported file; null when the processor has no check.</summary>
        public virtual List<ImportCheckItem> checkImportingFormat(XmlDocument doc) => null;

        /// <summary>A question about the file's version, or null.</summary>
        public virtual string checkImportingVersFormat(XmlDocument doc) => null;

        public virtual Abonent readAbonentDataFromXml(XmlDocument doc) => null;

        /// <summary>Same INN, and the same KPP where both have one.</summary>
        public bool compareAbonents(Abonent a, Abonent b) =>
            a.Inn == b.Inn && (string.IsNullOrWhiteSpace(a.Kpp) || string.IsNullOrWhiteSpace(b.Kpp) || a.Kpp == b.Kpp);

        public void setLoader(IFormLoader l) => Loader = l;

        public virtual bool isAllGoodBeforeImport(XmlDocument doc) => true;

        public void setWayWhereImportedFrom(string s) => WayImportedFrom = s;

        public virtual void correctBeforeCloneIfNeeded(XmlDocument doc) { }
    }

    public class generic_nbo : FormProcGeneric
    {
    }

    public class proc2018_hierar : FormProcGeneric
    {
        public bool IsNewCorr { get; set; }

        public double getHierarWidth() => 250;

        public string getFilterForImportFile2018(Abonent a, XmlDocument template) => getFilterForImportFile(a);

        public Abonent readAbonentDataFromXml2018(XmlDocument doc, XmlDocument template) => readAbonentDataFromXml(doc);

        public bool isAllGoodBeforeImport2018(XmlDocument doc, XmlDocument template) => isAllGoodBeforeImport(doc);
    }
}

namespace WpfFormsLib.classes.nabivalka
{
    /// <summary>One mismatch of an imported file: what was found and what was expected.</summary>
    public class ImportCheckItem
    {
        public ImportCheckItem(string wrong, string expected)
        {
            this.wrong = wrong;
            this.expected = expected;
        }

        public string wrong { get; }
        public string expected { get; }
    }
}

namespace WpfFormsLib.classes.interfaces.loaders
{
    /// <summary>A special loader of an imported file.</summary>
    public interface IFormLoader { }

    [AttributeUsage(AttributeTargets.Class)]
    public class LoaderAtrAttribute : Attribute
    {
        public string Name { get; set; }
    }

    public class LoaderSzvOdv2019 : IFormLoader { }
    public class LoaderSzvIsh2019 : IFormLoader { }
    public class LoaderStazh18to31 : IFormLoader { }
    public class LoaderSzvKorr18to31 : IFormLoader { }
    public class LoaderStazh2018 : IFormLoader { }
    public class Loader2Ndfl506 : IFormLoader { }
}
