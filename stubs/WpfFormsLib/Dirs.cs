// Stand-in for the maker's directions of reporting (WpfFormsLib.classes.nabivalka.dirs): tax
// service, pension fund, social insurance fund and statistics, each with its folders.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using CommonWpfLib.utils.check;
using WpfFormsLib.classes;

namespace WpfFormsLib.classes.nabivalka.dirs
{
    public abstract class DirGeneric
    {
        public abstract string Title { get; }

        /// <summary>Sort order in the direction combo.</summary>
        public abstract int ZIndex { get; }

        /// <summary>The abonent type of the companion reporting base that belongs to this direction.</summary>
        public abstract string AbnTypeKO { get; }

        protected abstract string SubFolder { get; }

        public virtual bool canBeCorrected => true;

        public string Name { get; set; }
        public string Inn { get; set; }
        public DateTime? DateDeleted { get; set; }

        public static DirGeneric[] getDirs() => new DirGeneric[] { new DirFns(), new DirPfr(), new DirFss(), new DirRS() };

        public string getTextForCombo() => Title;

        public string getSubFolderOfForms() => SubFolder;

        /// <summary>The folder where uploads of this direction are saved (set in the settings window).</summary>
        public virtual string getPathToSave() => engineLib.settHelper.pathFns;

        public string getInitialDirToLoad() => engineLib.settHelper.getImportPath(this);

        public void setPathForImport(string path) => engineLib.settHelper.setImportPath(this, path);

        /// <summary>Runs act on every property marked with [DirField].</summary>
        public void processAtributedProps(Action<PropertyInfo, Attribute> act)
        {
            foreach (var p in GetType().GetProperties())
                if (p.GetCustomAttribute<DirFieldAttribute>() is DirFieldAttribute a) act(p, a);
        }

        /// <summary>A text panel per [DirField] property, its PropertyInfo in Tag.</summary>
        public List<PanelCheck> getPanels()
        {
            var l = new List<PanelCheck>();
            processAtributedProps((p, a) => l.Add(new PanelCheck { Tag = p }));
            return l;
        }

        private XmlDocument doc = new XmlDocument();

        public void createXml(List<PanelCheck> panels)
        {
            doc.LoadXml("<dir/>");
            foreach (var p in panels)
                doc.DocumentElement.AppendChild(doc.CreateElement(((PropertyInfo)p.Tag).Name)).InnerText = p.getValueOfPligin();
        }

        public string getXml() => doc.OuterXml;

        public void init(string xml)
        {
            doc.LoadXml(xml);
            processAtributedProps((p, a) => p.SetValue(this, doc.DocumentElement.SelectSingleNode(p.Name)?.InnerText));
        }

        public override string ToString() => Title;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class DirFieldAttribute : Attribute { }

    public class DirFns : DirGeneric
    {
        public override string Title => "ФНС";
        public override int ZIndex => 1;
        public override string AbnTypeKO => "НП";
        protected override string SubFolder => "fns";
        [DirField] public string Taxcode { get; set; }
    }

    public class DirPfr : DirGeneric
    {
        public override string Title => "ПФР";
        public override int ZIndex => 2;
        public override string AbnTypeKO => "Страхователь";
        protected override string SubFolder => "pfr";
        public override string getPathToSave() => engineLib.settHelper.pathPfr;
        [DirField] public string PfrRegNom { get; set; }
    }

    public class DirFss : DirGeneric
    {
        public override string Title => "ФСС";
        public override int ZIndex => 3;
        public override string AbnTypeKO => "КлиентФСС";
        protected override string SubFolder => "fss";
        public override string getPathToSave() => engineLib.settHelper.pathFss;
        [DirField] public string FssRegNom { get; set; }
    }

    public class DirRS : DirGeneric
    {
        public override string Title => "Росстат";
        public override int ZIndex => 4;
        public override string AbnTypeKO => "Респондент";
        protected override string SubFolder => "rs";
        public override string getPathToSave() => engineLib.settHelper.pathRS;
        [DirField] public string Okpo { get; set; }
    }
}
