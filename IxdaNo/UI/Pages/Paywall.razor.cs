/*
 * Code-behind for the Paywall Razor component, taking a user profile from its parent and
 * navigation from DI.
 */
using Microsoft.AspNetCore.Components;
using IxdaNo.Shared;
using MudBlazor; // 🔥 Kluczowe: Używamy komponentów MudBlazor

namespace IxdaNo.UI.Pages;

public partial class Paywall : ComponentBase
{
    /// <summary>
    /// Assigned from the parent's markup attribute each time the parent renders.
    /// </summary>
    [Parameter] public UserProfile Profile { get; set; }
    
    /// <summary>
    /// Blazor injects this after construction, so it is still null inside a constructor.
    /// </summary>
    [Inject] private NavigationManager NavManager { get; set; }
}
