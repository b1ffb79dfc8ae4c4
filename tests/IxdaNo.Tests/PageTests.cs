/*
 * Renders the app's pages with bunit on a fresh database and drives them as a user would: the
 * protocol list, a new protocol, the customers page with its dialog, sign-in against the in-memory
 * Auth, the instrument dialog and the licence gate. Tests that show dialogs or snackbars render
 * through RenderWithProvidersAsync, which also initialises the database; the others initialise it
 * themselves first. Assertions wait with WaitForAssertion because the markup changes only after
 * asynchronous loads and saves finish.
 */
using AngleSharp.Dom;
using Bunit;
using IxdaNo.Data.Local.Repositories;
using IxdaNo.Data.Local.Services;
using IxdaNo.Shared;
using IxdaNo.UI.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace IxdaNo.Tests;

public class PageTests : PageTestContext
{
    /// <summary>
    /// Takes the first button whose text contains the given text; First throws if there is none.
    /// </summary>
    private static IElement Button(IRenderedComponent<IComponent> cut, string text) =>
        cut.FindAll("button").First(b => b.TextContent.Contains(text));

    private IEnumerable<string> Snackbars => Get<ISnackbar>().ShownSnackbars.Select(s => s.Message);

    [Fact]
    public async Task ListShowsStoredProtocolLinkingToItsPage()
    {
        // Protocols is rendered without the providers, so the database is initialised here.
        await Get<IxdaNo.Data.Local.LocalAppDbContext>().InitializeDatabaseAsync();
        var created = await Get<IProtocolRepository>().CreateAsync(new Protocol { ProtocolNumber = "7/03/2026", ClientName = "Jan Kowalski" });

        var cut = Render<Protocols>();

        cut.WaitForAssertion(() => Assert.Contains("Jan Kowalski", cut.Markup));
        Assert.Contains(cut.FindAll("a"), a => a.GetAttribute("href") == $"/protocols/{created.Id}" && a.TextContent == "7/03/2026");
        Assert.Contains(cut.FindAll("a"), a => a.GetAttribute("href") == "/new-protocol");
    }

