/*
 * Builds an electrical-installation test protocol as an A4 PDF with QuestPDF, and can write it to
 * disk and open it in the system's default viewer. GeneratePdf does the layout. It first resolves
 * the technician profile, either the one passed in or one read from a JSON file. It then lays out,
 * in order, the header, the object data, the meter and weather, the inventory, the visual checks,
 * up to four measurement tables, a combined verdict, the signature blocks and an optional photo
 * appendix. Photo bytes come from local files or from HTTP(S) through one static HttpClient.
 * SavePdfToFileAsync calls GeneratePdf and names the file from the protocol number and the current
 * time; OpenPdf takes the path it returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using IxdaNo.Shared;

namespace IxdaNo.Data.Local.Services
{
    /// <summary>
    /// Has no instance fields, so one instance can serve any number of protocols; the only shared
    /// state is the static HttpClient and the QuestPDF license setting.
    /// </summary>
    public class LocalPdfService : IPdfService
    {
        /// <summary>
        /// One client shared by every instance and every photo download, created once in the static
        /// constructor instead of per request.
        /// </summary>
        private static readonly HttpClient HttpClient;

        /// <summary>
        /// Runs once, before the type is first used, so the Community license is already set when
        /// GeneratePdf first calls Document.Create.
        /// </summary>
        static LocalPdfService()
        {
            HttpClient = new HttpClient();
            QuestPDF.Settings.License = LicenseType.Community;
        }

        /// <summary>
        /// Returns raw image bytes for the photo grid, or null when nothing can be loaded. An
        /// existing local file is tried first. Otherwise only absolute http or https URIs are
        /// downloaded, and the calling thread waits for the response. Any other input gives null,
        /// and GeneratePdf draws a grey placeholder in its place; this includes a missing file,
        /// another scheme, a failed request or any exception.
        /// </summary>
        private byte[]? GetImageBytes(string? pathOrUrl)
        {
            if (string.IsNullOrWhiteSpace(pathOrUrl)) return null;

            try
            {
                if (File.Exists(pathOrUrl))
                {
                    return File.ReadAllBytes(pathOrUrl);
                }

                if (Uri.TryCreate(pathOrUrl, UriKind.Absolute, out var uriResult) && 
                    (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps))
                {
                    // GeneratePdf calls this from inside a synchronous layout lambda, so the
                    // download is waited on here. A non-success status makes GetByteArrayAsync
                    // throw, which is caught below. Each remote photo can hold up generation for
                    // as long as the client's timeout.
                    return HttpClient.GetByteArrayAsync(uriResult).GetAwaiter().GetResult();
                }
            }
            catch {}

            return null;
        }

        /// <summary>
        /// Prefers the profile the caller supplied. Only when it is null does it read
        /// technician_profile.json from the database folder, matching JSON property names
        /// regardless of case. A missing file, a read error or malformed JSON gives null. With no
        /// profile, the contractor box in the header and the name in the signature block are both
        /// left out.
        /// </summary>
        private TechnicianProfile? GetOrLoadProfile(TechnicianProfile? profile)
        {
            if (profile != null) return profile;
            try
            {
                string path = DatabasePathResolver.GetDatabaseFilePath("technician_profile.json");
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    // Deserialize also returns null when the file holds the JSON literal null,
                    // which leads to the same no-profile layout.
                    return JsonSerializer.Deserialize<TechnicianProfile>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
            }
            catch {}
            return null;
        }

        /// <summary>
        /// Lays out the whole protocol in a single page template and returns the finished PDF
        /// bytes; nothing is written to disk here. QuestPDF repeats the header and footer on every
        /// page and flows the content column over as many pages as it needs. Photos are fetched
        /// during layout, so remote photo URLs keep this call blocked on network I/O until they
        /// finish or fail.
        /// </summary>
        public byte[] GeneratePdf(Protocol protocol, TechnicianProfile? profile = null)
        {
            // Resolved once before layout, so the header box and the signature block both use the
            // same profile.
            var prof = GetOrLoadProfile(profile);

            return Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(1.5f, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    // Base text style for the whole page. Later FontSize, Bold or colour calls
                    // override only that attribute for their own element.
                    page.DefaultTextStyle(x => x.FontSize(10).FontFamily("Arial"));

                    // Nagłówek protokołu z danymi firmowymi wykonawcy
                    page.Header().Row(row =>
                    {
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text($"Protokół nr: {protocol.ProtocolNumber}").FontSize(17).Bold().FontColor(Colors.Blue.Darken2);
                            col.Item().Text($"Data badania: {protocol.CreationDate:dd.MM.yyyy}").FontSize(9);
                            // Only the exact, case-sensitive value INITIAL selects the
                            // acceptance-test label. Any other value, including null or lower-case
                            // initial, prints the periodic label.
                            col.Item().Text($"Typ badania: {(protocol.Type == "INITIAL" ? "Odbiorczy" : "Okresowy")} (PN-HD 60364-6)").FontSize(9);
                        });

                        // The contractor box appears only when a profile exists and its company
                        // name or full name is non-blank. A profile holding only NIP, address or
                        // contact data gets no box. The box has a fixed width of 200 points, and
                        // the title column takes the remaining width.
                        if (prof != null && (!string.IsNullOrWhiteSpace(prof.CompanyName) || !string.IsNullOrWhiteSpace(prof.FullName)))
                        {
                            row.ConstantItem(200).Border(1).BorderColor(Colors.Grey.Lighten2).Padding(6).Column(col =>
                            {
                                col.Item().Text("WYKONAWCA POMIARÓW:").FontSize(7).Bold().FontColor(Colors.Grey.Darken2);
                                if (!string.IsNullOrWhiteSpace(prof.CompanyName))
                                    col.Item().Text(prof.CompanyName).FontSize(9).Bold();
                                if (!string.IsNullOrWhiteSpace(prof.FullName))
                                    col.Item().Text($"Osoba badająca: {prof.FullName}").FontSize(8);
                                if (!string.IsNullOrWhiteSpace(prof.Nip))
                                    col.Item().Text($"NIP: {prof.Nip}").FontSize(8);
                                if (!string.IsNullOrWhiteSpace(prof.Address))
                                    col.Item().Text($"{prof.Address}").FontSize(8);
                                if (!string.IsNullOrWhiteSpace(prof.Phone) || !string.IsNullOrWhiteSpace(prof.Email))
                                {
                                    // Joins only the non-blank parts, so phone alone prints with
                                    // no separator, while phone and email together print as phone
                                    // • email.
                                    var contactLine = string.Join(" • ", new[] { prof.Phone, prof.Email }.Where(s => !string.IsNullOrWhiteSpace(s)));
                                    col.Item().Text(contactLine).FontSize(7).FontColor(Colors.Grey.Darken1);
                                }
                            });
                        }
                    });

                    // Everything between header and footer is one vertical column. Sections are
                    // appended in the order below, and QuestPDF breaks pages between items as
                    // space runs out.
                    page.Content().PaddingVertical(10).Column(col =>
                    {
                        // Info o obiekcie
                        col.Item().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Column(c =>
                        {
                            c.Item().Text("DANE OBIEKTU:").SemiBold();
                            c.Item().Text($"Inwestor / Właściciel: {protocol.ClientName}");
                            // Uses the client address when no separate installation place was
                            // entered; a whitespace-only place counts as absent.
                            var effectiveInstallation = !string.IsNullOrWhiteSpace(protocol.InstallationPlace) ? protocol.InstallationPlace : protocol.ClientAddress;
                            c.Item().Text($"Adres obiektu: {effectiveInstallation}");
                            c.Item().Text($"Rodzaj budynku: {protocol.BuildingType} | Szacowana ilość izb: {protocol.RoomCount}");
                        });

                        // Przyrząd pomiarowy i warunki pogodowe
                        bool hasMeter = !string.IsNullOrEmpty(protocol.MeterModel) || 
                                        !string.IsNullOrEmpty(protocol.MeterInfo);
                        // Either a temperature or a weather text is enough to show the weather
                        // side. These checks use IsNullOrEmpty rather than IsNullOrWhiteSpace, so
                        // a value of only spaces still counts as present.
                        bool hasWeather = protocol.Temperature.HasValue || !string.IsNullOrEmpty(protocol.Weather);

                        // The whole two-column table is skipped when both sides are empty. When
                        // only one side has data, both cells are still emitted so the table keeps
                        // its two columns, and the other cell is left blank.
                        if (hasWeather || hasMeter)
                        {
                            col.Item().Height(10);
                            col.Item().Border(1).BorderColor(Colors.Grey.Lighten2).Table(table =>
                            {
                                table.ColumnsDefinition(cols =>
                                {
                                    cols.RelativeColumn(1);
                                    cols.RelativeColumn(1);
                                });

                                table.Cell().Padding(5).Column(c =>
                                {
                                    if (hasMeter)
                                    {
                                        c.Item().Text("PRZYRZĄD POMIAROWY:").FontSize(8).FontColor(Colors.Grey.Darken2);
                                        // The model takes priority over the free-text meter info.
                                        // The serial is concatenated directly, so a null serial
                                        // prints as an empty "(S/N: )".
                                        var meterModel = !string.IsNullOrEmpty(protocol.MeterModel) ? protocol.MeterModel : protocol.MeterInfo;
                                        c.Item().Text(meterModel + " (S/N: " + protocol.MeterSerial + ")").Bold();
                                        if (protocol.MeterCalibrationDate.HasValue)
                                        {
                                            c.Item().Text($"Ważność świadectwa wzorcowania: {protocol.MeterCalibrationDate:dd.MM.yyyy}").FontSize(8);
                                        }
                                    }
                                });

                                table.Cell().Padding(5).Column(c =>
                                {
                                    if (hasWeather)
                                    {
                                        c.Item().Text("WARUNKI METEOROLOGICZNE:").FontSize(8).FontColor(Colors.Grey.Darken2);
                                        c.Item().Text($"Stan pogody: {protocol.Weather}");
                                        if (protocol.Temperature.HasValue)
                                        {
                                            // Humidity and pressure are shown only when a
                                            // temperature exists; a null among them interpolates
                                            // as empty text before its unit.
                                            c.Item().Text($"Temp: {protocol.Temperature}°C | Wilgotność: {protocol.Humidity}% | Ciśnienie: {protocol.Pressure} hPa");
                                        }
                                    }
                                });
                            });
                        }

                        // Pomiary techniczne w zwartej tabeli (4 kolumny dla oszczędności miejsca)
                        col.Item().Height(10);
                        // A four-column inventory grid. The left pair holds an installation item
                        // and its count; the right pair holds a meter or connection label and its
                        // value. Every row below emits exactly four cells in that order, and
                        // QuestPDF fills cells left to right. Adding or removing a single cell
                        // would shift every later value into the wrong column.
                        col.Item().Border(1).BorderColor(Colors.Grey.Lighten2).Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(2);
                                columns.RelativeColumn(1);
                                columns.RelativeColumn(2);
                                columns.RelativeColumn(2);
                            });

                            // Each header cell spans two columns, so the two titles sit over the
                            // left pair and the right pair. Table header rows repeat at the top of
                            // each page when the table is split.
                            table.Header(header =>
                            {
                                header.Cell().ColumnSpan(2).Element(HeaderStyle).Text("Instalacja Odbiorcza (Inwentaryzacja)");
                                header.Cell().ColumnSpan(2).Element(HeaderStyle).Text("Dane Licznika i Przyłącza");
                            });

                            table.Cell().Element(CellStyle).Text("Punkty świetlne (Oprawy):");
                            // Counts are printed with plain ToString and centred, so zero prints
                            // as 0, not as a placeholder.
                            table.Cell().Element(CellStyle).AlignCenter().Text(protocol.LightingPoints.ToString());
                            table.Cell().Element(CellStyle).Text("Napięcie znamionowe licznika:");
                            table.Cell().Element(CellStyle).Text(protocol.MeterVoltage);

                            table.Cell().Element(CellStyle).Text("Gniazda wtykowe 230V:");
                            table.Cell().Element(CellStyle).AlignCenter().Text(protocol.SocketPoints.ToString());
                            table.Cell().Element(CellStyle).Text("Prąd znamionowy / przeciążeniowy:");
                            table.Cell().Element(CellStyle).Text(protocol.MeterAmperage);

                            table.Cell().Element(CellStyle).Text("Gniazda wtykowe siłowe (400V):");
                            table.Cell().Element(CellStyle).AlignCenter().Text(protocol.PowerSockets.ToString());
                            table.Cell().Element(CellStyle).Text("Typ / Model licznika energii:");
                            table.Cell().Element(CellStyle).Text(protocol.MeterType ?? "---");

                            table.Cell().Element(CellStyle).Text("Moc zainstalowana całk. (kW):").Bold();
                            // ToString follows the current culture, so a fractional power value
                            // prints with that machine's decimal separator.
                            table.Cell().Element(CellStyle).AlignCenter().Text(protocol.TotalPowerKw.ToString()).Bold();
                            table.Cell().Element(CellStyle).Text("Zabezpieczenie przedlicznikowe:");
                            table.Cell().Element(CellStyle).Text(protocol.MainProtection ?? "---");

                            table.Cell().Element(CellStyle).Text("Układ sieci zasilającej:");
                            // Text fields fall back to --- when null. Only the network system
                            // value is bold in this column.
                            table.Cell().Element(CellStyle).Text(protocol.NetworkSystem ?? "---").Bold();
                            table.Cell().Element(CellStyle).Text("Przewód zasilający (Przyłącze):");
                            table.Cell().Element(CellStyle).Text(protocol.ConnectionCable ?? "---").FontSize(9);
                        });

                        // Podsekcja: Kontrola wzrokowa
                        col.Item().Height(10);
                        col.Item().Text("REZULTATY OGLĘDZIN INSTALACJI (Zgodnie z PN-HD 60364-6):").FontSize(10).SemiBold();
                        // A two-column table at a 4:1 width ratio: a long check description, then
                        // a short verdict.
                        col.Item().Border(1).BorderColor(Colors.Grey.Lighten3).Table(table =>
                        {
                            table.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(4);
                                c.RelativeColumn(1);
                            });

                            // A local helper that appends exactly two cells per call, keeping the
                            // table aligned. True prints a green positive result; false prints a
                            // red negative-or-missing result.
                            void AddCheckRow(string label, bool value)
                            {
                                table.Cell().Element(CellStyle).Text(label).FontSize(9);
                                table.Cell().Element(CellStyle).AlignCenter().Text(value ? "POZYTYWNY" : "NEGATYWNY / BRAK")
                                     .FontSize(8).Bold().FontColor(value ? Colors.Green.Darken2 : Colors.Red.Darken2);
                            }

                            // The six rows follow the fixed order of the boolean checks. These
                            // per-check flags do not feed the combined verdict below, which reads
                            // IsVisualInspectionPassed on its own.
                            AddCheckRow("Stan ochrony przed porażeniem prądem elektrycznym (osłony, obudowy, izolacja)", protocol.Check_ShockProtection);
                            AddCheckRow("Stan ochrony przeciwpożarowej (przegrody ogniowe, uszczelnienia przejść)", protocol.Check_FireProtection);
                            AddCheckRow("Prawidłowość doboru przewodów pod kątem obciążalności i oznaczania (N / PE)", protocol.Check_Conductors);
                            AddCheckRow("Stan, dobór oraz nastawy aparatów zabezpieczających i sterujących", protocol.Check_Settings);
                            AddCheckRow("Dostępność urządzeń do obsługi, eksploatacji i czytelność opisów obwodów", protocol.Check_Access);
                            AddCheckRow("Obecność wymaganych schematów, tabliczek informacyjnych i instrukcji", protocol.Check_Diagrams);
                        });

                        // Wynik ogólny oględzin
                        col.Item().Background(protocol.IsVisualInspectionPassed ? Colors.Green.Lighten5 : Colors.Red.Lighten5).Padding(5).Border(1).BorderColor(Colors.Grey.Lighten3).Row(row =>
                        {
                            row.RelativeItem().Text("OCENA ZBIORCZA STANU OGLĘDZIN:").SemiBold();
                            // Both the background colour above and this verdict text depend only
                            // on IsVisualInspectionPassed.
                            row.RelativeItem().AlignRight().Text(protocol.IsVisualInspectionPassed ? "WYNIK POZYTYWNY" : "WYNIK NEGATYWNY").Bold().FontColor(protocol.IsVisualInspectionPassed ? Colors.Green.Darken2 : Colors.Red.Darken2);
                        });

                        // --- Wyniki pomiarów ---
                        col.Item().Height(15);

                        // Each measurement section is drawn only when its list exists and holds at
                        // least one entry. The numbers 1 to 4 are fixed in the titles, so a
                        // skipped section leaves a gap; with no RCD data, for example, the
                        // sections read 1, 3, 4.
                        if (protocol.LoopImpedanceMeasurements != null && protocol.LoopImpedanceMeasurements.Any())
                        {
                            col.Item().Text("1. BADANIE SKUTECZNOŚCI OCHRONY PRZY USZKODZENIU (PĘTLA ZWARCIA):").SemiBold().FontSize(11).FontColor(Colors.Blue.Darken3);
                            col.Item().PaddingTop(4).Table(table =>
                            {
                                table.ColumnsDefinition(c =>
                                {
                                    c.RelativeColumn(2);
                                    c.RelativeColumn(3);
                                    c.RelativeColumn(2);
                                    c.RelativeColumn(1.5f);
                                    c.RelativeColumn(1.5f);
                                    c.RelativeColumn(1.5f);
                                });

                                table.Header(header =>
                                {
                                    header.Cell().Element(HeaderStyle).Text("Strefa / Pokój");
                                    header.Cell().Element(HeaderStyle).Text("Nazwa obwodu / Punkt pomiarowy");
                                    header.Cell().Element(HeaderStyle).Text("Zabezpieczenie");
                                    header.Cell().Element(HeaderStyle).Text("Zs zmierzone [Ω]");
                                    header.Cell().Element(HeaderStyle).Text("Prąd Ik [A]");
                                    header.Cell().Element(HeaderStyle).Text("Ocena");
                                });

                                foreach (var m in protocol.LoopImpedanceMeasurements)
                                {
                                    // The first room whose Id equals the measurement's RoomId
                                    // supplies the name. If no room matches, or the match has a
                                    // null Name, the general/switchboard label is used instead.
                                    var roomName = protocol.Rooms.FirstOrDefault(r => r.Id == m.RoomId)?.Name ?? "Ogólne / Rozdzielnica";
                                    table.Cell().Element(CellStyle).Text(roomName);
                                    table.Cell().Element(CellStyle).Text(m.Name).Bold();
                                    table.Cell().Element(CellStyle).Text(m.FuseType);
                                    // F2 prints two decimals in the current culture, so a measured
                                    // 0.8765 appears as 0.88.
                                    table.Cell().Element(CellStyle).AlignCenter().Text($"{m.Zs_Measured:F2}");
                                    // A null short-circuit current prints as ---; a present value
                                    // uses its default ToString.
                                    table.Cell().Element(CellStyle).AlignCenter().Text(m.ShortCircuitCurrent?.ToString() ?? "---");
                                    table.Cell().Element(CellStyle).AlignCenter().Text(m.IsPassed ? "POZ." : "NEG.").Bold().FontColor(m.IsPassed ? Colors.Green.Darken2 : Colors.Red.Darken2);
                                }
                            });
                            col.Item().Height(15);
                        }

                        if (protocol.RcdMeasurements != null && protocol.RcdMeasurements.Any())
                        {
                            col.Item().Text("2. BADANIE WYŁĄCZNIKÓW RÓŻNICOWOPRĄDOWYCH (RCD):").SemiBold().FontSize(11).FontColor(Colors.Blue.Darken3);
                            col.Item().PaddingTop(4).Table(table =>
                            {
                                table.ColumnsDefinition(c =>
                                {
                                    c.RelativeColumn(2);
                                    c.RelativeColumn(3);
                                    c.RelativeColumn(1.5f);
                                    c.RelativeColumn(1.5f);
                                    c.RelativeColumn(1.5f);
                                    c.RelativeColumn(1.5f);
                                });

                                table.Header(header =>
                                {
                                    header.Cell().Element(HeaderStyle).Text("Strefa / Pokój");
                                    header.Cell().Element(HeaderStyle).Text("Oznaczenie wyłącznika RCD");
                                    header.Cell().Element(HeaderStyle).Text("Prąd IΔn [mA]");
                                    header.Cell().Element(HeaderStyle).Text("Czas t [ms]");
                                    header.Cell().Element(HeaderStyle).Text("Prąd Ia [mA]");
                                    header.Cell().Element(HeaderStyle).Text("Ocena");
                                });

                                foreach (var m in protocol.RcdMeasurements)
                                {
                                    // Same room lookup and fallback as in the loop table.
                                    var roomName = protocol.Rooms.FirstOrDefault(r => r.Id == m.RoomId)?.Name ?? "Ogólne / Rozdzielnica";
                                    table.Cell().Element(CellStyle).Text(roomName);
                                    table.Cell().Element(CellStyle).Text(m.Name).Bold();
                                    // Each of the three RCD values falls back to --- on its own,
                                    // so a row can show a time with no currents.
                                    table.Cell().Element(CellStyle).AlignCenter().Text(m.RcdRatedCurrent?.ToString() ?? "---");
                                    table.Cell().Element(CellStyle).AlignCenter().Text(m.RcdTripTime?.ToString() ?? "---");
                                    table.Cell().Element(CellStyle).AlignCenter().Text(m.RcdTripCurrent?.ToString() ?? "---");
                                    table.Cell().Element(CellStyle).AlignCenter().Text(m.IsPassed ? "POZ." : "NEG.").Bold().FontColor(m.IsPassed ? Colors.Green.Darken2 : Colors.Red.Darken2);
                                }
                            });
                            col.Item().Height(15);
                        }

                        if (protocol.InsulationMeasurements != null && protocol.InsulationMeasurements.Any())
                        {
                            col.Item().Text("3. BADANIE REZYSTANCJI IZOLACJI OBWODÓW:").SemiBold().FontSize(11).FontColor(Colors.Blue.Darken3);
                            col.Item().PaddingTop(4).Table(table =>
                            {
                                table.ColumnsDefinition(c =>
                                {
                                    c.RelativeColumn(2);
                                    c.RelativeColumn(4);
                                    c.RelativeColumn(2);
                                    c.RelativeColumn(2);
                                    c.RelativeColumn(1.5f);
                                });

                                table.Header(header =>
                                {
                                    header.Cell().Element(HeaderStyle).Text("Strefa / Pokój");
                                    header.Cell().Element(HeaderStyle).Text("Badana gałąź / Nazwa obwodu");
                                    header.Cell().Element(HeaderStyle).Text("U probiercze [V]");
                                    header.Cell().Element(HeaderStyle).Text("R_Iso zmierzone [MΩ]");
                                    header.Cell().Element(HeaderStyle).Text("Ocena");
                                });

                                foreach (var m in protocol.InsulationMeasurements)
                                {
                                    // Same room lookup and fallback as in the other tables.
                                    var roomName = protocol.Rooms.FirstOrDefault(r => r.Id == m.RoomId)?.Name ?? "Ogólne / Rozdzielnica";
                                    table.Cell().Element(CellStyle).Text(roomName);
                                    table.Cell().Element(CellStyle).Text(m.Name).Bold();
                                    // A test voltage of 500 prints as "500 V"; a null voltage
                                    // prints as ---.
                                    table.Cell().Element(CellStyle).AlignCenter().Text(m.Voltage.HasValue ? $"{m.Voltage} V" : "---");
                                    table.Cell().Element(CellStyle).AlignCenter().Text($"{m.R_Iso_Measured:F2}");
                                    table.Cell().Element(CellStyle).AlignCenter().Text(m.IsPassed ? "POZ." : "NEG.").Bold().FontColor(m.IsPassed ? Colors.Green.Darken2 : Colors.Red.Darken2);
                                }
                            });
                            col.Item().Height(15);
                        }

                        // Grounding rows have no room column and print full positive or negative
                        // words instead of the abbreviations used in the other three tables.
                        if (protocol.GroundingMeasurements != null && protocol.GroundingMeasurements.Any())
                        {
                            col.Item().Text("4. BADANIE REZYSTANCJI UZIEMIEŃ I INSTALACJI ODGROMOWEJ:").SemiBold().FontSize(11).FontColor(Colors.Blue.Darken3);
                            col.Item().PaddingTop(4).Table(table =>
                            {
                                table.ColumnsDefinition(c =>
                                {
                                    c.RelativeColumn(5);
                                    c.RelativeColumn(2);
                                    c.RelativeColumn(2);
                                });

                                table.Header(header =>
                                {
                                    header.Cell().Element(HeaderStyle).Text("Miejsce / Punkt pomiaru uziomu (Złącze kontrolne)");
                                    header.Cell().Element(HeaderStyle).Text("Rezystancja uziomu Ra / Re [Ω]");
                                    header.Cell().Element(HeaderStyle).Text("Ocena końcowa");
                                });

                                foreach (var m in protocol.GroundingMeasurements)
                                {
                                    table.Cell().Element(CellStyle).Text(m.Name).SemiBold();
                                    // A null resistance prints as ---; otherwise it is shown with
                                    // two decimals, so 4 appears as 4.00.
                                    table.Cell().Element(CellStyle).AlignCenter().Text(m.Ra_Re_Measured.HasValue ? $"{m.Ra_Re_Measured:F2}" : "---");
                                    table.Cell().Element(CellStyle).AlignCenter().Text(m.IsPassed ? "POZYTYWNY" : "NEGATYWNY")
                                         .Bold().FontSize(9).FontColor(m.IsPassed ? Colors.Green.Darken2 : Colors.Red.Darken2);
                                }
                            });
                            col.Item().Height(15);
                        }

                        // --- Podsumowanie / Konkluzja i Uwagi ---
                        var lps = protocol.LoopImpedanceMeasurements ?? new List<MeasurementLoopImpedance>();
                        // Null lists are replaced by empty ones so the verdict below can treat all
                        // four categories alike.
                        var rcds = protocol.RcdMeasurements ?? new List<MeasurementRCD>();
                        var ins = protocol.InsulationMeasurements ?? new List<MeasurementInsulation>();
                        var grounds = protocol.GroundingMeasurements ?? new List<MeasurementGrounding>();

                        // All returns true for an empty list, so a missing category never fails
                        // the verdict on its own. Only hasMeasurements stops a protocol with no
                        // measurements at all from passing.
                        bool globalLoops = lps.All(x => x.IsPassed);
                        bool globalRcds = rcds.All(x => x.IsPassed);
                        bool globalIns = ins.All(x => x.IsPassed);
                        bool globalGrounds = grounds.All(x => x.IsPassed);
                        bool hasMeasurements = lps.Any() || rcds.Any() || ins.Any() || grounds.Any();

                        // Positive only when every measurement in every category passed, at least
                        // one measurement exists and the visual inspection passed. Example: three
                        // good loops, one failed RCD and a passed inspection give false, which
                        // switches both the default remarks text and the final statement to their
                        // negative forms.
                        bool globalSuccess = globalLoops && globalRcds && globalIns && globalGrounds && hasMeasurements && protocol.IsVisualInspectionPassed;

                        col.Item().Text("UWAGI, STWIERDZONE USTERKI I ZALECENIA:").FontSize(10).SemiBold();
                        // Only a null Remarks gets the default "no remarks" text, and it calls the
                        // installation correctly done only under the positive verdict. An empty string
                        // leaves the box empty, and MinHeight keeps it visible.
                        col.Item().Border(1).BorderColor(Colors.Grey.Lighten2).Background(Colors.Grey.Lighten5).Padding(5).MinHeight(30)
                             .Text(protocol.Remarks ?? (globalSuccess ? "Brak uwag. Instalacja wykonana prawidłowo." : "Brak uwag.")).FontSize(10);

                        col.Item().Height(10);

                        // Konkluzja końcowa
                        col.Item().Background(globalSuccess ? Colors.Green.Lighten5 : Colors.Red.Lighten5)
                             .Padding(10)
                             .Border(1).BorderColor(globalSuccess ? Colors.Green.Lighten2 : Colors.Red.Lighten2)
                             .Text(text =>
                             {
                                 text.Span("ORZECZENIE KOŃCOWE POMIAROWCA: ").Bold();
                                 // The wording and both colours switch together on globalSuccess.
                                 // There is no third, conditional outcome.
                                 text.Span(globalSuccess ? "Na podstawie wyników oględzin i pomiarów stwierdza się, że instalacja elektryczna nadaje się do bezpiecznej eksploatacji." : "Z powodu stwierdzonych uchybień instalacja elektryczna NIE nadaje się do dalszej bezpiecznej eksploatacji.")
                                          .Bold().FontColor(globalSuccess ? Colors.Green.Darken3 : Colors.Red.Darken3);
                             });

                        // Podpisy wykonawcy i osoby zatwierdzającej
                        col.Item().Height(1.2f, Unit.Centimetre);
                        // Two signature columns separated by a fixed 1 cm gap: the technician who
                        // took the measurements on the left, the approving supervisor on the
                        // right.
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text("Pomiary wykonał (Wykonawca):").SemiBold().FontSize(9);
                                // The name line is added only when the resolved profile exists and
                                // has a non-blank full name; the null-conditional covers a missing
                                // profile.
                                if (!string.IsNullOrWhiteSpace(prof?.FullName))
                                    c.Item().Text(prof.FullName).Bold().FontSize(8);
                                c.Item().Height(0.8f, Unit.Centimetre);
                                c.Item().Text("..................................................").FontColor(Colors.Grey.Medium);
                                // The permission numbers are concatenated directly, so a null
                                // number leaves only the label.
                                c.Item().Text("Podpis oraz Nr uprawnień (E): " + protocol.PermissionNumber_E).FontSize(8);
                            });
                            row.ConstantItem(1, Unit.Centimetre);
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text("Protokół sprawdził i zatwierdził (Dozór):").SemiBold().FontSize(9);
                                c.Item().Height(1.0f, Unit.Centimetre);
                                c.Item().Text("..................................................").FontColor(Colors.Grey.Medium);
                                c.Item().Text("Podpis oraz Nr uprawnień (D): " + protocol.PermissionNumber_D).FontSize(8);
                            });
                        });

                        // =================================================================================
                        // --- DOKUMENTACJA FOTOGRAFICZNA ---
                        // =================================================================================
                        var photoList = new List<(string Category, string Path, string ItemName)>();

                        // Photos are gathered in a fixed order: loop, RCD, insulation, then
                        // grounding, and within each category by measurement order. That is also
                        // their reading order in the grid. Only entries with a non-empty PhotoUrl
                        // are collected.
                        if (protocol.LoopImpedanceMeasurements != null)
                        {
                            foreach (var m in protocol.LoopImpedanceMeasurements.Where(m => !string.IsNullOrEmpty(m.PhotoUrl)))
                            {
                                photoList.Add(("PĘTLA ZWARCIA", m.PhotoUrl!, $"{m.Name} ({m.FuseType})"));
                            }
                        }

                        if (protocol.RcdMeasurements != null)
                        {
                            foreach (var m in protocol.RcdMeasurements.Where(m => !string.IsNullOrEmpty(m.PhotoUrl)))
                            {
                                // The caption suffix is built from raw values, so a null rated
                                // current gives "(mA)".
                                photoList.Add(("WYŁĄCZNIK RCD", m.PhotoUrl!, $"{m.Name} ({m.RcdRatedCurrent}mA)"));
                            }
                        }

                        if (protocol.InsulationMeasurements != null)
                        {
                            foreach (var m in protocol.InsulationMeasurements.Where(m => !string.IsNullOrEmpty(m.PhotoUrl)))
                            {
                                // A 500 V insulation test is captioned as its name followed by
                                // (500V).
                                photoList.Add(("REZYSTANCJA IZOLACJI", m.PhotoUrl!, $"{m.Name} ({m.Voltage}V)"));
                            }
                        }

                        if (protocol.GroundingMeasurements != null)
                        {
                            foreach (var m in protocol.GroundingMeasurements.Where(m => !string.IsNullOrEmpty(m.PhotoUrl)))
                            {
                                // Grounding captions carry no suffix, and a null name leaves only
                                // the category tag.
                                photoList.Add(("ODGROMÓWKA / UZIOM", m.PhotoUrl!, m.Name ?? ""));
                            }
                        }

                        // The appendix starts on a new page whenever at least one photo reference
                        // exists. Whether each image actually loads is decided later, per cell.
                        if (photoList.Any())
                        {
                            col.Item().PageBreak();
                            col.Item().Text("PEŁNA DOKUMENTACJA FOTOGRAFICZNA Z OBIEKTU").FontSize(14).SemiBold().FontColor(Colors.Blue.Darken2);
                            col.Item().Height(10);

                            col.Item().Grid(grid =>
                            {
                                grid.Spacing(12);
                                // Two columns with each photo taking one slot, so photos pair up
                                // side by side and an odd count leaves the last one alone on its
                                // row.
                                grid.Columns(2);

                                foreach (var photo in photoList)
                                {
                                    grid.Item(1).Column(c =>
                                    {
                                        // Loaded inside the cell's layout lambda, one call per
                                        // photo. A path that appears twice is read or downloaded
                                        // twice.
                                        var imgBytes = GetImageBytes(photo.Path);
                                        if (imgBytes != null)
                                        {
                                            // FitArea scales the image into the fixed 170-point
                                            // box and keeps its aspect ratio.
                                            c.Item().Height(170).Image(imgBytes).FitArea();
                                        }
                                        else
                                        {
                                            // Every null result from GetImageBytes gives this same
                                            // placeholder at the same height as a photo, so the
                                            // grid rows stay even.
                                            c.Item().Height(170).Background(Colors.Grey.Lighten3).AlignCenter().AlignMiddle().Text("Błąd ładowania pliku");
                                        }
                                        // The caption under each cell combines the category tag
                                        // and the item name, for example [WYŁĄCZNIK RCD] followed
                                        // by the RCD name and its rated current.
                                        c.Item().PaddingTop(4).Text($"[{photo.Category}] {photo.ItemName}").FontSize(8).AlignCenter().FontColor(Colors.Grey.Darken2);
                                    });
                                }
                            });
                        }
                    });

                    // QuestPDF fills in the current page and total page count at render time, so
                    // page 2 of 3 reads "Strona 2 z 3".
                    page.Footer().AlignCenter().Text(x =>
                    {
                        x.Span("Wygenerowano automatycznie w systemie IxdaNo | Strona ");
                        x.CurrentPageNumber();
                        x.Span(" z ");
                        x.TotalPages();
                    });
                });
            }).GeneratePdf();
        }

        /// <summary>
        /// Header cell style shared by every table, passed as a method group to Element. Changing
        /// it restyles all table headers at once.
        /// </summary>
        private static IContainer HeaderStyle(IContainer container)
        {
            return container
                .Background(Colors.Grey.Lighten3)
                .Padding(4)
                .BorderBottom(1)
                .BorderColor(Colors.Black)
                .AlignMiddle()
                .AlignCenter();
        }

        /// <summary>
        /// Body cell style for all tables: a faint bottom rule, 4-point padding and vertical
        /// centring. Horizontal alignment is left to each call site, for example AlignCenter on
        /// numeric cells.
        /// </summary>
        private static IContainer CellStyle(IContainer container)
        {
            return container
                .BorderBottom(1)
                .BorderColor(Colors.Grey.Lighten4)
                .Padding(4)
                .AlignMiddle();
        }

        /// <summary>
        /// Saves to the custom folder, or to IxdaNo_Protokoly under My Documents when the custom
        /// path is blank. Returns the full path of the written file.
        /// </summary>
        public async Task<string> SavePdfToFileAsync(Protocol protocol, TechnicianProfile? profile = null, string? customFolderPath = null)
        {
            string? folder = customFolderPath;
            if (string.IsNullOrWhiteSpace(folder))
            {
                // SpecialFolderOption.Create makes the Documents folder if it is missing; the
                // fixed subfolder name is then appended.
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create), "IxdaNo_Protokoly");
            }

            // CreateDirectory also creates any missing parent folders, so a nested custom path
            // works. A path that cannot be created throws to the caller.
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Splits on every character that is invalid in a file name, drops the empty pieces and
            // rejoins them with underscores. For example, 7/A becomes 7_A and A//B becomes A_B.
            string safeProtocolNum = string.Join("_", protocol.ProtocolNumber.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
            // Reached when the number is empty or made only of invalid characters; the protocol Id
            // is used instead.
            if (string.IsNullOrWhiteSpace(safeProtocolNum))
            {
                safeProtocolNum = protocol.Id.ToString();
            }

            // A local time stamp down to the second separates repeated exports of one protocol.
            // Two saves of the same protocol within the same second produce the same name, and the
            // later write replaces the file.
            string safeDate = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string fileName = $"Protokol_{safeProtocolNum}_{safeDate}.pdf";
            string fullPath = Path.Combine(folder, fileName);

            // Generation is synchronous and runs on the calling thread, including any photo
            // downloads; only the file write is awaited.
            byte[] pdfBytes = GeneratePdf(protocol, profile);
            await File.WriteAllBytesAsync(fullPath, pdfBytes);
            return fullPath;
        }

        /// <summary>
        /// Passes the path to the operating system shell so the default PDF viewer opens it;
        /// UseShellExecute is needed to open a document rather than start an executable. A path
        /// that does not exist is skipped with no error.
        /// </summary>
        public void OpenPdf(string filePath)
        {
            if (File.Exists(filePath))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true
                });
            }
        }
    }
}
