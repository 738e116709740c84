/*
 * Runs rules of several tax form processors on sections built in memory from PanelLight and
 * PanelHierar, so no window or database is needed. The helpers light, with and tree build the
 * attributes, the nested sections and the hierarMain tree, and formInfo supplies only a period.
 * Protected members are reached through small subclasses. Non-public members of zppv and of the
 * mineral tax versions are reached through reflection.
 */
using QuaroNia;
using QuaroNia.forms.fns.IuSogntob;
using QuaroNia.forms.fns.perssvfl;
using QuaroNia.forms.fns.Vodanal;
using QuaroNia.forms.pfr.zppv;
using WpfFormsLib.classes;
using WpfFormsLib.classes.nabivalka.abn;
using WpfFormsLib.classes.nabivalka.panelext;
using WpfFormsLib.forms;
using Xunit;

/// <summary>The rules of the form processors that run without WPF, on sections built here.</summary>
public class FormRulesTests
{
    /// <summary>
    /// Each attribute is added with AC true. The water tax test clears AC on one attribute
    /// afterwards.
    /// </summary>
    private static PanelLight light(string tag, params (string tag, string value)[] atribs)
    {
        var l = new PanelLight(null) { TagName = tag };
        foreach (var (t, v) in atribs) l.Atribs.Add(new PanelAtrib { TagName = t, Value = v, AC = true });
        return l;
    }

    /// <summary>
    /// Appends the children to the light's Panels and returns the same light, so a section and its
    /// subsections nest in one expression.
    /// </summary>
    private static PanelLight with(PanelLight l, params PanelLight[] children)
    {
        l.Panels.AddRange(children);
        return l;
    }

    /// <summary>The sections as the form's tree (hierarMain), one node per top section.</summary>
    private static PanelHierar tree(params PanelLight[] sections)
    {
        // The root is a Файл light. Each section becomes a direct child node through addChildHier,
        // while nesting below a section stays in that section's Panels.
        var root = new PanelHierar { Light = light("Файл") };
        foreach (var s in sections) root.addChildHier(new PanelHierar { Light = s });
        return root;
    }

    /// <summary>
    /// Only the period varies: category and number pick the PeriodItem in year 2020, and everything
    /// else is the same on every call.
    /// </summary>
    private static FormInfo formInfo(PerCat cat, int number) =>
        new FormInfo(new Dictionary<string, object> { ["FORM_ID"] = 1, ["FORM_NAME"] = "f" }, null,
            new List<Dictionary<string, object>>(), null, 1, new PeriodInfo(PeriodItem.getPeriodItem(cat, number), 2020), true);

    /// <summary>
    /// Exposes the protected period helpers of NoAkcavnef501. filter passes the code array as both
    /// of the first two arguments of filterRefPeriod.
    /// </summary>
    private class Akcavnef : NoAkcavnef501
    {
        public string periods() => getRefContentPeriods();
        public string periodsReorg() => getRefContentPeriodsReorg();
        public string[] filter(string[] sa, string[] arr2) => filterRefPeriod(sa, sa, arr2);
    }

    [Fact]
    public void ExciseOnFuelOffersMonthlyCodesAndKeepsThoseOfTheFormsMonth()
    {
        var f = new Akcavnef();
        var lines = f.periods().Split("\r\n").Where(l => l.Length > 0).ToList();
        Assert.Equal(48, lines.Count);
        Assert.StartsWith("01-январь", lines[0]);
        Assert.StartsWith("E1-за январь", lines[12]);
        Assert.StartsWith("AB-за декабрь", lines[35]);
        Assert.StartsWith("C1-за январь", lines[36]);
        var reorg = f.periodsReorg().Split("\r\n").Where(l => l.Length > 0).ToList();
        Assert.Equal(48, reorg.Count);
        Assert.All(reorg, l => Assert.EndsWith(" при реорганизации (ликвидации) организации", l));
        Assert.StartsWith("D1-", reorg[36]);

        var codes = Enumerable.Range(0, 48).Select(i => "c" + i).ToArray();
        var texts = Enumerable.Range(0, 48).Select(i => "t" + i).ToArray();
        f.FormInfo = formInfo(PerCat.MONTH, 1);
        // For month n the kept positions are n-1, n+11, n+23 and n+35, one per block, and each
        // code is followed by its text. Month 1 gives 0, 12, 24 and 36; month 12 gives 11, 23, 35
        // and 47.
        Assert.Equal(new[] { "c0", "t0", "c12", "t12", "c24", "t24", "c36", "t36" }, f.filter(codes, texts));
        f.FormInfo = formInfo(PerCat.MONTH, 12);
        Assert.Equal(new[] { "c11", "t11", "c23", "t23", "c35", "t35", "c47", "t47" }, f.filter(codes, texts));
    }

