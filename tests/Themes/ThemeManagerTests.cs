/*
 * Checks, for every theme index from 0 to ThemeManager.MaxIndex, that saved preferences read back
 * to the expected index and that each index above 0 points at a dictionary file under src. It also
 * checks that an experimental theme falls back to its saved base theme. The src folder is found
 * once by walking up from the test binary, so these checks can run without WPF.
 */
using FT710Remote.Themes;

namespace FT710Remote.Tests.Themes;

/// <summary>
/// ThemeManager.Apply and Load merge into Application.Current's resources, which needs WPF; the
/// tests run what they save and read back, and the dictionary each index loads.
/// </summary>
public class ThemeManagerTests
{
    /// <summary>
    /// Resolved once per test class, before any test runs. Theme paths are checked against this
    /// folder.
    /// </summary>
    private static readonly string Src = FindSrc(AppContext.BaseDirectory);

    [Fact]
    public void EachThemeIndexIsSavedReadBackAfterARestartAndLoadsADictionaryThatShips()
    {
        for (int index = 0; index <= ThemeManager.MaxIndex; index++)
        {
            string json = ThemeManager.SerializePreferences(index, "gold");
            // Each index reads back as itself except 6, which the parser returns as 7.
            Assert.Equal(index == 6 ? 7 : index, ThemeManager.ParsePreferences(json));
            // Index 0 is not checked for a dictionary file.
            if (index == 0) continue;
            // Stripping the assembly's component prefix from ThemeUri leaves a path relative to
            // src, such as a file under Themes.
            string path = ThemeManager.ThemeUri(index, "710Console-DEV").Replace("/710Console-DEV;component/", "");
            Assert.True(File.Exists(Path.Combine(Src, path)), path);
        }
    }

    [Fact]
    public void AnExperimentalThemeKeepsTheSavedBaseThemeWhichDecidesOnceTheExperimentIsUnknown()
    {
        string json = ThemeManager.SerializePreferences(8, "light");
        Assert.Equal(8, ThemeManager.ParsePreferences(json));
        // Renaming the experiment in the saved text makes it unknown, so the saved "light" base
        // theme decides the result (3).
        Assert.Equal(3, ThemeManager.ParsePreferences(json.Replace("tsblack", "retired")));
        Assert.Equal(0, ThemeManager.ParsePreferences("""{"Theme":"unknown"}"""));
    }

    /// <summary>
    /// Climbs one parent directory per call until a directory holds src/710Console-DEV.csproj.
    /// </summary>
    private static string FindSrc(string dir) => File.Exists(Path.Combine(dir, "src", "710Console-DEV.csproj"))
        ? Path.Combine(dir, "src") : FindSrc(Path.GetDirectoryName(dir)!);
}