    [Fact]
    public async Task NewProtocolProposesNextNumberAndSavingCreatesIt()
    {
        await Get<IxdaNo.Data.Local.LocalAppDbContext>().InitializeDatabaseAsync();
        await Get<IProtocolRepository>().CreateAsync(new Protocol { ProtocolNumber = "1/01/2026" });
        var (_, cut) = await RenderWithProvidersAsync<NewProtocol>();

        // With 1/01/2026 stored, the expected proposal is 2 with the current two-digit month and
        // the current year.
        var number = $"2/{DateTime.Now:MM}/{DateTime.Now.Year}";
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("input"), i => i.GetAttribute("value") == number));
        cut.FindComponents<MudTextField<string>>().First(f => f.Instance.Label == "Nazwa Klienta / Inwestor").Find("input").Change("Anna Nowak");
        // The last button saves; it is expected to become enabled once the client name is filled
        // in.
        cut.WaitForAssertion(() => Assert.False(cut.FindAll("button").Last().HasAttribute("disabled")));
        cut.FindAll("button").Last().Click();

        cut.WaitForAssertion(() => Assert.Equal(2, Get<IProtocolRepository>().GetCountAsync().Result));
        var saved = (await Get<IProtocolRepository>().GetAllAsync()).Single(p => p.ProtocolNumber == number);
        Assert.Equal("Anna Nowak", saved.ClientName);
        Assert.EndsWith($"/protocols/{saved.Id}", Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public async Task CustomersAddsThroughClientDialogFindsAndDeletes()
    {
        var (dialogs, cut) = await RenderWithProvidersAsync<Customers>();
        var repo = Get<ICustomerRepository>();
        // This second customer, added after render with an address in Kraków, is the one the
        // search should hide.
        await repo.CreateAsync(new Customer { Name = "Inny Klient", Address = "Kraków" });

        Button(cut, "NOWY KLIENT").Click();
        dialogs.WaitForAssertion(() => Assert.NotEmpty(dialogs.FindAll("input")));
        // Saving with an empty name shows the required-name message instead of closing the dialog.
        Button(dialogs, "Zapisz").Click();
        dialogs.WaitForAssertion(() => Assert.Contains("Nazwa jest wymagana", dialogs.Markup));
        var inputs = dialogs.FindAll("input");
        inputs[0].Change("Elektro-Bud Sp. z o.o.");
        dialogs.FindAll("input")[1].Change("ul. Polna 5, Gdańsk");
        Button(dialogs, "Zapisz").Click();

        cut.WaitForAssertion(() => Assert.Contains("Elektro-Bud", cut.Markup));
        // The search is expected to match the address regardless of case: gdańsk finds Gdańsk and
        // hides the customer from Kraków.
        cut.FindComponents<MudTextField<string>>().First().Find("input").Input("gdańsk");
        cut.WaitForAssertion(() => Assert.DoesNotContain("Inny Klient", cut.Markup));
        Assert.Contains("Elektro-Bud", cut.Markup);

        // After filtering, only one delete button is shown, so it belongs to Elektro-Bud; the Usuń
        // button in the confirmation dialog then deletes it, leaving one customer.
        cut.Find("button[title='Usuń klienta']").Click();
        Button(dialogs, "Usuń").Click();
        cut.WaitForAssertion(() => Assert.Single(repo.GetAllAsync().Result));
        Assert.Contains("Usunięto klienta", Snackbars);
    }

    [Fact]
    public async Task LoginSignsUpThenSignsInAndRefusesWrongPassword()
    {
        var (_, cut) = await RenderWithProvidersAsync<Login>();
        void Fill(string email, string password)
        {
            cut.Find("input[type=email]").Change(email);
            cut.Find("input[type=password]").Change(password);
        }

        // Sign-up goes through the Rejestracja tab against the in-memory Auth registered by
        // PageTestContext.
        cut.FindAll(".mud-tab").First(t => t.TextContent.Contains("Rejestracja")).Click();
        Fill("elektryk@example.com", "tajne123");
        cut.Find("input[type=checkbox]").Change(true);
        Button(cut, "ZAŁÓŻ KONTO").Click();
        cut.WaitForAssertion(() => Assert.Contains("Konto utworzone! Zaloguj się.", Snackbars));

        cut.FindAll(".mud-tab").First(t => t.TextContent.Contains("Logowanie")).Click();
        // A wrong password makes Auth throw its invalid-credentials error, which the page shows as
        // the message below.
        Fill("elektryk@example.com", "zlehaslo");
        Button(cut, "ZALOGUJ SIĘ").Click();
        cut.WaitForAssertion(() => Assert.Contains("Nieprawidłowy adres e-mail lub hasło.", Snackbars));

        Fill("elektryk@example.com", "tajne123");
        Button(cut, "ZALOGUJ SIĘ").Click();
        cut.WaitForAssertion(() => Assert.Contains("Witaj w IxdaNo!", Snackbars));
        // A successful sign-in navigates to the app root.
        Assert.Equal("http://localhost/", Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public async Task InstrumentDialogShowsThePassedInstrument()
    {
        Render<MudPopoverProvider>();
        var dialogs = Render<MudDialogProvider>();
        var meter = new Instrument { Model = "MPI-530", SerialNumber = "S1" };

        // The dialog is opened through the renderer's dispatcher, with the instrument passed as
        // its Model parameter.
        await dialogs.InvokeAsync(() => Get<IDialogService>().ShowAsync<InstrumentDialog>("Przyrząd",
            new DialogParameters<InstrumentDialog> { { x => x.Model, meter } }));

        dialogs.WaitForAssertion(() => Assert.Equal(["MPI-530", "S1"], dialogs.FindAll("input").Take(2).Select(i => i.GetAttribute("value"))));
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(31, true)]
    public async Task GateShowsPaywallOnlyAfterTheTrial(int daysLater, bool paywall)
    {
        var licensePath = Path.Combine(TestEnvironment.NewFolder(), "license.dat");
        await new LocalLicenseService(licensePath).GetLicenseStatusAsync();
        // The first service writes the licence at the real time. The one registered here reads the
        // same file with its clock moved ahead, and as the later registration it is the one
        // resolved.
        Services.AddSingleton<ILicenseService>(new LocalLicenseService(licensePath, () => DateTime.UtcNow.AddDays(daysLater)));
        await Get<IxdaNo.Data.Local.LocalAppDbContext>().InitializeDatabaseAsync();

        var cut = Render<IxdaNo.Routes>();

        // At 31 days the paywall text shows and the protocol list does not; at day 0 it is the
        // other way round.
        cut.WaitForAssertion(() => Assert.Contains(paywall ? "Dostęp zablokowany" : "Protokoły pomiarów", cut.Markup));
        Assert.DoesNotContain(paywall ? "Protokoły pomiarów" : "Dostęp zablokowany", cut.Markup);
    }
}
