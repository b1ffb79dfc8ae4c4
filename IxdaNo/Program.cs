using IxdaNo;
using IxdaNo.Data.Local;
using IxdaNo.Data.Local.Services;
using IxdaNo.Data.Local.Sync;
using MudBlazor.Services;

var builder = WebApplication.CreateBuilder(args);
// Pakiety MudBlazor podają swoje pliki CSS/JS także przy starcie bez publikacji.
builder.WebHost.UseStaticWebAssets();
builder.Logging.AddFilter("Microsoft.EntityFrameworkCore", LogLevel.Warning);
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddMudServices();
builder.Services.AddIxdaNoLocalData();
builder.Services.AddSingleton<Supabase.Client>();

var app = builder.Build();

// Baza jest sprawdzana (i w razie potrzeby odtwarzana z kopii) zanim ktokolwiek jej użyje.
var backupService = app.Services.GetRequiredService<IBackupService>();
await backupService.VerifyAndHealDatabaseAsync();
using (var scope = app.Services.CreateScope())
{
    await scope.ServiceProvider.GetRequiredService<LocalAppDbContext>().InitializeDatabaseAsync();
}
await backupService.CreateStartupBackupIfDueAsync(TimeSpan.FromDays(1));

var syncServer = app.Services.GetRequiredService<ILocalSyncServer>();
syncServer.OnLog += Console.WriteLine;
await syncServer.StartAsync();

app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(IxdaNo.UI.Layout.MainLayout).Assembly);

app.Run();
