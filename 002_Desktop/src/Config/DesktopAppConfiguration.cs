/*
 * Builds one shared configuration on first use from two JSON files in the app directory; both
 * files must exist, and values from the Release file override the base file.
 */
using Microsoft.Extensions.Configuration;

namespace Desktop.Config;

internal static class DesktopAppConfiguration
{
    public static IConfiguration Instance { get; } = Build();

    private static IConfiguration Build()
    {
        return new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: false)
            .AddJsonFile("appsettings.Release.json", optional: false, reloadOnChange: false)
            .Build();
    }
}
