/*
 * Drives the ProtocolDetails page through bUnit against a real repository. Each test stores a
 * protocol and renders the page together with MudBlazor's dialog provider. It then types into
 * fields or clicks buttons as a user would, and reads the protocol back to check what was saved.
 * Elements are found by section heading, field label and button text, so the helpers depend on the
 * page's visible Polish labels. The page re-renders after events, so interactions go through Act,
 * which retries until bUnit accepts them.
 */
using AngleSharp.Dom;
using Bunit;
using IxdaNo.Data.Local;
using IxdaNo.Data.Local.Repositories;
using IxdaNo.Shared;
using IxdaNo.UI.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace IxdaNo.Tests;

public class ProtocolDetailsTests : PageTestContext
{
    /// <summary>
    /// Shared key event for the Enter key, which saves a row from the keyboard.
    /// </summary>
    private static readonly KeyboardEventArgs Enter = new() { Key = "Enter" };

    private IProtocolRepository Repo => Get<IProtocolRepository>();

    /// <summary>
    /// OpenAsync sets both fields, and every test calls it first. dialogs hosts the confirmation
    /// and prompt dialogs; cut is the page itself.
    /// </summary>
    private IRenderedComponent<MudDialogProvider> dialogs = null!;
    private IRenderedComponent<ProtocolDetails> cut = null!;
    /// <summary>
    /// Database id of the protocol opened by OpenAsync. Stored uses it to read the protocol back.
    /// </summary>
    private int id;

    /// <summary>Stores a protocol (with the given rows) and opens its page.</summary>
    private async Task OpenAsync(string number = "5/03/2026", Action<Protocol>? rows = null)
    {
        // The database is initialized before the repository creates the protocol.
        await Get<LocalAppDbContext>().InitializeDatabaseAsync();
        var protocol = new Protocol { ProtocolNumber = number, ClientName = "Jan Kowalski" };
        // Optional callback that adds measurement rows before the protocol is stored, so a test
        // can begin with existing rows.
        rows?.Invoke(protocol);
        id = (await Repo.CreateAsync(protocol)).Id;
        (dialogs, cut) = await RenderWithProvidersAsync<ProtocolDetails>(p => p.Add(x => x.Id, id));
        // Waits until the page has loaded and shows the protocol number before the test interacts
        // with it.
        cut.WaitForAssertion(() => Assert.Contains(number, cut.Markup));
    }

    /// <summary>
    /// Reads a fresh copy through the repository on each call. Assertions therefore see what was
    /// saved, not the page's in-memory state.
    /// </summary>
    private Task<Protocol> Stored() => Repo.GetByIdAsync(id)!;

    /// <summary>The section (paper) whose title contains the text.</summary>
    private IElement Section(string title) =>
        cut.FindAll(".mud-paper").First(s => s.QuerySelector("h6")?.TextContent.Contains(title) == true);

    /// <summary>The input of the field with this label, inside the named section.</summary>
    private IElement Field(string section, string label) =>
        Section(section).QuerySelectorAll(".mud-input-control")
            .First(c => c.QuerySelector("label")?.TextContent.Trim() == label).QuerySelector("input, textarea")!;

    /// <summary>Waits until the section's list shows a row with this text.</summary>
    private void Listed(string section, string text) =>
        cut.WaitForAssertion(() => Assert.Contains(text, Section(section).QuerySelector("tbody")!.TextContent));

    /// <summary>A re-render between finding an element and firing its event makes bunit refuse it; retry.</summary>
    private void Act(Action action) => cut.WaitForAssertion(action);

    /// <summary>
    /// Matches visible text or the title attribute, so icon buttons can be found by their tooltip.
    /// Passing within limits the search to one section, since several sections each have a "Dodaj"
    /// button.
    /// </summary>
    private static IElement Button(IRenderedComponent<IComponent> root, string text, IElement? within = null) =>
        (within?.QuerySelectorAll("button") ?? root.FindAll("button")).First(b => b.TextContent.Trim() == text || b.GetAttribute("title") == text);

