// Stand-in for the maker's Abonent (WpfFormsLib.classes), EmploItem and UserCU: an organisation
// kept in the local table [abonent]; its requisites and employees travel as XML in abn_xml.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using CommonLib.SQL;
using WpfFormsLib.classes.nabivalka.abn;
using WpfFormsLib.classes.nabivalka.dirs;

namespace WpfFormsLib.classes
{
    public class Abonent
    {
        private readonly List<string[]> emplo = new List<string[]>();

        public Abonent() { }

        public Abonent(DirGeneric dir)
        {
            Dir = dir;
        }

        public DirGeneric Dir { get; set; }
        public int? Id { get; set; }
        public DateTime? DateDeleted { get; set; }
        public bool IsSelected { get; set; }
        public bool isUP { get; set; }
        public string xml { get; set; }

        public string Id_in_KO { get; set; }
        public string Name { get; set; }
        public string NaimOrg { get => Name; set => Name = value; }
        public string Inn { get; set; }
        public string Kpp { get; set; }
        public string Ogrn { get; set; }
        public string Phone { get; set; }
        public string Taxcode1 { get; set; }
        public string Taxcode1Name { get; set; }
        public string Okpo { get; set; }
        public string PfrRegNom { get; set; }
        public string PfrCodeTO { get; set; }
        public string FssRegNom { get; set; }
        public string Fam { get; set; }
        public string Ima { get; set; }
        public string Otch { get; set; }
        public string PredstInn { get; set; }
        public string PredstOgrn { get; set; }
        public string PredstKpp { get; set; }
        public string PredstNaimOrg { get; set; }
        public string PredstFam { get; set; }
        public string PredstIma { get; set; }
        public string PredstOtch { get; set; }
        public string PredstFamUL { get; set; }
        public string PredstImaUL { get; set; }
        public string PredstOtchUL { get; set; }
        public string PredstNaimDoc { get; set; }

        public string NaimOrgShort { get; set; }
        public List<string> OkvadList { get; } = new List<string>();
        public string getKppIfUl() => isUl() ? Kpp : "";
        public string getFioFull() => string.Join(" ", Fam, Ima, Otch).Trim();
        public string NameOrFio => !string.IsNullOrWhiteSpace(Name) ? Name : string.Join(" ", Fam, Ima, Otch).Trim();

        /// <summary>A legal entity has a 10-digit INN.</summary>
        public bool isUl() => (Inn ?? "").Length == 10;

        /// <summary>Employees as [fam, ima, otch, dol, inn]; callers add to the list itself.</summary>
        public List<string[]> getListEmplo() => emplo;

        public void clearEmplo() => emplo.Clear();

        public List<object> getEmploFullCollection() =>
            emplo.Select(e => (object)new EmploItem { Fam = e[0], Ima = e[1], Otch = e[2], Dol = e.Length > 3 ? e[3] : null, Inn = e.Length > 4 ? e[4] : null, IsManager = e.Length > 5 && e[5] == "True" }).ToList();

        private static IEnumerable<PropertyInfo> fields() =>
            typeof(Abonent).GetProperties().Where(p => p.PropertyType == typeof(string) && p.CanWrite && p.Name != nameof(xml) && p.Name != nameof(NaimOrg));

        /// <summary>Writes the requisites and employees into xml.</summary>
        public string getXml()
        {
            var d = new XmlDocument();
            d.LoadXml("<root><emplo_ext/></root>");
            foreach (var p in fields())
                d.DocumentElement.AppendChild(d.CreateElement(p.Name)).InnerText = (string)p.GetValue(this) ?? "";
            var ext = d.DocumentElement.SelectSingleNode("emplo_ext");
            foreach (var e in emplo)
            {
                var n = ext.AppendChild(d.CreateElement("emplo"));
                string[] tags = { "Fam", "Ima", "Otch", "Dol", "Inn", "IsManager" };
                for (int i = 0; i < tags.Length && i < e.Length; i++)
                    n.AppendChild(d.CreateElement(tags[i])).InnerText = e[i] ?? "";
            }
            xml = d.OuterXml;
            return xml;
        }

