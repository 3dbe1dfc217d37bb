/*
 * Decides once per process whether the running build is a developer build. It checks whether the
 * assembly configuration is Dev or the assembly name equals the dev name, comparing both
 * case-insensitively.
 */
using System.Reflection;

namespace FT710Remote.Infrastructure;

/// <summary>
/// Distinguishes an installed release from a developer build
/// on the same computer.
/// </summary>
public static class BuildFlavor
{
    public const string DevAssemblyName = "710Console-DEV";
    public const string DevConfiguration = "Dev";
    public const string DevBanner = "DEV BUILD - PUBLIC UPDATES DISABLED";

    /// <summary>
    /// Lazy defers the reflection to the first read of IsDev. When there is no entry assembly, this
    /// type's own assembly is examined instead.
    /// </summary>
    private static readonly Lazy<bool> Detected = new(() =>
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(BuildFlavor).Assembly;
        var configuration = assembly
            .GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration;
        return IsDevBuild(configuration, assembly.GetName().Name);
    });

    public static bool IsDev => Detected.Value;

    /// <summary>
    /// Either match is enough, and a null argument never matches; for example (null,
    /// "710Console-DEV") returns true.
    /// </summary>
    public static bool IsDevBuild(string? assemblyConfiguration, string? assemblyName)
        => string.Equals(assemblyConfiguration, DevConfiguration,
               StringComparison.OrdinalIgnoreCase)
           || string.Equals(assemblyName, DevAssemblyName,
               StringComparison.OrdinalIgnoreCase);
}
