/*
 * Checks that a processor built for one form accepts an XML file of that form and refuses a file
 * of another form. It takes the procedure description from the reference file beside the test
 * binaries and wraps it in a FormInfo for a monthly period. It then asks that FormInfo for the
 * processor and runs the format, version and taxpayer checks on two inline documents.
 */
using System.Xml;
using WpfFormsLib.classes;
using WpfFormsLib.classes.procInfos;
using Xunit;

/// <summary>Import of a file into a form (the main window's load_Click), through the form's own names.</summary>
public class ImportTests
{
    /// <summary>
    /// LoadXml throws on malformed text, so a typo in a test document fails the test at once.
    /// </summary>
    private static XmlDocument xml(string s)
    {
        var d = new XmlDocument();
        d.LoadXml(s);
        return d;
    }

    [Fact]
    public void AFileOfTheFormPassesAndAFileOfAnotherFormIsRefusedWithItsMismatches()
    {
        // First throws if the reference file lacks that procedure name, so the test stops before
        // any import check.
        var pi = new RefHelper(Path.Combine(AppContext.BaseDirectory, "CU", "ref.xml"), false).getProcInfoList().First(p => p.ProcName == "QuaroNia.NoAkcavnef501");
        var fi = new FormInfo(new Dictionary<string, object> { ["FORM_ID"] = 1, ["FORM_NAME"] = pi.getIdentifier() }, null,
            new List<Dictionary<string, object>>(), null, 1, new PeriodInfo(PeriodItem.getPeriodItem(PerCat.MONTH, 1), 2020), true) { ProcInfo = pi };
        var form = fi.createProcessor();
        var own = xml("<Файл ИдФайл='NO_AKCAVNEF_7701_7701_1' ВерсФорм='5.01'><Документ КНД='1151090'><СвНП><НПЮЛ НаимОрг='А' ИННЮЛ='7701000000' КПП='770101001'/></СвНП><АкцАвтоНефт/></Документ></Файл>");
        Assert.Empty(form.checkImportingFormat(own));
        Assert.Null(form.checkImportingVersFormat(own));
        var abn = form.readAbonentDataFromXml(own);
        Assert.True(form.compareAbonents(abn, new Abonent { Inn = "7701000000", Kpp = "770101001" }));
        // Only the INN differs from the previous call, so a mismatch on that field alone refuses
        // the file.
        Assert.False(form.compareAbonents(abn, new Abonent { Inn = "7702000000", Kpp = "770101001" }));

        var other = xml("<Файл ИдФайл='NO_ZEMND_7701_7701_1' ВерсФорм='5.03'><Документ КНД='1153005'><ЗемНалог/></Документ></Файл>");
        // The wrong values are compared in order: file identifier, document element, then the KND
        // attribute.
        Assert.Equal(new[] { "NO_ZEMND_7701_7701_1", "Документ", "1153005" }, form.checkImportingFormat(other).Select(i => i.wrong));
        Assert.NotNull(form.checkImportingVersFormat(other));
    }
}
