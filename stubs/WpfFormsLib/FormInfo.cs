// Stand-in for the maker's FormInfo and FilestoreHelper (WpfFormsLib.classes): a form of the
// [form] table with its saved calculations (rows of [history]) for the selected abonent and
// period, and the processor class that its ProcInfo names by full name (looked up in QuaroNia, then here).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Xml;
using CommonLib.SQL;
using WpfFormsLib.classes.procInfos;
using WpfFormsLib.forms;

namespace WpfFormsLib.classes
{
    public class FormInfo
    {
        private readonly List<Dictionary<string, object>> rows;
        private readonly List<Dictionary<string, object>> lastcorr;

        /// <summary>
        /// form: the [form] row; lastcorr: the abonent's [lastcorr] rows; history: this form's
        /// [history] rows (any period) or null.
        /// </summary>
        public FormInfo(Dictionary<string, object> form, DinamicSQLGeneric sql, List<Dictionary<string, object>> lastcorr,
            List<Dictionary<string, object>> history, int? abnId, PeriodInfo per, bool hasPeriods)
        {
            Id = (int)form["FORM_ID"];
            Name = form["FORM_NAME"] as string;
            Sql = sql;
            AbnId = abnId;
            PeriodOnForm = per;
            this.lastcorr = lastcorr;
            rows = (history ?? new List<Dictionary<string, object>>()).Where(r => r["FH_PERIOD"] as string == per.getFull()).ToList();
            var last = lastcorr.FirstOrDefault(r => (int)r["CORR_FORM_ID"] == Id && r["CORR_PERIOD"] as string == per.getFull());
            Corr = last != null && getCorrsList().Contains((int)last["CORR_VALUE"]) ? (int)last["CORR_VALUE"] : CorrMax;
        }

        public int Id { get; }
        public string Name { get; private set; }
        public DinamicSQLGeneric Sql { get; }
        public int? AbnId { get; }
        public int Corr { get; set; }
        public PeriodInfo PeriodOnForm { get; set; }
        public ProcInfo ProcInfo { get; set; }
        public ProcInfo Proc => ProcInfo;
        public string Year { get; set; }
        public XmlDocument DocXml { get; set; }
        public string FilePath { get; set; }
        public string FilePathWithExt => FilePath + ".cu";
        public bool IsOld { get; set; }
        public object ObjectToSend { get; set; }

        private Dictionary<string, object> current => rows.Where(r => (int)r["FH_CORR"] == Corr).OrderBy(r => (DateTime)r["FH_DATE"]).LastOrDefault();

        /// <summary>The latest row of the closest correction below Corr.</summary>
        private Dictionary<string, object> previous => rows.Where(r => (int)r["FH_CORR"] < Corr).OrderBy(r => (int)r["FH_CORR"]).ThenBy(r => (DateTime)r["FH_DATE"]).LastOrDefault();

        public int CorrMax => rows.Count == 0 ? 0 : rows.Max(r => (int)r["FH_CORR"]);
        public bool IsHasCorr => rows.Count > 0;
        public string LastDate => current == null ? null : ((DateTime)current["FH_DATE"]).ToString("dd.MM.yyyy HH:mm");
        public string UserName => current?["FH_USER"] as string;

        public bool getIsHasCorr() => IsHasCorr;

        public string getLastDate() => LastDate;

        public List<int> getCorrsList() => rows.Select(r => (int)r["FH_CORR"]).Distinct().OrderBy(c => c).ToList();

        public void setName(string s) => Name = s;

        public static Type findProcessorType(string name) =>
            new[] { "QuaroNia", typeof(FormProcGeneric).Assembly.GetName().Name }
                .Select(a => { try { return Assembly.Load(a); } catch (Exception) { return null; } })
                .Select(a => a?.GetType(name, false))
                .FirstOrDefault(t => t != null);

        /// <summary>Creates the processor class that ProcInfo.ProcName names.</summary>
        public FormProcGeneric createProcessor()
        {
            var t = findProcessorType(ProcInfo.ProcName) ?? throw new Exception("Не найден обработчик формы " + ProcInfo.ProcName);
            var p = (FormProcGeneric)Activator.CreateInstance(t);
            p.FormInfo = this;
            return p;
        }

        /// <summary>Remembers Corr as the last opened correction of this form and period.</summary>
        public void SaveCorrLast()
        {
            Sql.ExecuteNonQuery("delete from lastcorr where corr_abn_id=@par1 and corr_form_id=@par2 and corr_period=@par3", AbnId, Id, PeriodOnForm.getFull());
            Sql.ExecuteNonQuery("insert into lastcorr (corr_abn_id, corr_form_id, corr_period, corr_value) values (@par1, @par2, @par3, @par4)",
                AbnId, Id, PeriodOnForm.getFull(), Corr);
        }

