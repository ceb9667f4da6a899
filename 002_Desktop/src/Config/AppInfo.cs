/*
 * Fixed product identity: the product name, a display version read from assembly metadata, and
 * registry, startup-entry and local-data names all derived from the name.
 */
using System.Reflection;

namespace Desktop.Config;

public static class AppInfo
{
    public const string ProductName = "GallaRia";

    public static string Version { get; } = GetDisplayVersion();

    /// <summary>Версия из ресурсов проекта; SemVer-суффикс сборки (после «+») в UI не выводим.</summary>
    private static string GetDisplayVersion()
    {
        string raw = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? "1.0";
        // Cuts build metadata at the first '+', e.g. 1.2.3+abc becomes 1.2.3; without '+' the
        // whole string is kept.
        int metadataSeparator = raw.IndexOf('+');
        return metadataSeparator >= 0 ? raw[..metadataSeparator] : raw;
    }

    public static string RegistryKeyPath => @"Software\" + ProductName;
    public static string RunEntryName => ProductName;
    public static string LocalAppDataFolderName => ProductName;
}