    private class Vodanal : NoVodanal502
    {
        /// <summary>
        /// hierarMain is set directly. calc030 runs calcManual with an empty error list, so the
        /// test checks only the computed values.
        /// </summary>
        public Vodanal(PanelHierar h) { hierarMain = h; }
        public void calc030() => calcManual(new List<PanelError>());
    }

    [Fact]
    public void WaterTaxSumsTheTaxOfSectionsWithTheSameKbkAndOktmo()
    {
        var sumPu = light("СумПУ", ("ОКТМО", "111"), ("НалПУ", ""));
        var other = light("СумПУ", ("ОКТМО", "222"), ("НалПУ", "5"));
        other.Atribs[1].AC = false;
        var calc1 = with(light("РасчНБЗабВод", ("КБК", "K"), ("ОКТМО", "111")),
            light("РасчНБКод", ("ПодлУпл", "100")), light("РасчНБКод", ("ПодлУпл", "")));
        var excluded = with(light("РасчНБЗабВод", ("КБК", "K"), ("ОКТМО", "111")), light("РасчНБКод", ("ПодлУпл", "1000")));
        excluded.Excluded = true;
        var calc2 = with(light("РасчНБЗабВод", ("КБК", "K"), ("ОКТМО", "111")), light("РасчНБКод", ("ПодлУпл", "30")));
        var otherKbk = with(light("РасчНБЗабВод", ("КБК", "L"), ("ОКТМО", "111")), light("РасчНБКод", ("ПодлУпл", "500")));
        var otherPair = with(light("РасчНБЗабВод", ("КБК", "K"), ("ОКТМО", "222")), light("РасчНБКод", ("ПодлУпл", "7")));
        var outside = light("РасчНБИсклЗабВод", ("КБК", "K"), ("ОКТМО", "111"), ("ПодлУпл", "20"));
        var form = new Vodanal(tree(with(light("СумНалПУ", ("КБК", "K")), sumPu, other), calc1, excluded, calc2, otherKbk, otherPair, outside));

        form.calc030();

        // 150 is 100 from calc1, plus 30 from calc2, plus 20 from outside, which carries ПодлУпл
        // on itself. The excluded 1000, the 500 of КБК L and the 7 of ОКТМО 222 are left out, and
        // the empty ПодлУпл adds nothing.
        Assert.Equal("150", sumPu.getAtribValueByTagname("НалПУ"));
        // Although otherPair has КБК K and ОКТМО 222 with 7, the СумПУ of ОКТМО 222, whose НалПУ
        // has AC cleared, keeps 5.
        Assert.Equal("5", other.getAtribValueByTagname("НалПУ"));
    }

    private class Sogl : IuSogntob501
    {
        public Sogl(PanelHierar h) { hierarMain = h; }
        public List<PanelError> control() { var l = new List<PanelError>(); controlManual(l); return l; }
    }

    [Fact]
    public void AgreementTextIsAllowedOnlyWithCode1400()
    {
        PanelLight razd(string code, string text = "текст") => with(light("СоглНТОбщ", ("ТекстСвед", text)), light("КодСвед", ("КодСвед", code)));
        // Code 1300 with text gives one error and code 1400 gives none. With a blank text, 1300
        // passes too, so whitespace counts as no text.
        Assert.Single(new Sogl(tree(razd("1300"))).control());
        Assert.Empty(new Sogl(tree(razd("1400"))).control());
        Assert.Empty(new Sogl(tree(razd("1300", " "))).control());
    }