    [Fact]
    public async Task LoopRowTypedAndSavedWithEnterIsEvaluatedAndNextNameIncremented()
    {
        await OpenAsync();
        var fuse = cut.FindComponents<MudSelect<string>>().Single(s => s.Instance.Label == "Zabezpieczenie");
        // The fuse is chosen by invoking the select's ValueChanged callback on the renderer's
        // thread, rather than by opening the dropdown.
        await cut.InvokeAsync(() => fuse.Instance.ValueChanged.InvokeAsync("B16 (Gniazda)"));
        Act(() => Field("Pętla", "Obwód").Input("Gn.1"));
        Act(() => Field("Pętla", "Obwód").Blur());
        Act(() => Field("Pętla", "Zs [Ω]").Input("3.2"));
        // Pressing Enter in the Zs field saves the row without clicking a button.
        Act(() => Field("Pętla", "Zs [Ω]").KeyDown(Enter));

        // After the save, the name field is prefilled with the next name: Gn.1 becomes Gn.2.
        cut.WaitForAssertion(() => Assert.Equal("Gn.2", Field("Pętla", "Obwód").GetAttribute("value")));
        var loop = Assert.Single((await Stored()).LoopImpedanceMeasurements);
        // For 3.2 Ω on a B16 fuse, the stored row holds a derived short-circuit current of 71.9
        // and a failed verdict.
        Assert.Equal(("Gn.1", "B16 (Gniazda)", 3.2, 71.9, false), (loop.Name, loop.FuseType, loop.Zs_Measured, loop.ShortCircuitCurrent, loop.IsPassed));
    }

    [Fact]
    public async Task RcdInsulationAndGroundingRowsAreSaved()
    {
        await OpenAsync();
        Act(() => Field("RCD", "Wyłącznik").Input("RCD kuchnia"));
        Act(() => Field("RCD", "IΔn [mA]").Input("30"));
        Act(() => Field("RCD", "tA [ms]").Input("25.5"));
        Act(() => Field("RCD", "IA [mA]").Input("21"));
        // The RCD row is saved with its own section's Dodaj button, while the insulation row below
        // is saved with Enter.
        Act(() => Button(cut, "Dodaj", Section("RCD")).Click());
        // Waiting until the row is listed makes sure the save finished before the next section is
        // filled.
        Listed("RCD", "RCD kuchnia");
        Act(() => Field("izolacji", "Obwód").Input("L1-PE"));
        Act(() => Field("izolacji", "Riso [MΩ]").Input("0.4"));
        Act(() => Field("izolacji", "Riso [MΩ]").KeyDown(Enter));
        Listed("izolacji", "L1-PE");
        Act(() => Field("Uziemienie", "Miejsce pomiaru").Input("Uziom główny"));
        Act(() => Field("Uziemienie", "Ra/Re [Ω]").Input("4.2"));
        Act(() => Button(cut, "Dodaj", Section("Uziemienie")).Click());

        Listed("Uziemienie", "Uziom główny");
        var p = await Stored();
        var rcd = Assert.Single(p.RcdMeasurements);
        Assert.Equal(("RCD kuchnia", 30, 25.5, 21.0, true), (rcd.Name, rcd.RcdRatedCurrent, rcd.RcdTripTime, rcd.RcdTripCurrent, rcd.IsPassed));
        var iso = Assert.Single(p.InsulationMeasurements);
        // No test voltage was typed, so the 500 comes from the page. 0.4 MΩ is stored as failed,
        // while the RCD and grounding rows are stored as passed.
        Assert.Equal(("L1-PE", 500.0, 0.4, false), (iso.Name, iso.Voltage, iso.R_Iso_Measured, iso.IsPassed));
        Assert.Equal(("Uziom główny", 4.2, true), (p.GroundingMeasurements[0].Name, p.GroundingMeasurements[0].Ra_Re_Measured, p.GroundingMeasurements[0].IsPassed));
    }

    [Fact]
    public async Task EditChangesStoredRow()
    {
        // Starts with one stored insulation row whose IsPassed is left unset.
        await OpenAsync(rows: p => p.InsulationMeasurements.Add(new() { Name = "Gn.1", Voltage = 500, R_Iso_Measured = 0.4 }));

        Act(() => Button(cut, "Edytuj", Section("izolacji")).Click());
        Act(() => Field("izolacji", "Riso [MΩ]").Input("250"));
        Act(() => Button(cut, "Zapisz zmiany", Section("izolacji")).Click());

        // Polls the stored row because the save finishes after the click returns. The verdict is
        // recomputed for 250 MΩ, so IsPassed becomes true.
        cut.WaitForAssertion(() => Assert.Equal(250, Stored().Result.InsulationMeasurements.Single().R_Iso_Measured));
        var iso = (await Stored()).InsulationMeasurements.Single();
        Assert.Equal(("Gn.1", true), (iso.Name, iso.IsPassed));
    }

