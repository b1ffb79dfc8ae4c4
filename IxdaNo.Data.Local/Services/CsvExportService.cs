/*
 * Builds a semicolon-separated report of one measurement protocol, with Polish labels, and can
 * save it to disk or open it. The report starts with key;value metadata lines and then has four
 * numbered tables: loop impedance, RCD, insulation and grounding. Each table is a title line and a
 * column header row, followed by one row per measurement. ExportToFileAsync builds its text by
 * calling GenerateCsv and writes it to a timestamped file. OpenCsv opens a given path with the
 * operating system. Free-text values pass through Escape so that separators inside them cannot
 * break a row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using IxdaNo.Shared;

namespace IxdaNo.Data.Local.Services;

public class CsvExportService : ICsvExportService
{
    /// <summary>
    /// The pl-PL culture writes a decimal comma, so with "0.00" the value 1.5 becomes "1,50". The
    /// comma cannot be mistaken for the semicolon field separator.
    /// </summary>
    private static readonly CultureInfo PolishCulture = new CultureInfo("pl-PL");

    /// <summary>
    /// Returns the whole report as one string. The protocol must be non-null, but a null
    /// measurement list only leaves that table with its title and header row. Each table numbers
    /// its rows from 1 with its own counter.
    /// </summary>
    public string GenerateCsv(Protocol protocol, TechnicianProfile? profile = null)
    {
        var sb = new StringBuilder();

        // 1. Nagłówki sekcji metadanych
        sb.AppendLine("# METADANE PROTOKOŁU POMIARÓW ELEKTRYCZNYCH (IXDANO)");
        sb.AppendLine($"Numer Protokołu;{Escape(protocol.ProtocolNumber)}");
        sb.AppendLine($"Data badania;{protocol.CreationDate:yyyy-MM-dd}");
        // Any Type other than exactly "INITIAL", null included, is labelled as a periodic test.
        sb.AppendLine($"Typ badania;{(protocol.Type == "INITIAL" ? "Odbiorczy" : "Okresowy")}");
        sb.AppendLine($"Norma techniczna;PN-HD 60364-6");
        sb.AppendLine($"Klient / Inwestor;{Escape(protocol.ClientName)}");
        // When InstallationPlace is null or whitespace, the client address is used instead.
        sb.AppendLine($"Miejsce instalacji;{Escape(string.IsNullOrWhiteSpace(protocol.InstallationPlace) ? protocol.ClientAddress : protocol.InstallationPlace)}");
        sb.AppendLine($"Układ sieci;{protocol.NetworkSystem}");

        // The meter line is written only when a model or meter info exists, and the model is
        // preferred. The serial number is printed as it is, so a null serial leaves "(S/N: )".
        if (!string.IsNullOrWhiteSpace(protocol.MeterModel) || !string.IsNullOrWhiteSpace(protocol.MeterInfo))
        {
            var meterModel = !string.IsNullOrWhiteSpace(protocol.MeterModel) ? protocol.MeterModel : protocol.MeterInfo;
            sb.AppendLine($"Przyrząd pomiarowy;{Escape(meterModel)} (S/N: {protocol.MeterSerial})");
            if (protocol.MeterCalibrationDate != null)
            {
                sb.AppendLine($"Ważność wzorcowania;{protocol.MeterCalibrationDate.Value:yyyy-MM-dd}");
            }
        }

        // Each profile line is skipped on its own when its value is blank. With no profile, none
        // of them are written.
        if (profile != null)
        {
            if (!string.IsNullOrWhiteSpace(profile.CompanyName))
                sb.AppendLine($"Wykonawca (Firma);{Escape(profile.CompanyName)}");
            if (!string.IsNullOrWhiteSpace(profile.FullName))
                sb.AppendLine($"Osoba badająca;{Escape(profile.FullName)}");
            if (!string.IsNullOrWhiteSpace(profile.Nip))
                sb.AppendLine($"NIP Wykonawcy;{profile.Nip}");
        }

        // Both permission lines are always written, even when the numbers are empty.
        sb.AppendLine($"Uprawnienia E;{protocol.PermissionNumber_E}");
        sb.AppendLine($"Uprawnienia D;{protocol.PermissionNumber_D}");
        sb.AppendLine();

        // 2. Sekcja Impedancji (Zs)
        sb.AppendLine("## 1. POMIARY IMPEDANCJI PĘTLI ZWARCIA (SWZ)");
        sb.AppendLine("Lp;Nazwa Obwodu / Punktu;Zabezpieczenie;Zs Zmierzone [Ω];Zs Dopuszczalne [Ω];Prąd Zwarciowy Ik [A];Wynik");
        int lpZs = 1;
        foreach (var m in protocol.LoopImpedanceMeasurements ?? new List<MeasurementLoopImpedance>())
        {
            // A null maximum is shown as "-" in the permitted-Zs column.
            var zsMax = ElectricalNormValidator.GetMaxAllowedLoopImpedance(m.FuseType);
            // A stored short-circuit current wins. Only when it is missing is the current computed
            // from the measured Zs.
            var ik = m.ShortCircuitCurrent ?? ElectricalNormValidator.CalculateShortCircuitCurrent(m.Zs_Measured);

            sb.AppendLine($"{lpZs++};{Escape(m.Name)};{Escape(m.FuseType)};{m.Zs_Measured.ToString("0.00", PolishCulture)};{(zsMax.HasValue ? zsMax.Value.ToString("0.00", PolishCulture) : "-")};{ik.ToString("0.0", PolishCulture)};{(m.IsPassed ? "SPEŁNIA" : "NIESPEŁNIONA")}");
        }
        sb.AppendLine();

        // 3. Sekcja RCD
        sb.AppendLine("## 2. POMIARY WYŁĄCZNIKÓW RÓŻNICOWOPRĄDOWYCH (RCD)");
        sb.AppendLine("Lp;Nazwa Obwodu / Aparatu;Znamionowy IΔn [mA];Czas Wyłączenia Ta [ms];Prąd Zadziałania IΔ [mA];Wymóg Czasu;Wynik");
        int lpRcd = 1;
        foreach (var m in protocol.RcdMeasurements ?? new List<MeasurementRCD>())
        {
            var inVal = m.RcdRatedCurrent.HasValue ? m.RcdRatedCurrent.Value.ToString() : "-";
            var taVal = m.RcdTripTime.HasValue ? m.RcdTripTime.Value.ToString("0.0", PolishCulture) : "-";
            var idVal = m.RcdTripCurrent.HasValue ? m.RcdTripCurrent.Value.ToString("0.0", PolishCulture) : "-";

            // The "≤ 300 ms" requirement is fixed text and is not taken from the measurement.
            sb.AppendLine($"{lpRcd++};{Escape(m.Name)};{inVal};{taVal};{idVal};≤ 300 ms;{(m.IsPassed ? "SPEŁNIA" : "NIESPEŁNIONA")}");
        }
        sb.AppendLine();

        // 4. Sekcja Izolacji
        sb.AppendLine("## 3. POMIARY REZYSTANCJI IZOLACJI");
        sb.AppendLine("Lp;Nazwa Obwodu;Napięcie Próby [V];Rezystancja Riso [MΩ];Wymóg Normy;Wynik");
        int lpIso = 1;
        foreach (var m in protocol.InsulationMeasurements ?? new List<MeasurementInsulation>())
        {
            // A missing test voltage is shown as 500 and judged as 500. For example, 250 V gives
            // "≥ 0.50 MΩ", while null or 500 V gives "≥ 1.00 MΩ". The 250 limit is inclusive.
            var volts = m.Voltage.HasValue ? m.Voltage.Value.ToString("0", PolishCulture) : "500";
            var threshold = m.Voltage.GetValueOrDefault(500) <= 250 ? "≥ 0.50 MΩ" : "≥ 1.00 MΩ";
            sb.AppendLine($"{lpIso++};{Escape(m.Name)};{volts};{m.R_Iso_Measured.ToString("0.00", PolishCulture)};{threshold};{(m.IsPassed ? "SPEŁNIA" : "NIESPEŁNIONA")}");
        }
        sb.AppendLine();

        // 5. Sekcja Uziemień
        sb.AppendLine("## 4. POMIARY REZYSTANCJI UZIEMIENIA");
        sb.AppendLine("Lp;Punkt Pomiarowy / Obiekt;Re Zmierzone [Ω];Wymóg Normy;Wynik");
        int lpRa = 1;
        foreach (var m in protocol.GroundingMeasurements ?? new List<MeasurementGrounding>())
        {
            // A missing earth resistance prints "-". The requirement column is the same fixed text
            // for every row.
            var re = m.Ra_Re_Measured.HasValue ? m.Ra_Re_Measured.Value.ToString("0.00", PolishCulture) : "-";
            sb.AppendLine($"{lpRa++};{Escape(m.Name)};{re};≤ 10.00 Ω (Odgromowe / Ochronne);{(m.IsPassed ? "SPEŁNIA" : "NIESPEŁNIONA")}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Writes the export under Documents/IxdaNo_Eksport unless a folder is given, creates that
    /// folder if needed, and returns the full path.
    /// </summary>
    public async Task<string> ExportToFileAsync(Protocol protocol, TechnicianProfile? profile = null, string? customFolderPath = null)
    {
        string saveDir = customFolderPath;
        if (string.IsNullOrWhiteSpace(saveDir))
        {
            // The Create option asks the system to create the Documents folder if it does not
            // exist yet.
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
            saveDir = Path.Combine(docs, "IxdaNo_Eksport");
        }

        if (!Directory.Exists(saveDir))
        {
            Directory.CreateDirectory(saveDir);
        }

        // The protocol number is split on characters that file names cannot hold, empty pieces are
        // dropped, and the rest is joined with "_". For example, "12/A" becomes "12_A".
        var safeNumber = string.Join("_", protocol.ProtocolNumber.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
        // When no usable characters remain, the numeric protocol Id names the file instead.
        if (string.IsNullOrWhiteSpace(safeNumber)) safeNumber = protocol.Id.ToString();

        // The local timestamp has one-second resolution. Two exports of the same protocol in the
        // same second therefore get the same name, and the second write replaces the first file.
        var fileName = $"Pomiary_{safeNumber}_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
        var fullPath = Path.Combine(saveDir, fileName);

        var csvContent = GenerateCsv(protocol, profile);
        // UTF8Encoding(true) writes a byte-order mark first, which lets readers that look for one
        // treat Polish letters and Ω as UTF-8.
        await File.WriteAllTextAsync(fullPath, csvContent, new UTF8Encoding(true));

        return fullPath;
    }

    /// <summary>
    /// Does nothing for a path that does not exist. UseShellExecute makes the system open the file
    /// with its associated program instead of running it as an executable.
    /// </summary>
    public void OpenCsv(string filePath)
    {
        if (File.Exists(filePath))
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = filePath,
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(psi);
        }
    }

    /// <summary>
    /// Null or empty input gives "". Text containing ; " CR or LF is wrapped in quotes with inner
    /// quotes doubled, so ab"c;d becomes "ab""c;d".
    /// </summary>
    private static string Escape(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;

        // Jeśli zawiera średnik, cudzysłów lub znak nowej linii, otaczamy cudzysłowami i podwajamy wewnętrzne cudzysłowy
        if (value.Contains(';') || value.Contains('"') || value.Contains('\n') || value.Contains('\r'))
        {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        return value;
    }
}
