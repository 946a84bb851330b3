/*
 * Computes the version text once, from the entry assembly or else this library's own. It prefers
 * the informational version and otherwise falls back to the assembly version number.
 */
using System.Reflection;

namespace DraleNor.Core.Models;

/// <summary>Stable, package-reproducible version text. Never includes source-control metadata.</summary>
public static class DraleNorVersion
{
    public static string Current { get; } = ReadCurrent();

    private static string ReadCurrent()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(DraleNorVersion).Assembly;
        var value = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Only the text before the first '+' is kept, so "1.2.3+abc" becomes "1.2.3".
        if (!string.IsNullOrWhiteSpace(value)) return value.Split('+', 2)[0];
        var version = assembly.GetName().Version;
        // An unset build number reads as -1, which Math.Max turns into 0.
        return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
    }
}
