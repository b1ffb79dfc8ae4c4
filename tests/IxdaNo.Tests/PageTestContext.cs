using Bunit;
using IxdaNo.Data.Local;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;

namespace IxdaNo.Tests;

/// <summary>
/// A bunit context with the services the app registers, on a new database, and the MudBlazor
/// providers rendered so dialogs, popovers and snackbars show.
/// </summary>
public abstract class PageTestContext : BunitContext, IAsyncLifetime
{
    protected PageTestContext()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddMudServices();
        Services.AddIxdaNoLocalData(Path.Combine(TestEnvironment.NewFolder(), "ixdano.db"));
        Services.AddSingleton<Supabase.Client>();
    }

    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;

    // MudBlazor's services can only be disposed asynchronously.
    Task IAsyncLifetime.DisposeAsync() => base.DisposeAsync().AsTask();

    protected T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Initialises the database, renders the providers and then the component.
    /// </summary>
    protected async Task<(IRenderedComponent<MudDialogProvider> Dialogs, IRenderedComponent<TComponent> Page)> RenderWithProvidersAsync<TComponent>(
        Action<ComponentParameterCollectionBuilder<TComponent>>? parameters = null) where TComponent : Microsoft.AspNetCore.Components.IComponent
    {
        await Get<LocalAppDbContext>().InitializeDatabaseAsync();
        Render<MudPopoverProvider>();
        Render<MudSnackbarProvider>();
        var dialogs = Render<MudDialogProvider>();
        return (dialogs, Render(parameters));
    }
}