        /// <summary>Reads the requisites and employees back from xml.</summary>
        public void initViaXml()
        {
            if (string.IsNullOrWhiteSpace(xml)) return;
            var d = new XmlDocument();
            d.LoadXml(xml);
            foreach (var p in fields())
            {
                var n = d.DocumentElement.SelectSingleNode(p.Name);
                if (n != null) p.SetValue(this, n.InnerText);
            }
            emplo.Clear();
            foreach (XmlNode n in d.DocumentElement.SelectNodes("emplo_ext/emplo"))
                emplo.Add(new[] { "Fam", "Ima", "Otch", "Dol", "Inn", "IsManager" }.Select(t => n.SelectSingleNode(t)?.InnerText).ToArray());
        }

        /// <summary>
        /// Inserts the abonent and returns its new id; on SQL Server the current login becomes its
        /// user, with the role that the login has.
        /// </summary>
        public int addToDb(DinamicSQLGeneric sql)
        {
            sql.ExecuteNonQuery("insert into abonent (abn_name, abn_inn, abn_kpp, abn_dir, abn_xml) values (@par1, @par2, @par3, @par4, @par5)",
                Name, Inn, Kpp, Dir?.GetType().Name, getXml());
            Id = Convert.ToInt32(sql.Identity);
            if (sql.IsMSSQL)
                sql.ExecuteNonQuery("insert into [USER] (USR_LOGIN, USR_NAME, USR_ABN_ID, USR_ROLE_ID) values (@par1, @par2, @par3, " +
                    "(select top 1 USR_ROLE_ID from [USER] where USR_LOGIN=@par1 and USR_DELETED is null order by USR_ID))",
                    engineLib.loginCurrent ?? "", engineLib.user_cu?.Name ?? engineLib.loginCurrent ?? "", Id);
            return Id.Value;
        }

        /// <summary>Writes xml (as the caller left it) and the main requisites back.</summary>
        public void updateToDb(DinamicSQLGeneric sql)
        {
            if (string.IsNullOrWhiteSpace(xml)) getXml();
            sql.ExecuteNonQuery("update abonent set abn_name=@par1, abn_inn=@par2, abn_kpp=@par3, abn_xml=@par4 where abn_id=@par5",
                Name, Inn, Kpp, xml, Id);
        }

        public void restore(DinamicSQLGeneric sql)
        {
            sql.ExecuteNonQuery("update abonent set abn_deleted=null where abn_id=@par1", Id);
            DateDeleted = null;
        }

        public static List<Abonent> loadAll(DinamicSQLGeneric sql, bool withDeleted)
        {
            var rows = sql.ExecuteQuery("select * from abonent" + (withDeleted ? "" : " where abn_deleted is null") + " order by abn_name");
            return rows.Select(r =>
            {
                var a = new Abonent { Id = (int)r["ABN_ID"], xml = r["ABN_XML"] as string, DateDeleted = r["ABN_DELETED"] as DateTime? };
                a.Dir = DirGeneric.getDirs().FirstOrDefault(d => d.GetType().Name == r["ABN_DIR"] as string);
                a.initViaXml();
                a.Name = r["ABN_NAME"] as string;
                a.Inn = r["ABN_INN"] as string;
                a.Kpp = r["ABN_KPP"] as string;
                return a;
            }).ToList();
        }

        public override string ToString() => string.Format("{0} {1} (id={2})", NameOrFio, Inn, Id);
    }

    /// <summary>The database user of the current login (row of [USER]).</summary>
    public class UserCU
    {
        public UserCU(Dictionary<string, object> row)
        {
            Id = Convert.ToInt32(row["USR_ID"]);
            Name = row["USR_NAME"] as string;
        }

        public int Id { get; }
        public string Name { get; }
    }
}

namespace WpfFormsLib.classes.nabivalka.abn
{
    using System;
    public class EmploItem
    {
        public string Fam { get; set; }
        public string Ima { get; set; }
        public string Otch { get; set; }
        public string Dol { get; set; }
        public string Inn { get; set; }
        public bool IsManager { get; set; }
        public string Snils { get; set; }
        public string SerNom { get; set; }
        public string Grazhd { get; set; }
        public string KodUdLich { get; set; }
        public DateTime? Date1 { get; set; }
    }
}