    private class Perssvfl : NO_PERSSVFL_501
    {
        public SpravkaInfo read(PanelLight l) => getSpravkaInfo(l);
        public void write(PanelLight l, EmploItem e) => setDataToSpravka(l, e);
    }

    [Fact]
    public void PersonalDataSectionIsFilledFromAnEmployeeAndReadBack()
    {
        var section = with(light("ПерсСвФЛ", ("ИННФЛ", ""), ("СНИЛС", "")), light("ФИО", ("Фамилия", ""), ("Имя", ""), ("Отчество", "")));
        var f = new Perssvfl();
        f.write(section, new EmploItem { Inn = "500100732259", Snils = "112-233-445 95", Fam = "Иванов", Ima = "Иван", Otch = "Петрович" });

        var s = f.read(section);
        Assert.Equal(("500100732259", "Иванов", "Иван", "Петрович"), (s.Inn, s.Fam, s.Ima, s.Otch));
        // The СНИЛС is checked on the section itself, not through the SpravkaInfo.
        Assert.Equal("112-233-445 95", section.getAtribValueByTagname("СНИЛС"));
        // A null section still gives a SpravkaInfo, whose Inn is null.
        Assert.Null(f.read(null).Inn);
    }

    [Fact]
    public void PensionApplicationTitleIsSurnameWithInitials()
    {
        // getFioForTitul is non-public, so it is found by reflection. Its fourth argument is read
        // back from the array after each Invoke.
        var m = typeof(zppv).GetMethod("getFioForTitul", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        object[] args(string f, string i, string o) => new object[] { f, i, o, null };

        // Full names give the surname with both initials. An empty first name with a null
        // patronymic gives the surname alone. An empty surname with a blank first name gives []
        // and sets the fourth argument to false.
        var a = args("Иванов", "Иван", "Петрович");
        Assert.Equal("Иванов И. П.", m.Invoke(new zppv(), a));
        Assert.True((bool)a[3]);
        a = args("Иванов", "", null);
        Assert.Equal("Иванов", m.Invoke(new zppv(), a));
        a = args("", " ", null);
        Assert.Equal("[]", m.Invoke(new zppv(), a));
        Assert.False((bool)a[3]);

        // the names are read from the section's ФИО, each part from its own element
        var section = with(light("ЗППВ"), with(light("ФИО"), light("Фамилия", ("Фамилия", "Иванов")), light("Имя", ("Имя", "Иван")), light("Отчество", ("Отчество", "Петрович"))));
        // getSpravkaInfo is non-public and its result type is not named here, so Surname,
        // FirstName and Otch are read by reflection.
        var s = typeof(zppv).GetMethod("getSpravkaInfo", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(new zppv(), new object[] { section });
        Assert.Equal(new[] { "Иванов", "Иван", "Петрович" }, new[] { "Surname", "FirstName", "Otch" }.Select(n => s.GetType().GetProperty(n).GetValue(s)));
    }

    /// <summary>Runs the check method of the mineral tax declaration of the given version over the sections.</summary>
    private static List<PanelError> ndpi(string cls, string method, params PanelLight[] sections)
    {
        // Finds the class by full name in the assembly of NoSrchis401 and sets hierarMain through
        // the field declared on FormProcGeneric. The check method is looked up as public and takes
        // the error list as its only argument.
        var form = Activator.CreateInstance(typeof(NoSrchis401).Assembly.GetType(cls));
        typeof(FormProcGeneric).GetField("hierarMain", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .SetValue(form, tree(sections));
        var errors = new List<PanelError>();
        form.GetType().GetMethod(method).Invoke(form, new object[] { errors });
        return errors;
    }

    private const string Ndpi508 = "QuaroNia.forms.fns.NoNdpi508.NoNdpi508", Ndpi509 = "QuaroNia.NoNdpi509", Ndpi510 = "QuaroNia.NoNdpi510";

    [Fact]
    public void MineralTaxCoefficientsDecideTheTaxpayerSignAndRegionCode()
    {
        // Puts ПрНП and КодСуб on КолПИУчНал and ПрКоэф on its ПрЗначКоэф child, under an
        // ИсчУплНалИскл section. The version defaults to 5.08.
        List<PanelError> check(string koef, string prNp, string kodSub, string cls = Ndpi508) =>
            ndpi(cls, "checkKoefsRazdel5", with(light("ИсчУплНалИскл"), with(light("КолПИУчНал", ("ПрНП", prNp), ("КодСуб", kodSub)), light("ПрЗначКоэф", ("ПрКоэф", koef)))));

        Assert.Empty(check("01", "1", "77"));
        Assert.Empty(check("02", "2", "77"));
        Assert.Empty(check("05", "", ""));
        // In 5.08, coefficient 03 with sign 2 and no region gives two errors. 02 with sign 1 gives
        // one error, and so does 05 with a region but no sign.
        Assert.Equal(2, check("03", "2", "").Count);
        Assert.Single(check("02", "1", "77"));
        Assert.Single(check("05", "", "77"));
        // from 5.09 on (5.10 has its own copy of the rule), a taxpayer sign 1 or 2 alone also asks for the region code, and allows it
        Assert.Empty(check("05", "1", ""));
        foreach (var version in new[] { Ndpi509, Ndpi510 })
        {
            Assert.Single(check("05", "1", "", version));
            Assert.Single(check("05", "2", "", version));
            Assert.Empty(check("05", "1", "77", version));
            Assert.Empty(check("05", "2", "77", version));
        }
    }

    [Fact]
    public void MineralTaxSection7CoalCoefficientRules()
    {
        PanelLight excluded(PanelLight s, bool e) { s.Excluded = e; return s; }
        PanelLight coal508(string kodDpi, string kug, bool excl = false) =>
            excluded(with(light("ИсчУплНалУг", ("Куг", kug)), with(light("ДанДПИУг"), light("ДанДПИУгУч", ("КодДПИ", kodDpi)))), excl);
        // 5.09 nests ДанДПИУг one level deeper, under РасчНалВидУгл.
        PanelLight coal509(string kodDpi, string kug, bool excl = false) =>
            excluded(with(light("ИсчУплНалУг", ("Куг", kug)), with(light("РасчНалВидУгл"), with(light("ДанДПИУг"), light("ДанДПИУгУч", ("КодДПИ", kodDpi))))), excl);
        // 5.10 checks КодСуб on the section against the ПрКоэф of its ПрЗначКоэф child.
        PanelLight coal510(string koef, string kodSub) => with(light("ИсчУплНалУг", ("КодСуб", kodSub)), light("ПрЗначКоэф", ("ПрКоэф", koef)));

        // 5.08: Куг is required with code 01150 and forbidden without it, excluded sections skipped
        Assert.Single(ndpi(Ndpi508, "checkRazdel7", coal508("01150", "")));
        Assert.Single(ndpi(Ndpi508, "checkRazdel7", coal508("01100", "1.2")));
        Assert.Empty(ndpi(Ndpi508, "checkRazdel7", coal508("01150", "1.2")));
        Assert.Empty(ndpi(Ndpi508, "checkRazdel7", coal508("01150", "", true)));
        // 5.09: only required, per coal kind, excluded sections skipped
        Assert.Single(ndpi(Ndpi509, "checkRazdel7", coal509("01150", "")));
        Assert.Empty(ndpi(Ndpi509, "checkRazdel7", coal509("01100", "1.2")));
        Assert.Empty(ndpi(Ndpi509, "checkRazdel7", coal509("01150", "", true)));
        // 5.10: the region code follows the coefficient signs 01-03
        Assert.Single(ndpi(Ndpi510, "checkRazdel7", coal510("01", "")));
        Assert.Single(ndpi(Ndpi510, "checkRazdel7", coal510("05", "77")));
        Assert.Empty(ndpi(Ndpi510, "checkRazdel7", coal510("02", "77")));
    }

    [Fact]
    public void MedicalIncomeInformationIsForOrganisationsOnly()
    {
        // The two abonents differ only in the INN: ten digits is accepted and twelve digits is
        // not.
        Assert.True(new NoDohobmed501().IsGoodAbonentType(new Abonent { Inn = "7701234567" }));
        Assert.False(new NoDohobmed501().IsGoodAbonentType(new Abonent { Inn = "770123456789" }));
    }
}
