using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using WpfFormsLib.classes;
using WpfFormsLib.classes.procInfos;
using Xunit;

public class FormLibraryTests
{
    /// <summary>
    /// Every form of the shipped ref.xml names a processor class of QuaroNia.dll, and opening a
    /// form creates that class, as new_Click does. (Classes whose members name WPF types cannot be
    /// loaded on .NET 10, so only the names of those are checked.)
    /// </summary>
    [Fact]
    public void EveryFormOfRefXmlNamesItsProcessorAndOpensIt()
    {
        var procs = new RefHelper(Path.Combine(AppContext.BaseDirectory, "CU", "ref.xml"), false).getProcInfoList();
        using var pe = new PEReader(File.OpenRead(Path.Combine(AppContext.BaseDirectory, "QuaroNia.dll")));
        var md = pe.GetMetadataReader();
        var classes = md.TypeDefinitions.Select(h => md.GetTypeDefinition(h))
            .Select(t => md.GetString(t.Namespace) + "." + md.GetString(t.Name)).ToHashSet();
        Assert.True(procs.Count >= 40);
        Assert.All(procs, p => Assert.Contains(p.ProcName, classes));

        var pi = procs.First(p => p.ProcName == "QuaroNia.NoAkcavnef501");
        var fi = new FormInfo(new Dictionary<string, object> { ["FORM_ID"] = 1, ["FORM_NAME"] = pi.getIdentifier() }, null,
            new List<Dictionary<string, object>>(), null, 1, new PeriodInfo(PeriodItem.getPeriodItem(PerCat.MONTH, 1), 2020), true);
        fi.ProcInfo = pi;
        var proc = fi.createProcessor();
        Assert.IsType<QuaroNia.NoAkcavnef501>(proc);
        Assert.Same(fi, proc.FormInfo);
    }
}
