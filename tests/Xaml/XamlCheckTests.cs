using System.Text.RegularExpressions;
using System.Xml.Linq;
using FT710Remote.ViewModels;

namespace FT710Remote.Tests.Xaml;

/// <summary>
/// WPF can't load the layouts here, so they are read as XML: a resource key, a handler, a named
/// element or a bound view-model member that is not there would only fail when the window opens.
/// </summary>
public sealed class XamlCheckTests
{
    private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
    private static readonly string Src = FindSrc(AppContext.BaseDirectory);
    private static readonly Regex ResourceRef = new(@"\{(?:Static|Dynamic)Resource\s+(?:ResourceKey=)?([\w.]+)\s*\}");
    private static readonly Regex Handler = new(@"^[A-Za-z]\w*_\w+$");

    public static TheoryData<string> Layouts() => new(SourceFiles("*.xaml").Select(path => Path.GetRelativePath(Src, path)));

    [Theory]
    [MemberData(nameof(Layouts))]
    public void EveryResourceKeyAndHandlerALayoutUsesIsDefined(string layout)
    {
        var doc = XDocument.Load(Path.Combine(Src, layout));
        var keys = Keys(doc).Concat(Keys(XDocument.Load(Path.Combine(Src, "App.xaml")))).ToHashSet();
        var used = doc.Descendants().SelectMany(e => e.Attributes()).SelectMany(a => ResourceRef.Matches(a.Value))
            .Select(m => m.Groups[1].Value);
        Assert.Empty(used.Where(key => !keys.Contains(key)).Distinct());

        var handlers = doc.Descendants().SelectMany(e => e.Attributes())
            .Where(a => a.Name.Namespace == XNamespace.None && Handler.IsMatch(a.Value)).Select(a => a.Value).Distinct().ToList();
        string code = CodeBehind(doc.Root!.Attribute(X + "Class")?.Value);
        Assert.Empty(handlers.Where(h => !Regex.IsMatch(code, $@"\bvoid\s+{h}\s*\(")));
    }

    [Theory]
    [InlineData("MainWindow.xaml")]
    [InlineData("SetupWizard.xaml")]
    public void BindingsToTheMainViewModelFindTheirElementsAndMembers(string layout)
    {
        var doc = XDocument.Load(Path.Combine(Src, layout));
        var names = doc.Descendants().Select(e => e.Attribute(X + "Name")?.Value).OfType<string>().ToHashSet();
        var elementNames = doc.Descendants().SelectMany(e => e.Attributes())
            .SelectMany(a => Regex.Matches(a.Value, @"ElementName=(\w+)")).Select(m => m.Groups[1].Value);
        Assert.Empty(elementNames.Where(name => !names.Contains(name)));

        // Bindings whose source is the window's DataContext: not in a template or a grid's columns,
        // and not to a named element, a relative source or a resource.
        string vm = string.Concat(Directory.EnumerateFiles(Path.Combine(Src, "ViewModels"), "MainViewModel*.cs").Select(File.ReadAllText));
        var paths = doc.Descendants()
            .Where(e => !e.Ancestors().Any(a => a.Name.LocalName.Contains("Template") || a.Name.LocalName.EndsWith(".Columns")))
            .SelectMany(e => e.Attributes()).Select(a => Regex.Match(a.Value, @"^\{Binding\s+(?:Path=)?(\w+)"))
            .Where(m => m.Success && !Regex.IsMatch(m.Result("$_"), "ElementName|RelativeSource|Source="))
            .Select(m => m.Groups[1].Value).Distinct();
        Assert.Empty(paths.Where(p => !Regex.IsMatch(vm, $@"\bpublic\s[^;=(]*\b{p}\s*(\{{|=>)")));
    }

