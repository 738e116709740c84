// Stand-in for the maker's period model (WpfFormsLib.classes: PerCat, PeriodItem, PeriodInfo,
// Periods): categories of reporting periods, their periods and a period of a given year.
using System;
using System.Collections.Generic;
using System.Linq;
using WpfFormsLib.classes.nabivalka.dirs;

namespace WpfFormsLib.classes
{
    /// <summary>Period categories. enIOSTAVIT: cumulative from the start of the year.</summary>
    public enum PerCat { Net, Единовременный, MONTH, KVARTAL, enIOSTAVIT, GOD }

    /// <summary>The old period list of the first version of the main window.</summary>
    public enum Periods { Год, Квартал_1, Квартал_2, Квартал_3, Квартал_4 }

    /// <summary>One period of a category: number N (1-based) covers months FirstMonth..LastMonth.</summary>
    public class PeriodItem
    {
        public static readonly Dictionary<PerCat, List<PeriodItem>> Map = new Dictionary<PerCat, List<PeriodItem>>
        {
            { PerCat.Net, make(PerCat.Net, 1, n => 1, n => 12) },
            { PerCat.Единовременный, make(PerCat.Единовременный, 1, n => 1, n => 12) },
            { PerCat.MONTH, make(PerCat.MONTH, 12, n => n, n => n) },
            { PerCat.KVARTAL, make(PerCat.KVARTAL, 4, n => n * 3 - 2, n => n * 3) },
            { PerCat.enIOSTAVIT, make(PerCat.enIOSTAVIT, 4, n => 1, n => n * 3) },
            { PerCat.GOD, make(PerCat.GOD, 1, n => 1, n => 12) },
        };

        private static List<PeriodItem> make(PerCat c, int count, Func<int, int> first, Func<int, int> last) =>
            Enumerable.Range(1, count).Select(n => new PeriodItem { Cat = c, Number = n, FirstMonth = first(n), LastMonth = last(n) }).ToList();

        public PerCat Cat { get; private set; }
        public int Number { get; private set; }
        public int Num => Number;
        public int FirstMonth { get; private set; }
        public int LastMonth { get; private set; }
        public DirGeneric CurrDir { get; private set; }

        /// <summary>"kvartal_1" style: category name, underscore, number.</summary>
        public string Name => Cat.ToString().ToLower() + "_" + Number;

        public static PeriodItem parse(string s)
        {
            var i = s.LastIndexOf('_');
            var cat = (PerCat)Enum.Parse(typeof(PerCat), s.Substring(0, i), true);
            return getPeriodItem(cat, int.Parse(s.Substring(i + 1)));
        }

        public static PeriodItem getPeriodItem(PerCat c, int number) => Map[c][number - 1];

        public static int getIndexOfPeriod(PeriodItem p) => p.Number - 1;

        /// <summary>There are no week-based categories here, so no period depends on the year.</summary>
        public static void recalcWeeks(int year) { }

        public static string verbose(PerCat c)
        {
            switch (c)
            {
                case PerCat.MONTH: return "месяц";
                case PerCat.KVARTAL: return "квартал";
                case PerCat.enIOSTAVIT: return "нарастающим итогом";
                case PerCat.GOD: return "год";
                case PerCat.Единовременный: return "единовременно";
                default: return "без периода";
            }
        }

        public void setCurrDir(DirGeneric d) => CurrDir = d;

        public bool compareWith(PeriodItem p) => p != null && p.Cat == Cat && p.Number == Number;

        public override string ToString()
        {
            switch (Cat)
            {
                case PerCat.MONTH: return new DateTime(2000, Number, 1).ToString("MMMM");
                case PerCat.KVARTAL: return Number + " квартал";
                case PerCat.enIOSTAVIT: return LastMonth + " месяцев";
                default: return verbose(Cat);
            }
        }
    }

    /// <summary>A period of a year; ordered by its start and end dates.</summary>
    public class PeriodInfo : IComparable<PeriodInfo>
    {
        public PeriodInfo(PeriodItem p, int year)
        {
            Period = p;
            Year = year;
        }

        public PeriodItem Period { get; }
        public int Year { get; }
        public DateTime dateStart => new DateTime(Year, Period.FirstMonth, 1);
        public DateTime dateEnd => new DateTime(Year, Period.LastMonth, 1).AddMonths(1).AddDays(-1);

        /// <summary>"kvartal_1-2024".</summary>
        public string getFull() => Period.Name + "-" + Year;

        public static PeriodInfo parseFull(string s)
        {
            var i = s.LastIndexOf('-');
            return new PeriodInfo(PeriodItem.parse(s.Substring(0, i)), int.Parse(s.Substring(i + 1)));
        }

        public string verboseAny() => Period + " " + Year;

        public override string ToString() => getFull();

        public int CompareTo(PeriodInfo o)
        {
            var c = dateStart.CompareTo(o.dateStart);
            return c != 0 ? c : dateEnd.CompareTo(o.dateEnd);
        }

        public static bool operator >=(PeriodInfo a, PeriodInfo b) => a.CompareTo(b) >= 0;
        public static bool operator <=(PeriodInfo a, PeriodInfo b) => a.CompareTo(b) <= 0;
    }
}
