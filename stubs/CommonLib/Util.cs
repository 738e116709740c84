// Stand-in for the maker's CommonLib helpers (CommonLib.FileUtils, CommonLib.util.CommonUtils,
// CommonLib.util.COHelper): only the members the program calls.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Xml;

namespace CommonLib
{
    public static class FileUtils
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetDllDirectory(string path);

        public static string verbolizeFileSize(long len)
        {
            string[] units = { "байт", "КБ", "МБ", "ГБ" };
            double v = len;
            int u = 0;
            while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            return string.Format("{0:0.##} {1}", v, units[u]);
        }
    }
}

namespace CommonLib.util
{
    public static class CommonUtils
    {
        public static string getMd5HashOfFile(string file)
        {
            using (var md5 = MD5.Create())
            using (var s = File.OpenRead(file))
                return string.Concat(md5.ComputeHash(s).Select(b => b.ToString("x2")));
        }

        public static bool isDigitString(string s) => s.Length > 0 && s.All(char.IsDigit);

        /// <summary>"1,5" and "1.5" give 1.5; blank or not a number gives null.</summary>
        public static double? getDoubleOrNull(this string s) =>
            double.TryParse((s ?? "").Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : (double?)null;

        public static double getDouble(string s) => getDoubleOrNull(s) ?? 0;
    }

    /// <summary>
    /// Reads the companion reporting product's settings file (not shipped with this program):
    /// &lt;settings product="..." ms="true|false"&gt;&lt;conn&gt;...&lt;/conn&gt;&lt;/settings&gt;.
    /// </summary>
    public static class COHelper
    {
        public static string productName;

        public static string getSettingsFilename() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CompanionReporting", "settings.xml");

        public static string getConnString(out bool isMS)
        {
            isMS = false;
            var fn = getSettingsFilename();
            if (!File.Exists(fn)) return null;
            var d = new XmlDocument();
            d.Load(fn);
            productName = d.DocumentElement.GetAttribute("product");
            isMS = d.DocumentElement.GetAttribute("ms") == "true";
            return d.DocumentElement.SelectSingleNode("conn")?.InnerText;
        }
    }
}

namespace CommonLib
{
    public static class XmlUtils
    {
        /// <summary>The attribute's value, or null when the node lacks it.</summary>
        public static string ReadAttr(this XmlNode n, string name) => n?.Attributes?[name]?.Value;

        /// <summary>Sets (or, with create, adds) an attribute of the element.</summary>
        public static void SetAttr(this XmlElement e, string name, string value, bool create)
        {
            if (create || e.HasAttribute(name)) e.SetAttribute(name, value);
        }
    }
}

namespace CommonLib.utils
{
    public static class StringExt
    {
        /// <summary>The number in s; blank gives 0, other text that is no number 0 with zeroIfEmpty and NaN without.</summary>
        public static double getDouble(this string s, bool zeroIfEmpty) =>
            util.CommonUtils.getDoubleOrNull(s) ?? (zeroIfEmpty || string.IsNullOrWhiteSpace(s) ? 0 : double.NaN);
    }
}
