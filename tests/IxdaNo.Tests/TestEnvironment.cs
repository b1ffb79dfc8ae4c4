using System.Runtime.CompilerServices;
using IxdaNo.Data.Local;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxdaNo.Tests;

/// <summary>
/// Keeps every file the program writes (database, licence, profile, sync times, photos, exports)
/// in a fresh temporary folder instead of the real home, and gives each test its own database.
/// </summary>
public static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "ixdano-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    public static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
    }

    public static string NewFolder()
    {
        var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// The data layer as the program joins it, on a new SQLite file that is already initialised.
    /// </summary>
    public static async Task<ServiceProvider> NewDataAsync(string? dbPath = null)
    {
        dbPath ??= Path.Combine(NewFolder(), "ixdano.db");
        var provider = new ServiceCollection().AddIxdaNoLocalData(dbPath).BuildServiceProvider();
        using var scope = provider.CreateScope();
        await scope.ServiceProvider.GetRequiredService<LocalAppDbContext>().InitializeDatabaseAsync();
        return provider;
    }
}