    [Fact]
    public async Task DeleteRemovesRowAfterConfirmation()
    {
        // Two rows are stored so the test can tell which one was removed. The first Usuń button in
        // the section belongs to RCD 1.
        await OpenAsync(rows: p => p.RcdMeasurements.AddRange([new() { Name = "RCD 1" }, new() { Name = "RCD 2" }]));

        Act(() => Button(cut, "Usuń", Section("RCD")).Click());
        // The row is removed only after Tak is clicked in the confirmation dialog.
        dialogs.WaitForAssertion(() => Button(dialogs, "Tak").Click());

        cut.WaitForAssertion(() => Assert.Equal("RCD 2", Stored().Result.RcdMeasurements.Single().Name));
    }

    [Fact]
    public async Task HeaderSaveStoresChangedFieldAndNextExamDate()
    {
        await OpenAsync();
        // The field takes its value through Change. Nothing reaches the database until Zapisz dane
        // is clicked.
        cut.FindComponents<MudTextField<string>>().Single(f => f.Instance.Label == "Zabezpieczenie główne").Find("input").Change("S301 C25");
        // The next exam date is set through the picker's DateChanged callback, on the renderer's
        // thread.
        await cut.InvokeAsync(() => cut.FindComponent<MudDatePicker>().Instance.DateChanged.InvokeAsync(new DateTime(2031, 5, 20)));
        Act(() => Button(cut, "Zapisz dane").Click());

        cut.WaitForAssertion(() => Assert.Equal(new DateTime(2031, 5, 20), Stored().Result.NextExamDate));
        Assert.Equal("S301 C25", (await Stored()).MainProtection);
    }

    [Fact]
    public async Task RoomAddedThroughPrompt()
    {
        await OpenAsync();
        Act(() => Button(cut, "Dodaj pomieszczenie").Click());
        // The room name is typed into the prompt dialog. The room then shows in the page's room
        // summary line.
        dialogs.WaitForAssertion(() => dialogs.Find("input").Change("Kuchnia"));
        Button(dialogs, "Zatwierdź").Click();

        cut.WaitForAssertion(() => Assert.Contains("Pomieszczenia: Kuchnia", cut.Markup));
        Assert.Equal("Kuchnia", (await Stored()).Rooms.Single().Name);
    }

    [Fact]
    public async Task CsvImportAddsParsedRows()
    {
        await OpenAsync();
        Act(() => Button(cut, "Import SWZ z CSV").Click());
        // Each line holds name, fuse and Zs, separated by semicolons, with decimal commas. The
        // confirm button's label shows the parsed row count, here 2.
        dialogs.WaitForAssertion(() => dialogs.Find("textarea").Input("Gniazda kuchnia;B16;0,85\nOświetlenie salon;B10;1,12"));
        dialogs.WaitForAssertion(() => Button(dialogs, "Dodaj do protokołu (2)").Click());

        cut.WaitForAssertion(() => Assert.Equal(2, Stored().Result.LoopImpedanceMeasurements.Count));
        // Rows are ordered by Id so the expected list follows the input lines. 0,85 is read as
        // 0.85 and 1,12 as 1.12.
        Assert.Equal([("Gniazda kuchnia", 0.85), ("Oświetlenie salon", 1.12)],
            (await Stored()).LoopImpedanceMeasurements.OrderBy(m => m.Id).Select(m => (m.Name, m.Zs_Measured)));
    }

    [Fact]
    public async Task PdfAndCsvButtonsWriteTheirFiles()
    {
        await OpenAsync("PDF-CSV-8", p => p.LoopImpedanceMeasurements.Add(new() { Name = "Gn.1", FuseType = "B16", Zs_Measured = 0.5, IsPassed = true }));
        // DoNotVerify returns the path without checking that it exists. The StartsWith check keeps
        // the generated files under TestEnvironment.Root.
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify);
        Assert.StartsWith(TestEnvironment.Root, docs);

        Act(() => Button(cut, "Generuj PDF").Click());
        // Each button writes one file, named after the protocol number, into its own subfolder of
        // Documents. The wait polls until the file appears.
        cut.WaitForAssertion(() => Assert.Single(Directory.GetFiles(Path.Combine(docs, "IxdaNo_Protokoly"), "Protokol_PDF-CSV-8_*.pdf")));
        Act(() => Button(cut, "Eksport CSV").Click());
        cut.WaitForAssertion(() => Assert.Single(Directory.GetFiles(Path.Combine(docs, "IxdaNo_Eksport"), "Pomiary_PDF-CSV-8_*.csv")));
    }
}