        /// <summary>Saves a calculation (Corr, PeriodOnForm): the packed document, or a file store code.</summary>
        public void insertPure1(byte[] data, int filestoreCode)
        {
            Sql.ExecuteNonQuery("insert into history (fh_form_id, fh_abn_id, fh_period, fh_corr, fh_date, fh_user, fh_data, fh_filestore) " +
                "values (@par1, @par2, @par3, @par4, getdate(), @par5, @par6, @par7)",
                Id, AbnId, PeriodOnForm.getFull(), Corr, engineLib.loginCurrent, data ?? (object)DBNull.Value, filestoreCode);
        }

        /// <summary>Marks every calculation of this form, abonent and period deleted.</summary>
        public void deleteHistory() =>
            Sql.ExecuteNonQuery("update history set fh_date_delete=getdate() where fh_form_id=@par1 and fh_abn_id=@par2 and fh_period=@par3 and fh_date_delete is null",
                Id, AbnId, PeriodOnForm.getFull());

        /// <summary>Marks the calculations of correction Corr deleted.</summary>
        public void deleteHistoryOneCorr() =>
            Sql.ExecuteNonQuery("update history set fh_date_delete=getdate() where fh_form_id=@par1 and fh_abn_id=@par2 and fh_period=@par3 and fh_corr=@par4 and fh_date_delete is null",
                Id, AbnId, PeriodOnForm.getFull(), Corr);

        /// <summary>The current correction's row: on SQL Server its FH_ID, otherwise its file store code.</summary>
        public int getFilestoreCodeFromCurrentCorr() => current?[Sql.IsMSSQL ? "FH_ID" : "FH_FILESTORE"] as int? ?? -1;

        /// <summary>Unpacks the document of the row with FH_ID filestoreCode into a temporary file and returns its name.</summary>
        public string decompressToFileByFormCode(int filestoreCode)
        {
            var fn = Path.Combine(engineLib.getTmpDir(), Guid.NewGuid() + ".xml");
            Directory.CreateDirectory(engineLib.getTmpDir());
            using (var src = openRow(rows.First(r => (int)r["FH_ID"] == filestoreCode)))
            using (var dst = File.Create(fn))
                src.CopyTo(dst);
            return fn;
        }

        /// <summary>The stored document of Corr, or with previousCorr that of the correction before it; null when none is saved.</summary>
        public XmlDocument getStoredDoc(bool previousCorr)
        {
            var r = previousCorr ? previous : current;
            if (r == null) return null;
            var d = new XmlDocument();
            using (var z = openRow(r))
                d.Load(z);
            return d;
        }

        private static Stream openRow(Dictionary<string, object> r) => r["FH_DATA"] is byte[] b
            ? new GZipStream(new MemoryStream(b), CompressionMode.Decompress)
            : (Stream)File.OpenRead(FilestoreHelper.getFilenameByCode((int)r["FH_FILESTORE"]));

        public static byte[] getArhivedBlob(string fn)
        {
            var ms = new MemoryStream();
            using (var z = new GZipStream(ms, CompressionMode.Compress))
            using (var src = File.OpenRead(fn))
                src.CopyTo(z);
            return ms.ToArray();
        }

        /// <summary>The latest saved document of this form for the abonent in the period before PeriodOnForm, or null.</summary>
        public XmlDocument getPreviosDoc()
        {
            var prev = Sql.ExecuteQuery("select fh_period, fh_data from history where fh_form_id=@par1 and fh_abn_id=@par2 and fh_date_delete is null and fh_data is not null order by fh_date desc",
                Id, AbnId).FirstOrDefault(r => PeriodInfo.parseFull((string)r["FH_PERIOD"]).CompareTo(PeriodOnForm) < 0);
            if (prev == null) return null;
            var d = new XmlDocument();
            using (var z = new GZipStream(new MemoryStream((byte[])prev["FH_DATA"]), CompressionMode.Decompress))
                d.Load(z);
            return d;
        }
    }

    /// <summary>Documents kept as files (CU\filestore\&lt;code&gt;.xml) when the database is not SQL Server.</summary>
    public static class FilestoreHelper
    {
        private static string dir => engineLib.getFull_CU_path("filestore");

        public static string getFilenameByCode(int code) => Path.Combine(dir, code + ".xml");

        public static bool isFileExistByCode(int code) => File.Exists(getFilenameByCode(code));

        public static string getNewFilename(out int code)
        {
            Directory.CreateDirectory(dir);
            code = Directory.GetFiles(dir, "*.xml").Select(f => int.TryParse(Path.GetFileNameWithoutExtension(f), out var c) ? c : 0).DefaultIfEmpty(0).Max() + 1;
            return getFilenameByCode(code);
        }
    }
}