    /// <summary>
    /// A command of the main view model, or of a view model it holds for the window, that no layout binds and no
    /// code outside it uses (the window's menus, the main view model for the held ones) has lost its control.
    /// </summary>
    [Fact]
    public void EveryCommandOfTheMainWindowsViewModelsHasAControl()
    {
        // Binding paths from the main view model; the WSPR page binds its own view model.
        var bound = new[] { ("MainWindow.xaml", ""), ("SetupWizard.xaml", ""), ("Wspr/WsprView.xaml", "Wspr.") }
            .SelectMany(v => Regex.Matches(File.ReadAllText(Path.Combine(Src, v.Item1)), @"\{Binding\s+(?:Path=)?(?:DataContext\.)?([\w.]+)")
                .Select(m => v.Item2 + m.Groups[1].Value)).ToHashSet();
        var code = SourceFiles().ToDictionary(path => path, File.ReadAllText);
        string outsideMain = string.Concat(code.Where(f => !Path.GetFileName(f.Key).StartsWith("MainViewModel")).Select(f => f.Value));
        string all = string.Concat(code.Values);
        string[] held = ["Logbook", "Cluster", "RadioMenu", "RxRecorder", "SwrSweep", "Tune", "VoiceKeyer", "Wspr",
            "CwContribution", "CwDecoder", "KeyboardCw"];
        var unreached = Commands(typeof(MainViewModel), "")
            .Concat(held.SelectMany(name => Commands(typeof(MainViewModel).GetProperty(name)!.PropertyType, name + ".")))
            .Where(path => !bound.Contains(path) && !(path.Contains('.')
                ? Regex.IsMatch(all, $@"\b{Regex.Escape(path)}\b") : Regex.IsMatch(outsideMain, $@"\.{path}\b")))
            .ToList();
        Assert.True(unreached.Count == 0, "No control: " + string.Join(", ", unreached));

        static IEnumerable<string> Commands(Type type, string prefix) => type.GetProperties()
            .Where(p => typeof(System.Windows.Input.ICommand).IsAssignableFrom(p.PropertyType)).Select(p => prefix + p.Name);
    }

    [Fact]
    public void EveryResourceTheCodeLooksUpIsInTheBaseLook()
    {
        var keys = Keys(XDocument.Load(Path.Combine(Src, "App.xaml"))).ToHashSet();
        var code = SourceFiles().Select(File.ReadAllText).ToList();
        // Keys the program sets itself at run time (the chosen font, the workspace's colours).
        keys.UnionWith(code.SelectMany(c => Regex.Matches(c, @"Resources\[""(\w+)""\]\s*=")).Select(m => m.Groups[1].Value));
        var looked = code.SelectMany(c => Regex.Matches(c,
                @"(?:FindResource|TryFindBrush|Res)\(\s*""(\w+)""|SetResourceReference\([\w.]+,\s*""(\w+)""|Theme\(new\[\]\s*\{([^}]*)\}"))
            .SelectMany(m => m.Groups.Values.Skip(1).Where(g => g.Success))
            .SelectMany(g => Regex.Matches(g.Value, @"\w+").Select(w => w.Value)).Distinct();
        Assert.Empty(looked.Where(key => !keys.Contains(key)));
    }

    [Fact]
    public void EachThemeDictionaryRedefinesOnlyKeysOfTheBaseLook()
    {
        var keys = Keys(XDocument.Load(Path.Combine(Src, "App.xaml"))).ToHashSet();
        var themes = Directory.EnumerateFiles(Path.Combine(Src, "Themes"), "*.xaml").ToList();
        Assert.Empty(themes.SelectMany(theme => Keys(XDocument.Load(theme))).Where(key => !keys.Contains(key)).Distinct());
    }

    private static IEnumerable<string> SourceFiles(string pattern = "*.cs") => Directory
        .EnumerateFiles(Src, pattern, SearchOption.AllDirectories)
        .Where(path => !Path.GetRelativePath(Src, path).Split(Path.DirectorySeparatorChar).Contains("obj"));

    private static IEnumerable<string> Keys(XDocument doc) => doc.Descendants()
        .Select(e => e.Attribute(X + "Key")?.Value).OfType<string>();

    /// <summary>The text of every .cs file that declares a part of the class.</summary>
    private static string CodeBehind(string? fullName)
    {
        if (fullName is null) return "";
        string name = fullName[(fullName.LastIndexOf('.') + 1)..];
        return string.Concat(SourceFiles().Select(File.ReadAllText).Where(text => Regex.IsMatch(text, $@"\bclass\s+{name}\b")));
    }

    private static string FindSrc(string dir) => File.Exists(Path.Combine(dir, "src", "710Console-DEV.csproj"))
        ? Path.Combine(dir, "src") : FindSrc(Path.GetDirectoryName(dir)!);
}
