/*
 * Checks the CSV import and export services. The three import tests feed text that mixes
 * separators, comment lines, headers, row numbers, units and Polish decimal commas, then check the
 * parsed rows and their pass or fail verdicts. The export tests build one sample protocol and
 * check the generated lines, their order across the four sections, and the file written to disk.
 */
using System.Text;
using IxdaNo.Data.Local.Services;
using IxdaNo.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace IxdaNo.Tests;

public class CsvTests
{
    /// <summary>
    /// One sync id is shared by all imports, so the tests can check that it is stamped on every
    /// parsed row.
    /// </summary>
    private static readonly Guid ProtocolSync = Guid.NewGuid();

    private static async Task<T> GetAsync<T>() where T : notnull
    {
        await using var sp = await TestEnvironment.NewDataAsync();
        return sp.GetRequiredService<T>();
    }

    [Fact]
    public async Task ImportLoop_ReadsSeparatorsRowNumbersAndPolishDecimals_AndEvaluates()
    {
        var csv = await GetAsync<ICsvImportService>();
        // The lines are, in order: a # comment, a header, a numbered semicolon row, an unnumbered
        // row with an unreadable Zs, a comma row, a tab row, a blank line and a name-only row. The
        // comment, header and blank line give no rows, an unreadable or missing Zs becomes 0.0,
        // and the row without a fuse gets B16.
        var text = string.Join("\n",
            "# lista obwodów",
            "Lp;Nazwa;Zabezpieczenie;Zs",
            "1;Kuchnia;B16;0,45",
            "Łazienka;C10;abc",
            "Salon,C16,1.5",
            "Pokój\tB20\t2,3",
            "",
            "Gn.1");

        var rows = csv.ParseLoopCircuits(text, 7, ProtocolSync);

        Assert.Equal(new[] { "Kuchnia", "Łazienka", "Salon", "Pokój", "Gn.1" }, rows.Select(r => r.Name));
        Assert.Equal(new[] { "B16", "C10", "C16", "B20", "B16" }, rows.Select(r => r.FuseType));
        Assert.Equal(new[] { 0.45, 0.0, 1.5, 2.3, 0.0 }, rows.Select(r => r.Zs_Measured));
        Assert.All(rows, r => Assert.Equal((7, ProtocolSync), (r.ProtocolId, r.ProtocolSyncId)));
        Assert.True(rows[0].IsPassed);   // 0.45 ≤ 2.88
        // 230 / 0.45 = 511.11…, kept to one place as 511.1.
        Assert.Equal(511.1, rows[0].ShortCircuitCurrent);
        Assert.False(rows[2].IsPassed);  // 1.5 > 1.44
        Assert.True(rows[3].IsPassed);   // 2.3 = limit for B20
        // The unreadable Zs of Łazienka, read as 0, yields no short-circuit current.
        Assert.Equal(0, rows[1].ShortCircuitCurrent);
    }

    [Fact]
    public async Task ImportRcd_ReadsUnitsDefaultsAndAlwaysEvaluates()
    {
        var csv = await GetAsync<ICsvImportService>();
        // Units such as mA and ms are stripped and the # line is skipped. A rated current that
        // cannot be read keeps the 30 mA default, and a missing time or current stays null.
        var text = string.Join("\r\n",
            "Lp;Nazwa;IΔn;Czas;Prąd",
            "1;RCD Kuchnia;30 mA;25,5 ms;22 mA",
            "RCD Łazienka,30,350,20",
            "#RCD pominięty;30;20",
            "RCD Salon;xx;40",
            "RCD Garaż");

        var rows = csv.ParseRcdCircuits(text, 3, ProtocolSync);

        Assert.Equal(new[] { "RCD Kuchnia", "RCD Łazienka", "RCD Salon", "RCD Garaż" }, rows.Select(r => r.Name));
        Assert.Equal((30, 25.5, 22.0), (rows[0].RcdRatedCurrent, rows[0].RcdTripTime, rows[0].RcdTripCurrent));
        Assert.Equal(new[] { true, false, true, false }, rows.Select(r => r.IsPassed)); // 350 ms too slow; no time fails
        Assert.Equal(30, rows[2].RcdRatedCurrent); // "xx" leaves the 30 mA default
        Assert.Null(rows[2].RcdTripCurrent);
        Assert.Null(rows[3].RcdTripTime);
    }

    [Fact]
    public async Task ImportInsulation_UsesVoltageDependentLimit_AndDefault500V()
    {
        var csv = await GetAsync<ICsvImportService>();
        // The first line, obwody, gives no row, yet the name-only SELV line does, with 0 MΩ and
        // the default 500 V. An unreadable voltage also falls back to 500 V.
        var text = string.Join("\n",
            "obwody",
            "1;L1-PE;500 V;250 MΩ",
            "Oświetlenie;250;0,45",
            "Gniazda;abc;0,9",
            "SELV");

        var rows = csv.ParseInsulationCircuits(text, 1, ProtocolSync);

        Assert.Equal(new[] { "L1-PE", "Oświetlenie", "Gniazda", "SELV" }, rows.Select(r => r.Name));
        Assert.Equal(new double?[] { 500, 250, 500, 500 }, rows.Select(r => r.Voltage));
        Assert.Equal(new[] { 250.0, 0.45, 0.9, 0.0 }, rows.Select(r => r.R_Iso_Measured));
        Assert.True(rows[0].IsPassed);
        Assert.False(rows[1].IsPassed);  // 0.45 < 0.5 MΩ at 250 V
        Assert.False(rows[2].IsPassed);  // 0.9 < 1 MΩ at the default 500 V
        Assert.Empty(csv.ParseInsulationCircuits("  ", 1, ProtocolSync));
    }

