/*
 * Turns pasted or file text into loop-impedance, RCD or insulation measurements for one protocol,
 * one measurement per line. Each parser skips blank lines and lines starting with '#', splits the
 * rest with SplitTokens, and skips header rows found by IsHeaderLine. It then maps the tokens by
 * position to fields with defaults, stamps the protocol id and sync id, and can pass the result to
 * ElectricalNormValidator to set the pass flag. Numbers go through TryParseDouble, which strips
 * unit text and tries Polish and then invariant formatting. BackupFileInfo is a separate holder
 * for file details with a readable size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using IxdaNo.Shared;

namespace IxdaNo.Data.Local.Services;

public class CsvImportService : ICsvImportService
{
    private static readonly CultureInfo PolishCulture = new CultureInfo("pl-PL");
    private static readonly CultureInfo InvariantCulture = CultureInfo.InvariantCulture;

    /// <summary>
    /// The field layout depends on the token count. One token is a name only. Two tokens are a name
    /// plus either a fuse or a Zs value. Three tokens are either row number, name and fuse, or
    /// name, fuse and Zs. Four or more add an optional leading row number and ignore the rest. For
    /// example, an exported row "1;Kuchnia;B16;0,85;1,37;…" yields Kuchnia, B16 and 0.85.
    /// </summary>
    public List<MeasurementLoopImpedance> ParseLoopCircuits(string content, int protocolId, Guid protocolSyncId)
    {
        var results = new List<MeasurementLoopImpedance>();
        if (string.IsNullOrWhiteSpace(content)) return results;

        foreach (var line in ReadLines(content))
        {
            var l = line.Trim();
            if (string.IsNullOrWhiteSpace(l) || l.StartsWith('#')) continue;

            var tokens = SplitTokens(l);
            if (tokens.Length == 0 || IsHeaderLine(tokens)) continue;

            string name;
            // These defaults stay in place when a column is missing or cannot be parsed.
            string fuseType = "B16";
            double zsMeasured = 0;

            if (tokens.Length == 1)
            {
                name = tokens[0];
            }
            else if (tokens.Length == 2)
            {
                name = tokens[0];
                if (IsFuse(tokens[1])) fuseType = tokens[1];
                else if (TryParseDouble(tokens[1], out var d)) zsMeasured = d;
            }
            else if (tokens.Length == 3)
            {
                if (int.TryParse(tokens[0], out _) && !IsFuse(tokens[0]))
                {
                    name = tokens[1];
                    // With a row number present there is no Zs column, so Zs stays 0.
                    fuseType = IsFuse(tokens[2]) ? tokens[2] : "B16";
                }
                else
                {
                    name = tokens[0];
                    // Without a row number, the second token is taken as the fuse even if it does
                    // not look like one.
                    fuseType = tokens[1];
                    // A failed parse leaves zsMeasured at 0, because TryParseDouble sets its
                    // output to 0 first.
                    TryParseDouble(tokens[2], out zsMeasured);
                }
            }
            else // Length >= 4
            {
                if (int.TryParse(tokens[0], out _) && !IsFuse(tokens[0]))
                {
                    name = tokens[1];
                    fuseType = tokens[2];
                    TryParseDouble(tokens[3], out zsMeasured);
                }
                else
                {
                    name = tokens[0];
                    fuseType = tokens[1];
                    TryParseDouble(tokens[2], out zsMeasured);
                }
            }

            if (string.IsNullOrWhiteSpace(name)) continue;

            var meas = new MeasurementLoopImpedance
            {
                ProtocolId = protocolId,
                ProtocolSyncId = protocolSyncId,
                Name = name,
                FuseType = fuseType,
                Zs_Measured = zsMeasured,
                ShortCircuitCurrent = ElectricalNormValidator.CalculateShortCircuitCurrent(zsMeasured),
                IsPassed = true
            };

            // Rows with no positive Zs are not evaluated and keep IsPassed = true.
            if (zsMeasured > 0)
            {
                ElectricalNormValidator.EvaluateLoopImpedance(meas);
            }

            results.Add(meas);
        }

        return results;
    }

    public List<MeasurementRCD> ParseRcdCircuits(string content, int protocolId, Guid protocolSyncId)
    {
        var results = new List<MeasurementRCD>();
        if (string.IsNullOrWhiteSpace(content)) return results;

        foreach (var line in ReadLines(content))
        {
            var l = line.Trim();
            if (string.IsNullOrWhiteSpace(l) || l.StartsWith('#')) continue;

            var tokens = SplitTokens(l);
            if (tokens.Length == 0 || IsHeaderLine(tokens)) continue;

            string name;
            int? rated = 30;
            double? time = null;
            double? current = null;

            // A leading integer is skipped as a row number only when there are more than two
            // tokens. With only two tokens, as in "1;Łazienka", "1" becomes the name.
            int start = int.TryParse(tokens[0], out _) && tokens.Length > 2 ? 1 : 0;

            if (tokens.Length - start < 1) continue;
            name = tokens[start];
            // Unit suffixes are removed without regard to case, so "30mA" reads as 30 and "25 ms"
            // reads as 25. The rated current stays 30 when its column is missing or cannot be
            // parsed.
            if (tokens.Length - start >= 2 && int.TryParse(tokens[start + 1].Replace("mA", "", StringComparison.OrdinalIgnoreCase).Trim(), out var r)) rated = r;
            if (tokens.Length - start >= 3 && TryParseDouble(tokens[start + 2].Replace("ms", "", StringComparison.OrdinalIgnoreCase), out var t)) time = t;
            if (tokens.Length - start >= 4 && TryParseDouble(tokens[start + 3].Replace("mA", "", StringComparison.OrdinalIgnoreCase), out var c)) current = c;

            if (string.IsNullOrWhiteSpace(name)) continue;

            var meas = new MeasurementRCD
            {
                ProtocolId = protocolId,
                ProtocolSyncId = protocolSyncId,
                Name = name,
                RcdRatedCurrent = rated,
                RcdTripTime = time,
                RcdTripCurrent = current,
                IsPassed = true
            };

            // Unlike the other two parsers, this one evaluates every row, including rows where the
            // time and current are null.
            ElectricalNormValidator.EvaluateRcd(meas, false);
            results.Add(meas);
        }

        return results;
    }

    public List<MeasurementInsulation> ParseInsulationCircuits(string content, int protocolId, Guid protocolSyncId)
    {
        var results = new List<MeasurementInsulation>();
        if (string.IsNullOrWhiteSpace(content)) return results;

        foreach (var line in ReadLines(content))
        {
            var l = line.Trim();
            if (string.IsNullOrWhiteSpace(l) || l.StartsWith('#')) continue;

            var tokens = SplitTokens(l);
            if (tokens.Length == 0 || IsHeaderLine(tokens)) continue;

            string name;
            // The test voltage defaults to 500 and the resistance to 0 when their columns are
            // missing.
            double? volts = 500;
            double riso = 0;

            int start = int.TryParse(tokens[0], out _) && tokens.Length > 2 ? 1 : 0;

            if (tokens.Length - start < 1) continue;
            name = tokens[start];
            if (tokens.Length - start >= 2 && TryParseDouble(tokens[start + 1].Replace("V", "", StringComparison.OrdinalIgnoreCase), out var v)) volts = v;
            // "MΩ" is removed before TryParseDouble strips the lone "Ω", so "2,5 MΩ" reads as 2.5.
            if (tokens.Length - start >= 3 && TryParseDouble(tokens[start + 2].Replace("MΩ", "", StringComparison.OrdinalIgnoreCase).Replace("MOhm", "", StringComparison.OrdinalIgnoreCase), out var i)) riso = i;

            if (string.IsNullOrWhiteSpace(name)) continue;

            var meas = new MeasurementInsulation
            {
                ProtocolId = protocolId,
                ProtocolSyncId = protocolSyncId,
                Name = name,
                Voltage = volts,
                R_Iso_Measured = riso,
                IsPassed = true
            };

            // Rows without a positive resistance keep IsPassed = true and are not evaluated.
            if (riso > 0)
            {
                ElectricalNormValidator.EvaluateInsulation(meas);
            }

            results.Add(meas);
        }

        return results;
    }

    /// <summary>
    /// Lines are produced lazily, and the reader is disposed when enumeration ends.
    /// StringReader.ReadLine splits on CRLF, LF or CR alike.
    /// </summary>
    private static IEnumerable<string> ReadLines(string content)
    {
        using var reader = new StringReader(content);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            yield return line;
        }
    }

    /// <summary>
    /// Tab wins only when it is strictly more frequent than both semicolon and comma. Comma wins
    /// only when there are more commas than semicolons and no semicolons at all. Otherwise the
    /// semicolon is used. So "Kuchnia;B16;0,85" splits on ';' and keeps its decimal comma, while
    /// "Kuchnia,B16,0.85" splits on ','.
    /// </summary>
    private static string[] SplitTokens(string line)
    {
        char split = ';';
        var semicolonCount = line.Count(c => c == ';');
        var commaCount = line.Count(c => c == ',');
        var tabCount = line.Count(c => c == '\t');

        if (tabCount > semicolonCount && tabCount > commaCount)
        {
            split = '\t';
        }
        else if (commaCount > semicolonCount && semicolonCount == 0)
        {
            split = ',';
        }

        // Spaces and both kinds of quote marks are trimmed from each end of every token.
        return line.Split(split)
                   .Select(s => s.Trim(' ', '"', '\''))
                   .ToArray();
    }

    /// <summary>
    /// A single token counts as a header only when it exactly matches a short list of column words.
    /// A row with several tokens counts as a header when at least two tokens equal, or start with,
    /// a known term. For example, "Nazwa Obwodu / Punktu" matches through "nazwa". This is how the
    /// export's own column header rows get skipped.
    /// </summary>
    private static bool IsHeaderLine(string[] tokens)
    {
        if (tokens.Length == 0) return false;
        if (tokens.Length == 1)
        {
            var t = tokens[0].Trim().ToLowerInvariant();
            return t == "nazwa" || t == "obwód" || t == "obwod" || t == "lp" || t == "l.p." || t == "obwody" || t == "obwody pomiarowe";
        }

        var headerTerms = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "lp", "l.p.", "nazwa", "obwód", "obwod", "zabezpieczenie", "bezpiecznik", "typ", "zs", "zs zmierzone", 
            "zs zmierzone [ω]", "zs zmierzone [ohm]", "zs dopuszczalne", "ik", "wynik", "ocena", "idn", "iΔn", 
            "czas", "czas zadziałania", "prąd", "prad", "prąd zadziałania", "napięcie", "napiecie", "r_iso", "riso",
            "pomieszczenie", "lokalizacja", "kabel"
        };

        int matchCount = tokens.Count(t =>
        {
            var clean = t.Trim().ToLowerInvariant();
            return headerTerms.Contains(clean) || headerTerms.Any(h => clean.StartsWith(h));
        });

        return matchCount >= 2;
    }

    private static bool IsFuse(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return false;
        var t = token.Trim().ToUpperInvariant();
        // This is only a prefix test, ignoring case. "c20" and "gG25" both pass, and the rest of
        // the token is not checked.
        return t.StartsWith('B') || t.StartsWith('C') || t.StartsWith('D') || t.StartsWith("GG") || t.StartsWith("GL");
    }

    /// <summary>
    /// Removes "Ω" and the exact-case text "Ohm", then tries pl-PL first, so a decimal comma such
    /// as 0,85 is read. Invariant culture is a second attempt for input the Polish rules reject.
    /// When both fail, val is 0 and the result is false.
    /// </summary>
    private static bool TryParseDouble(string? input, out double val)
    {
        val = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var cleaned = input.Trim().Replace("Ω", "").Replace("Ohm", "").Trim();

        if (double.TryParse(cleaned, NumberStyles.Any, PolishCulture, out val)) return true;
        if (double.TryParse(cleaned, NumberStyles.Any, InvariantCulture, out val)) return true;

        return false;
    }
}

public class BackupFileInfo
{
    public string FileName { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public long SizeInBytes { get; set; }
    public DateTime CreatedAtLocal { get; set; }

    /// <summary>
    /// Sizes of at least 1,048,576 bytes are shown in MB with two decimals, and smaller sizes in KB
    /// with one decimal. For example, 1,572,864 bytes shows as 1.50 MB and 512 bytes as 0.5 KB,
    /// with the decimal mark taken from the current culture.
    /// </summary>
    public string FormattedSize => SizeInBytes >= 1024 * 1024
        ? $"{SizeInBytes / (1024.0 * 1024.0):F2} MB"
        : $"{SizeInBytes / 1024.0:F1} KB";
}
