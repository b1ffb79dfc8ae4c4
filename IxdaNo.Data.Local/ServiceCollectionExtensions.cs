/*
 * Registers the local SQLite data layer with dependency injection. A pooled LocalAppDbContext
 * factory is bound to customDbPath or the default file, and scoped contexts, repositories and
 * services are built on top of it. The same customDbPath also reaches the backup service, so both
 * point at one database file.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using IxdaNo.Data.Local.Repositories;
using IxdaNo.Data.Local.Services;

namespace IxdaNo.Data.Local;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Passing null uses DatabasePathResolver's default file under the local application data
    /// folder.
    /// </summary>
    public static IServiceCollection AddIxdaNoLocalData(this IServiceCollection services, string? customDbPath = null)
    {
        // Utilize Pooling for higher performance and lower GC pressure.
        services.AddPooledDbContextFactory<LocalAppDbContext>(options =>
            options.UseSqlite(DatabasePathResolver.GetConnectionString(customDbPath)));

        // Register the Context itself as Scoped: Each service/ViewModel gets its own context from the pool.
        services.AddScoped<LocalAppDbContext>(sp =>
            sp.GetRequiredService<IDbContextFactory<LocalAppDbContext>>().CreateDbContext());

        // Register Repositories
        services.AddScoped<IProtocolRepository, SqliteProtocolRepository>();
        services.AddScoped<ICustomerRepository, SqliteCustomerRepository>();
        services.AddScoped<IInstrumentRepository, SqliteInstrumentRepository>();
        
        // Register Services
        services.AddScoped<ITechnicianProfileService, LocalTechnicianProfileService>();
        // Singletons are created once and live as long as the container, unlike the scoped context
        // and repositories above.
        services.AddSingleton<IPdfService, LocalPdfService>();
        services.AddSingleton<ICsvExportService, CsvExportService>();
        services.AddSingleton<ICsvImportService, CsvImportService>();
        services.AddSingleton<ILicenseService, LocalLicenseService>();
        // A factory lambda hands the same customDbPath to the backup service.
        services.AddSingleton<IBackupService>(_ => new LocalBackupService(customDbPath));
        services.AddSingleton<IQrCodeService, QrCodeService>();
        services.AddSingleton<IxdaNo.Data.Local.Sync.ISyncEngine, IxdaNo.Data.Local.Sync.LocalSyncEngine>();
        services.AddSingleton<IxdaNo.Data.Local.Sync.ILocalSyncServer, IxdaNo.Data.Local.Sync.LocalSyncServer>();
        // Transient, so each resolution yields a new sync client instance.
        services.AddTransient<IxdaNo.Data.Local.Sync.ILocalSyncClient, IxdaNo.Data.Local.Sync.LocalSyncClient>();

        return services;
    }
}