    /// <summary>
    /// Built to strain the export: a client name holding the separator, a loop row with an empty
    /// fuse type, a grounding name with quote marks and a null grounding reading.
    /// </summary>
    internal static Protocol SampleProtocol() => new()
    {
        Id = 5,
        ProtocolNumber = "12/2024",
        Type = "PERIODIC",
        CreationDate = new DateTime(2024, 3, 14),
        ClientName = "Kowalski; Jan",
        ClientAddress = "ul. Polna 1",
        MeterModel = "MPI-530",
        MeterSerial = "SN9",
        LoopImpedanceMeasurements =
        {
            new() { Name = "Gn.1", FuseType = "B16", Zs_Measured = 0.45, IsPassed = true },
            new() { Name = "Obwód X", FuseType = "", Zs_Measured = 3.1, ShortCircuitCurrent = 74.2, IsPassed = false },
        },
        RcdMeasurements = { new() { Name = "RCD Kuchnia", RcdRatedCurrent = 30, RcdTripTime = 25.5, IsPassed = true } },
        InsulationMeasurements =
        {
            new() { Name = "L1-PE", Voltage = 500, R_Iso_Measured = 250.5, IsPassed = true },
            new() { Name = "Obwód SELV oświetlenie", Voltage = 250, R_Iso_Measured = 0.7, IsPassed = true },
        },
        GroundingMeasurements = { new() { Name = "Uziom \"A\"", Ra_Re_Measured = null, IsPassed = false } },
    };

    [Fact]
    public async Task ExportCsv_HoldsMetadataAndEverySection()
    {
        var csv = await GetAsync<ICsvExportService>();
        var profile = new TechnicianProfile { CompanyName = "Elektro", FullName = "Adam Nowak", Nip = "123" };

        var lines = csv.GenerateCsv(SampleProtocol(), profile).Split(Environment.NewLine);

        // Metadata lines are label;value pairs: the PERIODIC type shows as Okresowy, the date as
        // yyyy-MM-dd, and the meter as model plus serial.
        Assert.Contains("Numer Protokołu;12/2024", lines);
        Assert.Contains("Data badania;2024-03-14", lines);
        Assert.Contains("Typ badania;Okresowy", lines);
        Assert.Contains("Klient / Inwestor;\"Kowalski; Jan\"", lines);
        Assert.Contains("Miejsce instalacji;ul. Polna 1", lines);
        Assert.Contains("Przyrząd pomiarowy;MPI-530 (S/N: SN9)", lines);
        Assert.Contains("Wykonawca (Firma);Elektro", lines);
        Assert.Contains("Osoba badająca;Adam Nowak", lines);
        // Numbering restarts at 1 in each section, and measured values use a decimal comma (3.1 as
        // 3,10). An empty fuse or a null reading shows as -, while insulation and grounding limits
        // keep a dot. Fields holding ; or quotes are wrapped in quotes, with inner quotes doubled.
        string[] rows =
        {
            "1;Gn.1;B16;0,45;2,88;511,1;SPEŁNIA",
            "2;Obwód X;;3,10;-;74,2;NIESPEŁNIONA",
            "1;RCD Kuchnia;30;25,5;-;≤ 300 ms;SPEŁNIA",
            "1;L1-PE;500;250,50;≥ 1.00 MΩ;SPEŁNIA",
            "2;Obwód SELV oświetlenie;250;0,70;≥ 0.50 MΩ;SPEŁNIA",
            "1;\"Uziom \"\"A\"\"\";-;≤ 10.00 Ω (Odgromowe / Ochronne);NIESPEŁNIONA",
        };
        var positions = rows.Select(r => Array.IndexOf(lines, r)).ToArray();
        Assert.All(positions, p => Assert.True(p > 0));
        var sections = new[] { "## 1.", "## 2.", "## 3.", "## 4." }.Select(s => Array.FindIndex(lines, l => l.StartsWith(s))).ToArray();
        // The rows of each section must lie between its ## heading and the next one; IndexOf gives
        // -1 for a missing row, which the check before this fails.
        Assert.True(sections[0] < positions[0] && positions[1] < sections[1] && sections[1] < positions[2]
            && positions[2] < sections[2] && sections[2] < positions[3] && positions[4] < sections[3] && sections[3] < positions[5]);
    }

    [Fact]
    public async Task ExportToFile_WritesUtf8BomFileNamedAfterSafeNumber()
    {
        var csv = await GetAsync<ICsvExportService>();
        var folder = Path.Combine(TestEnvironment.NewFolder(), "eksport");
        var protocol = SampleProtocol();

        // The profile is null and the eksport folder does not exist yet; the call is expected to
        // create the folder and return the file path.
        var path = await csv.ExportToFileAsync(protocol, null, folder);

        Assert.Equal(folder, Path.GetDirectoryName(path));
        // The / in 12/2024 becomes _ in the file name.
        Assert.StartsWith("Pomiary_12_2024_", Path.GetFileName(path));
        Assert.EndsWith(".csv", path);
        var bytes = await File.ReadAllBytesAsync(path);
        // The file starts with the UTF-8 byte order mark, and the rest is exactly the text
        // GenerateCsv gives without a profile.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        Assert.Equal(csv.GenerateCsv(protocol), Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
    }
}
