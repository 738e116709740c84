/*
 * Confirms that the window named in App.xaml's StartupUri is compiled into the application, by
 * looking up its .baml resource name among the keys of the executable's g.resources.
 */
using System.Collections;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Xml;
using Xunit;

public class StartTests
{
    /// <summary>App.xaml's StartupUri, resolved from the assembly root, names the window that the build compiles.</summary>
    [Fact]
    public void TheStartupUriNamesACompiledWindow()
    {
        var app = new XmlDocument();
        // The caller file path is fixed at compile time, so App.xaml is found relative to the
        // source tree, not the build output.
        app.Load(Path.Combine(Path.GetDirectoryName(here()), "..", "ValmeVex", "src", "App.xaml"));
        // For example, '/Views/Main.xaml' becomes 'views/main.baml'.
        var baml = Path.ChangeExtension(app.DocumentElement.GetAttribute("StartupUri").TrimStart('/'), ".baml").ToLowerInvariant();

        var exe = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ValmeVex.exe"));
        using var reader = new ResourceReader(exe.GetManifestResourceStream("ValmeVex.g.resources"));
        var names = new List<string>();
        for (var e = reader.GetEnumerator(); e.MoveNext();) names.Add((string)e.Key);
        Assert.Contains(baml, names);
    }

    private static string here([CallerFilePath] string path = null) => path;
}
