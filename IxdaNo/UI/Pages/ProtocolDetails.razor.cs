/*
 * Code-behind for a Blazor page that shows one inspection protocol, loaded from the local
 * repository by the route Id. The user can edit its header, pick a measuring instrument, add
 * rooms, and record, edit, delete or import loop-impedance, RCD, insulation and grounding
 * measurements. Each measurement type has its own form object and edit flag: a StartEdit method
 * copies a saved item into the form, the change handlers rerun ElectricalNormValidator as values
 * are typed, and a Save method either updates or adds, then rebuilds the form for the next entry.
 * Most changes end with LoadData, which refetches the protocol so the lists and counters show what
 * the repository now holds. Instruments are loaded before the protocol because LoadData uses that
 * list to fill a missing instrument from the technician profile.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using IxdaNo.Shared;
using IxdaNo.Data.Local.Repositories;
using IxdaNo.Data.Local.Services;

namespace IxdaNo.UI.Pages
{
    [Route("/protocols/{Id:int}")]
    public partial class ProtocolDetails : ComponentBase
    {
        [Inject] private NavigationManager NavManager { get; set; } = null!;
        [Inject] private IDialogService DialogService { get; set; } = null!;
        [Inject] private ISnackbar Snackbar { get; set; } = null!;
        [Inject] private ICsvExportService CsvExportService { get; set; } = null!;
        [Inject] private IPdfService PdfService { get; set; } = null!;
        [Inject] private ITechnicianProfileService ProfileService { get; set; } = null!;
        [Inject] private IInstrumentRepository InstrumentRepo { get; set; } = null!;
        [Inject] private IProtocolRepository ProtocolRepo { get; set; } = null!;

        /// <summary>
        /// Route parameter taken from "/protocols/{Id:int}". The int constraint means non-numeric
        /// paths never reach this page, but an unknown number still does, and LoadData handles that
        /// case.
        /// </summary>
        [Parameter] public int Id { get; set; }

        /// <summary>
        /// Stays null until LoadData finds the protocol, and stays null if it is not found. Methods
        /// that can run before loading check for null, while the Save methods assume it is set.
        /// </summary>
        private IxdaNo.Shared.Protocol? protocol;
        /// <summary>
        /// Bound to the date picker separately from the protocol. It reaches protocol.NextExamDate
        /// only when UpdateHeader copies it back, so an unsaved pick is lost on the next LoadData.
        /// </summary>
        private DateTime? nextExamDate;

        // Formularze edycyjne / nowe pomiary
        private MeasurementLoopImpedance newLoop = new() { IsPassed = true };
        private MeasurementRCD newRcd = new() { IsPassed = true };
        /// <summary>
        /// The 500 voltage default here is the same one SaveInsulation uses when it resets the form
        /// after an edit. It is also the fallback when a saved entry had no voltage.
        /// </summary>
        private MeasurementInsulation newInsulation = new() { IsPassed = true, Voltage = 500 };
        private MeasurementGrounding newGrounding = new() { IsPassed = true };

        // Edit Modes
        private bool isEditingLoop = false;
        /// <summary>
        /// Each flag switches its Save method from Add to Update. The flag is cleared only by a
        /// successful save of that type, so a started edit stays active until then.
        /// </summary>
        private bool isEditingRcd = false;
        private bool isEditingInsulation = false;
        private bool isEditingGrounding = false;

        /// <summary>
        /// Filled once in OnInitializedAsync. LoadData and OnInstrumentChanged look instruments up
        /// here rather than in the repository, so instruments added while the page is open are not
        /// seen until it reloads.
        /// </summary>
        private List<Instrument> myInstruments = new();

        // Lista dostępnych zabezpieczeń
        private List<string> AvailableFuses = new()
        {
            "B6",
            "B10 (Ośw.)",
            "B16 (Gniazda)",
            "B20",
            "B25",
            "B32",
            "C10",
            "C16 (Siła)",
            "C20",
            "C25",
            "C32",
            "Rozłącznik FR",
            "Bezpiecznik gG 16A"
        };

        // ============================================================
        // LIVE KALKULACJE PRZY PISANIU
        // ============================================================

        private int TotalMeasurementsCount =>
            (protocol?.LoopImpedanceMeasurements?.Count ?? 0) +
            (protocol?.RcdMeasurements?.Count ?? 0) +
            (protocol?.InsulationMeasurements?.Count ?? 0) +
            (protocol?.GroundingMeasurements?.Count ?? 0);

        /// <summary>
        /// Sums IsPassed items across the four lists, treating a missing list as zero. For example,
        /// with 3 loops of which 2 pass and 2 RCDs of which both pass, the result is 4 out of a
        /// total of 5.
        /// </summary>
        private int PassedMeasurementsCount =>
            (protocol?.LoopImpedanceMeasurements?.Count(x => x.IsPassed) ?? 0) +
            (protocol?.RcdMeasurements?.Count(x => x.IsPassed) ?? 0) +
            (protocol?.InsulationMeasurements?.Count(x => x.IsPassed) ?? 0) +
            (protocol?.GroundingMeasurements?.Count(x => x.IsPassed) ?? 0);

        /// <summary>
        /// Derived rather than counted, so anything not marked passed counts as failed. With the
        /// figures above, 5 - 4 gives 1.
        /// </summary>
        private int FailedMeasurementsCount => TotalMeasurementsCount - PassedMeasurementsCount;

        protected override async Task OnInitializedAsync()
        {
            // Order matters: LoadData matches the profile's default instrument against
            // myInstruments, which is empty until this call has finished.
            await LoadInstruments();
            await LoadData();
        }

        // ============================================================
        // ZARZĄDZANIE ŁADOWANIEM
        // ============================================================

        private async Task LoadData()
        {
            // Reloaded after every save, delete and import, so this replaces the whole protocol
            // object that the page holds, including its measurement lists.
            protocol = await ProtocolRepo.GetByIdAsync(Id);
            if (protocol == null)
            {
                // When the Id is not found, the page shows an error and navigates back to the
                // list, leaving protocol null.
                Snackbar.Add("Nie znaleziono protokołu w bazie lokalnej.", Severity.Error);
                NavManager.NavigateTo("/protocols");
                return;
            }
            // When no next exam date is stored, the picker is prefilled with a date five years
            // after the creation date. Nothing is saved until UpdateHeader runs.
            nextExamDate = protocol.NextExamDate ?? protocol.CreationDate.AddYears(5);

            // AUTOMATYCZNE WCZYTYWANIE NUMERÓW UPRAWNIEŃ I URZĄDZENIA Z PROFILU!
            if (string.IsNullOrWhiteSpace(protocol.PermissionNumber_E) ||
                string.IsNullOrWhiteSpace(protocol.PermissionNumber_D) ||
                protocol.InstrumentId == null)
            {
                try
                {
                    // The profile is read only when at least one of the two permission numbers or
                    // the instrument is missing. Any exception here is swallowed, so the protocol
                    // keeps whatever values it was loaded with.
                    var profile = await ProfileService.GetProfileAsync();

                    // Each field is filled only if it is blank on the protocol and present in the
                    // profile, so values already stored on the protocol are never overwritten.
                    if (string.IsNullOrWhiteSpace(protocol.PermissionNumber_E) && !string.IsNullOrWhiteSpace(profile.PermissionNumber_E))
                    {
                        protocol.PermissionNumber_E = profile.PermissionNumber_E;
                    }
                    if (string.IsNullOrWhiteSpace(protocol.PermissionNumber_D) && !string.IsNullOrWhiteSpace(profile.PermissionNumber_D))
                    {
                        protocol.PermissionNumber_D = profile.PermissionNumber_D;
                    }

                    if (protocol.InstrumentId == null && !string.IsNullOrWhiteSpace(profile.DefaultInstrumentModel))
                    {
                        // The model must match after trimming, ignoring case. The serial number is
                        // checked only when the profile has one, so with a blank profile serial
                        // the first instrument of that model is taken.
                        var matchedInstrument = myInstruments.FirstOrDefault(i =>
                            i.Model.Equals(profile.DefaultInstrumentModel.Trim(), StringComparison.OrdinalIgnoreCase) &&
                            (string.IsNullOrWhiteSpace(profile.DefaultInstrumentSerial) || i.SerialNumber.Equals(profile.DefaultInstrumentSerial.Trim(), StringComparison.OrdinalIgnoreCase)));

                        if (matchedInstrument != null)
                        {
                            // These values are copied onto the protocol in memory only. They are
                            // persisted the next time UpdateHeader saves the protocol.
                            protocol.InstrumentId = matchedInstrument.Id;
                            protocol.InstrumentSyncId = matchedInstrument.SyncId;
                            protocol.MeterModel = matchedInstrument.Model;
                            protocol.MeterSerial = matchedInstrument.SerialNumber;
                            protocol.MeterCalibrationDate = matchedInstrument.ValidationDate;
                        }
                    }
                }
                catch { }
            }

            // Requests a re-render, because the permission and instrument fields were changed on
            // the existing object after it was loaded.
            StateHasChanged();
        }

        // ============================================================
        // EDYCJA POMIARÓW
        // ============================================================

        private void StartEditLoop(MeasurementLoopImpedance item)
        {
            // Builds a new object from the saved item's fields, so typing in the form does not
            // change the row shown in the list until the save and reload. Keeping Id and SyncId
            // lets UpdateLoopImpedanceAsync target the same record.
            newLoop = new MeasurementLoopImpedance
            {
                Id = item.Id,
                SyncId = item.SyncId,
                ProtocolId = item.ProtocolId,
                ProtocolSyncId = item.ProtocolSyncId,
                RoomId = item.RoomId,
                RoomSyncId = item.RoomSyncId,
                Name = item.Name,
                FuseType = item.FuseType,
                Zs_Measured = item.Zs_Measured,
                ShortCircuitCurrent = item.ShortCircuitCurrent,
                IsPassed = item.IsPassed,
                PhotoUrl = item.PhotoUrl
            };
            // Makes the next SaveLoopImpedance call update this record instead of adding a new
            // one.
            isEditingLoop = true;
        }

        private void StartEditRcd(MeasurementRCD item)
        {
            // Same copy pattern as StartEditLoop, carrying the RCD-specific rated current, trip
            // time and trip current.
            newRcd = new MeasurementRCD
            {
                Id = item.Id,
                SyncId = item.SyncId,
                ProtocolId = item.ProtocolId,
                ProtocolSyncId = item.ProtocolSyncId,
                RoomId = item.RoomId,
                RoomSyncId = item.RoomSyncId,
                Name = item.Name,
                RcdRatedCurrent = item.RcdRatedCurrent,
                RcdTripTime = item.RcdTripTime,
                RcdTripCurrent = item.RcdTripCurrent,
                IsPassed = item.IsPassed,
                PhotoUrl = item.PhotoUrl
            };
            isEditingRcd = true;
        }

        private void StartEditInsulation(MeasurementInsulation item)
        {
            // Same copy pattern, carrying Voltage so an insulation test keeps the voltage it was
            // made at.
            newInsulation = new MeasurementInsulation
            {
                Id = item.Id,
                SyncId = item.SyncId,
                ProtocolId = item.ProtocolId,
                ProtocolSyncId = item.ProtocolSyncId,
                RoomId = item.RoomId,
                RoomSyncId = item.RoomSyncId,
                Name = item.Name,
                Voltage = item.Voltage,
                R_Iso_Measured = item.R_Iso_Measured,
                IsPassed = item.IsPassed,
                PhotoUrl = item.PhotoUrl
            };
            isEditingInsulation = true;
        }

        private void StartEditGrounding(MeasurementGrounding item)
        {
            // Same copy pattern. Only the fields listed here are carried into the grounding form.
            newGrounding = new MeasurementGrounding
            {
                Id = item.Id,
                SyncId = item.SyncId,
                ProtocolId = item.ProtocolId,
                ProtocolSyncId = item.ProtocolSyncId,
                Name = item.Name,
                Ra_Re_Measured = item.Ra_Re_Measured,
                IsPassed = item.IsPassed,
                PhotoUrl = item.PhotoUrl
            };
            // Makes the next SaveGrounding call update this record.
            isEditingGrounding = true;
        }

        // ============================================================
        // AUTOMATYCZNE WYLICZENIA PARAMETRÓW (LIVE EVALUATION)
        // ============================================================

        private void OnLoopFuseTypeChanged(string fuseType)
        {
            // The validator runs only once a positive Zs has been entered, so choosing a fuse on
            // an empty form does not judge a zero reading.
            newLoop.FuseType = fuseType;
            if (newLoop.Zs_Measured > 0)
            {
                ElectricalNormValidator.EvaluateLoopImpedance(newLoop);
            }
        }

        private void OnLoopZsChanged(double zs)
        {
            newLoop.Zs_Measured = zs;
            // Every Zs change reruns the evaluation, including zero, so IsPassed and the derived
            // fields follow the typed value.
            ElectricalNormValidator.EvaluateLoopImpedance(newLoop);
        }

        private void OnRcdRatedCurrentChanged(int? value)
        {
            newRcd.RcdRatedCurrent = value;
            // All three RCD handlers store the value and rerun EvaluateRcd on the whole form, so
            // the verdict always reflects the latest combination of rated current, trip time and
            // trip current.
            ElectricalNormValidator.EvaluateRcd(newRcd);
        }

        private void OnRcdTripTimeChanged(double? value)
        {
            newRcd.RcdTripTime = value;
            ElectricalNormValidator.EvaluateRcd(newRcd);
        }

        private void OnRcdTripCurrentChanged(double? value)
        {
            newRcd.RcdTripCurrent = value;
            ElectricalNormValidator.EvaluateRcd(newRcd);
        }

        private void OnInsulationVoltageChanged(double? value)
        {
            newInsulation.Voltage = value;
            // As with the fuse type, a voltage change is evaluated only once a positive resistance
            // has been entered.
            if (newInsulation.R_Iso_Measured > 0)
            {
                ElectricalNormValidator.EvaluateInsulation(newInsulation);
            }
        }

        private void OnInsulationResistanceChanged(double value)
        {
            newInsulation.R_Iso_Measured = value;
            // Resistance changes always rerun the insulation evaluation against the current
            // Voltage.
            ElectricalNormValidator.EvaluateInsulation(newInsulation);
        }

        private void OnGroundingResistanceChanged(double? value)
        {
            newGrounding.Ra_Re_Measured = value;
            // Stores the value, which may be null, and reruns EvaluateGrounding on the form.
            ElectricalNormValidator.EvaluateGrounding(newGrounding);
        }

        // ============================================================
        // AUTOINKREMENT NAZW OBWODÓW
        // ============================================================

        private string AutoIncrementName(string? current)
        {
            // The result is used by each Save method as the Name prefilled into the next new form.
            return CircuitNamingHelper.AutoIncrementName(current);
        }

        // ============================================================
        // OBSŁUGA KLAWISZA ENTER (wygodne dodawanie po 1 kliknięciu)
        // ============================================================

        private async Task HandleLoopKeyDown(KeyboardEventArgs e)
        {
            // Lets Enter in a form field submit that form, following the same path as clicking
            // save.
            if (e.Key == "Enter") await SaveLoopImpedance();
        }

        private async Task HandleRcdKeyDown(KeyboardEventArgs e)
        {
            if (e.Key == "Enter") await SaveRcd();
        }

        private async Task HandleInsulationKeyDown(KeyboardEventArgs e)
        {
            if (e.Key == "Enter") await SaveInsulation();
        }

        private async Task HandleGroundingKeyDown(KeyboardEventArgs e)
        {
            if (e.Key == "Enter") await SaveGrounding();
        }

        // ============================================================
        // ZAPIS POMIARÓW (POJEDYNCZE KLIKNIĘCIE + BŁYSKAWICZNE PRZYGOTOWANIE ISTOTNYCH PÓL)
        // ============================================================

        private async Task SaveLoopImpedance()
        {
            // A blank or whitespace name stops the save with a warning. This check is the only one
            // the Save methods make before writing.
            if (string.IsNullOrWhiteSpace(newLoop.Name))
            {
                Snackbar.Add("Wpisz nazwę obwodu!", Severity.Warning);
                return;
            }

            // Links the measurement to the current protocol by both local Id and SyncId. This also
            // applies to edits and to entries prefilled from the previous form.
            newLoop.ProtocolId = protocol!.Id;
            newLoop.ProtocolSyncId = protocol.SyncId;
            
            // Zapewnienie przeliczenia prądu zwarcia przed zapisem
            newLoop.ShortCircuitCurrent = ElectricalNormValidator.CalculateShortCircuitCurrent(newLoop.Zs_Measured);

            // Name, fuse and room are captured before the branch, because both branches replace
            // newLoop.
            string nextName = AutoIncrementName(newLoop.Name);
            string lastFuse = newLoop.FuseType;
            int? lastRoom = newLoop.RoomId;

            if (isEditingLoop)
            {
                await ProtocolRepo.UpdateLoopImpedanceAsync(newLoop);
                isEditingLoop = false;
                // After an edit, the form goes back to an empty default instead of carrying values
                // over.
                newLoop = new MeasurementLoopImpedance { IsPassed = true };
            }
            else
            {
                // After an add, the next form keeps the fuse and room and gets the incremented
                // name, so a series of circuits can be entered with only the Zs changing.
                await ProtocolRepo.AddLoopImpedanceAsync(newLoop);
                
                newLoop = new MeasurementLoopImpedance
                {
                    Name = nextName,
                    FuseType = lastFuse,
                    RoomId = lastRoom,
                    IsPassed = true,
                    Zs_Measured = 0
                };

                // Natychmiastowe przeliczenie pola po dodaniu pomiaru
                if (!string.IsNullOrEmpty(newLoop.FuseType))
                {
                    // Runs the evaluation once on the prefilled form so its derived fields match
                    // the carried-over fuse type.
                    ElectricalNormValidator.EvaluateLoopImpedance(newLoop);
                }
            }

            // Refetches the protocol so the new or updated row and the pass/fail counters appear.
            await LoadData();
            Snackbar.Add("Zapisano pętlę zwarcia!", Severity.Success);
        }

        private async Task SaveRcd()
        {
            if (string.IsNullOrWhiteSpace(newRcd.Name))
            {
                Snackbar.Add("Podaj nazwę zabezpieczenia RCD!", Severity.Warning);
                return;
            }

            newRcd.ProtocolId = protocol!.Id;
            newRcd.ProtocolSyncId = protocol.SyncId;

            string nextName = AutoIncrementName(newRcd.Name);
            int? lastRoom = newRcd.RoomId;
            // The rated current carries over to the next RCD form. When the saved entry had none,
            // the next form gets 30.
            int lastRated = newRcd.RcdRatedCurrent ?? 30;

            if (isEditingRcd)
            {
                // After an update the form is reset without the carried values, and the RCD edit
                // mode ends.
                await ProtocolRepo.UpdateRcdAsync(newRcd);
                isEditingRcd = false;
                newRcd = new MeasurementRCD { IsPassed = true };
            }
            else
            {
                await ProtocolRepo.AddRcdAsync(newRcd);
                newRcd = new MeasurementRCD
                {
                    Name = nextName,
                    RoomId = lastRoom,
                    RcdRatedCurrent = lastRated,
                    IsPassed = true
                };
            }

            await LoadData();
            Snackbar.Add("Zapisano parametry RCD!", Severity.Success);
        }

        private async Task SaveInsulation()
        {
            if (string.IsNullOrWhiteSpace(newInsulation.Name))
            {
                Snackbar.Add("Wpisz nazwę badanego obwodu izolacji!", Severity.Warning);
                return;
            }

            newInsulation.ProtocolId = protocol!.Id;
            newInsulation.ProtocolSyncId = protocol.SyncId;

            string nextName = AutoIncrementName(newInsulation.Name);
            int? lastRoom = newInsulation.RoomId;
            // The test voltage carries over. When it was null, the next form falls back to 500,
            // the same as the field default.
            double lastVoltage = newInsulation.Voltage ?? 500;

            if (isEditingInsulation)
            {
                await ProtocolRepo.UpdateInsulationAsync(newInsulation);
                isEditingInsulation = false;
                newInsulation = new MeasurementInsulation { IsPassed = true, Voltage = 500 };
            }
            else
            {
                await ProtocolRepo.AddInsulationAsync(newInsulation);
                // R_Iso_Measured is reset to 0, so OnInsulationVoltageChanged will not evaluate
                // the new form until a resistance is typed.
                newInsulation = new MeasurementInsulation
                {
                    Name = nextName,
                    RoomId = lastRoom,
                    Voltage = lastVoltage,
                    IsPassed = true,
                    R_Iso_Measured = 0
                };
            }

            await LoadData();
            Snackbar.Add("Zapisano badanie izolacji!", Severity.Success);
        }

        private async Task SaveGrounding()
        {
            if (string.IsNullOrWhiteSpace(newGrounding.Name))
            {
                Snackbar.Add("Podaj miejsce pomiaru uziomu!", Severity.Warning);
                return;
            }

            newGrounding.ProtocolId = protocol!.Id;
            newGrounding.ProtocolSyncId = protocol.SyncId;

            // Grounding has no room or other value to carry over, so only the incremented name is
            // kept for the next entry.
            string nextName = AutoIncrementName(newGrounding.Name);

            if (isEditingGrounding)
            {
                await ProtocolRepo.UpdateGroundingAsync(newGrounding);
                isEditingGrounding = false;
                newGrounding = new MeasurementGrounding { IsPassed = true };
            }
            else
            {
                await ProtocolRepo.AddGroundingAsync(newGrounding);
                // Unlike the other types, the next grounding form carries nothing but the name and
                // the default IsPassed.
                newGrounding = new MeasurementGrounding
                {
                    Name = nextName,
                    IsPassed = true
                };
            }

            await LoadData();
            Snackbar.Add("Zapisano pomiar uziemienia!", Severity.Success);
        }

        /// <summary>
        /// Shared delete path for all measurement types. The endpoint string chooses the repository
        /// method, and the record is removed only when the user confirms.
        /// </summary>
        private async Task DeleteMeasurementEntity(string endpoint, int id)
        {
            bool? confirm = await DialogService.ShowMessageBox(
                "Usuń rekord", "Czy na pewno chcesz bezpowrotnie usunąć ten pomiar?",
                yesText: "Tak", cancelText: "Nie");

            // ShowMessageBox returns null when the box is dismissed without a button, so only an
            // explicit "Tak" counts as confirmation.
            if (confirm == true)
            {
                switch (endpoint)
                {
                    case "loop-impedance":
                        await ProtocolRepo.DeleteLoopImpedanceAsync(id);
                        break;
                    case "rcd":
                        await ProtocolRepo.DeleteRcdAsync(id);
                        break;
                    case "insulation":
                        await ProtocolRepo.DeleteInsulationAsync(id);
                        break;
                    case "grounding":
                        await ProtocolRepo.DeleteGroundingAsync(id);
                        break;
                }
                // The reload removes the deleted row from the lists and updates the counters.
                await LoadData();
                Snackbar.Add("Usunięto pomiar.", Severity.Success);
            }
        }

        /// <summary>
        /// Thin wrapper so markup can delete a grounding row by id alone.
        /// </summary>
        private async Task DeleteGrounding(int id) => await DeleteMeasurementEntity("grounding", id);

        // ============================================================
        // NAGŁÓWEK, PRZYRZĄD, POMIESZCZENIA I KONTROLA WZROKOWA
        // ============================================================

        private async Task UpdateHeader()
        {
            if (protocol == null) return;
            // Copies the separately bound exam date back before saving, so the header save also
            // persists it.
            protocol.NextExamDate = nextExamDate;
            // Saves the whole protocol object, including in-memory changes such as the instrument
            // and profile fields set by LoadData or OnInstrumentChanged.
            await ProtocolRepo.UpdateAsync(protocol);
            Snackbar.Add("Zaktualizowano dane techniczne.", Severity.Success);
            // The reload runs after the snackbar and replaces the protocol with the stored copy.
            await LoadData();
        }

        private void OnInstrumentChanged()
        {
            if (protocol == null) return;

            // Runs after the instrument selection has already written InstrumentId. This method
            // only copies the matching instrument's details and does not save.
            if (protocol.InstrumentId.HasValue)
            {
                var matchedInstrument = myInstruments.FirstOrDefault(i => i.Id == protocol.InstrumentId);
                if (matchedInstrument != null)
                {
                    protocol.InstrumentSyncId = matchedInstrument.SyncId;
                    protocol.MeterModel = matchedInstrument.Model;
                    protocol.MeterSerial = matchedInstrument.SerialNumber;
                    protocol.MeterCalibrationDate = matchedInstrument.ValidationDate;

                    // Wsteczna kompatybilność na wypadek starych formatów PDF
                    protocol.MeterInfo = $"{matchedInstrument.Model} ({matchedInstrument.SerialNumber})";
                }
            }
            else
            {
                protocol.InstrumentSyncId = null;
            }
        }

        private async Task OpenAddRoomDialog()
        {
            if (protocol == null) return;

            // PromptDialog receives ContentText as its prompt, and its result is read back as a
            // string.
            var parameters = new DialogParameters
            {
                ["ContentText"] = "Podaj nazwę nowego pomieszczenia (np. Kotłownia, Rozdzielnica RG):"
            };

            var dialog = await DialogService.ShowAsync<PromptDialog>("Nowe Pomieszczenie", parameters);
            var result = await dialog.Result;

            // A room is added only when the dialog was not cancelled and returned a non-blank
            // string. The name is trimmed before it is stored.
            if (result != null && !result.Canceled && result.Data is string newName && !string.IsNullOrWhiteSpace(newName))
            {
                await ProtocolRepo.AddRoomAsync(new Room
                {
                    Name = newName.Trim(),
                    ProtocolId = protocol.Id
                });
                // Reloads so the new room is available for the measurement forms.
                await LoadData();
            }
        }

        private void UpdateInspection(bool value)
        {
            if (protocol == null) return;
            // Sets the overall visual-inspection result and all six individual checks to the same
            // value in one step. Nothing is saved here; UpdateHeader persists it.
            protocol.IsVisualInspectionPassed = value;
            protocol.Check_ShockProtection = value;
            protocol.Check_FireProtection = value;
            protocol.Check_Conductors = value;
            protocol.Check_Settings = value;
            protocol.Check_Access = value;
            protocol.Check_Diagrams = value;
            StateHasChanged();
        }

        private async Task UploadPhotoForComponent(IBrowserFile? file, Action<string> onUrlGenerated)
        {
            if (file == null) return;
            try
            {
                // Photos are stored under the user's local application data folder in
                // IxdaNo/Photos. Passing SpecialFolderOption.Create asks the system to create the
                // base folder if needed.
                var photosDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "IxdaNo", "Photos");
                if (!Directory.Exists(photosDir)) Directory.CreateDirectory(photosDir);

                // A GUID in "N" format, 32 hex digits with no hyphens, gives each photo a unique
                // file name, so earlier photos are never overwritten.
                var fileName = $"photo_{Guid.NewGuid():N}.jpg";
                var localFilePath = Path.Combine(photosDir, fileName);

                // OpenReadStream enforces the limit of 30 * 1024 * 1024 = 31,457,280 bytes. A
                // larger file throws, and the catch below reports it.
                using (var stream = file.OpenReadStream(maxAllowedSize: 30 * 1024 * 1024))
                using (var fileStream = File.Create(localFilePath))
                {
                    // Both streams are closed when the using blocks end, so the file is complete
                    // before its path is passed on.
                    await stream.CopyToAsync(fileStream);
                }

                // The caller supplies where the path goes, so the same method serves photos for
                // every measurement type.
                onUrlGenerated(localFilePath);
                Snackbar.Add("Zapisano zdjęcie w protokole!", Severity.Success);
            }
            catch (Exception ex)
            {
                Snackbar.Add("Błąd zapisu zdjęcia: " + ex.Message, Severity.Error);
            }
        }

        private async Task ToggleComplete()
        {
            if (protocol == null) return;
            // Flips the completed state and saves it through UpdateHeader, which also writes the
            // exam date and any other unsaved header changes.
            protocol.IsCompleted = !protocol.IsCompleted;
            await UpdateHeader();
        }

        private async Task LoadInstruments()
        {
            // Replaces the list in one assignment. It is called from OnInitializedAsync before
            // LoadData.
            myInstruments = await InstrumentRepo.GetAllAsync();
        }

        // ============================================================
        // GENEROWANIE I EKSPORT DOKUMENTÓW OFFLINE
        // ============================================================

        private async Task GenerateAndOpenPdf()
        {
            if (protocol == null) return;

            try
            {
                // The profile is fetched fresh for each export, so the document reflects the
                // current technician profile.
                var prof = await ProfileService.GetProfileAsync();
                // Generates from the protocol object held in memory, which can include edits not
                // yet saved. The returned path is used both to open the file and to show its name.
                string filePath = await PdfService.SavePdfToFileAsync(protocol, prof);
                PdfService.OpenPdf(filePath);
                Snackbar.Add($"Wygenerowano PDF: {Path.GetFileName(filePath)}", Severity.Success);
            }
            catch (Exception ex)
            {
                // Any failure in reading the profile, generating the file or opening it ends here
                // as an error message.
                Snackbar.Add($"Błąd podczas generowania PDF: {ex.Message}", Severity.Error);
            }
        }

        private async Task ExportToCsvAndOpen()
        {
            if (protocol == null) return;

            try
            {
                var prof = await ProfileService.GetProfileAsync();
                // Same flow as the PDF export: read the profile, write the file, open it, and
                // report the file name.
                string filePath = await CsvExportService.ExportToFileAsync(protocol, prof);
                CsvExportService.OpenCsv(filePath);
                Snackbar.Add($"Wyeksportowano pomiary do arkusza CSV:\n{Path.GetFileName(filePath)}", Severity.Success);
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Błąd podczas eksportu do CSV: {ex.Message}", Severity.Error);
            }
        }

        // ============================================================
        // IMPORT DANYCH Z ZEWNĘTRZNYCH PLIKÓW CSV / EXCEL
        // ============================================================

        private async Task OpenCsvImportDialog(string targetType)
        {
            if (protocol == null) return;

            // The import dialog receives both protocol ids and the target type, which it uses to
            // build the rows it returns.
            var parameters = new DialogParameters
            {
                { "ProtocolId", protocol.Id },
                { "ProtocolSyncId", protocol.SyncId },
                { "TargetType", targetType }
            };

            var options = new DialogOptions
            {
                MaxWidth = MaxWidth.Medium,
                FullWidth = true,
                CloseOnEscapeKey = true
            };

            var dialog = await DialogService.ShowAsync<CsvImportDialog>("Import danych z pliku CSV / Excel", parameters, options);
            var result = await dialog.Result;

            // The result's runtime list type decides which repository method is used.
            if (result != null && !result.Canceled && result.Data != null)
            {
                switch (result.Data)
                {
                    case List<MeasurementLoopImpedance> loops:
                        foreach (var item in loops)
                        {
                            // Items are added one at a time in list order. A failure partway
                            // through stops the loop, leaving the items added so far in the
                            // repository.
                            await ProtocolRepo.AddLoopImpedanceAsync(item);
                        }
                        // A single reload after the whole batch, rather than after each item.
                        await LoadData();
                        Snackbar.Add($"Pomyślnie zaimportowano {loops.Count} obwodów SWZ!", Severity.Success);
                        break;

                    case List<MeasurementRCD> rcds:
                        foreach (var item in rcds)
                        {
                            await ProtocolRepo.AddRcdAsync(item);
                        }
                        // Same pattern as the loop import: add each RCD in order, reload once,
                        // then report the count.
                        await LoadData();
                        Snackbar.Add($"Pomyślnie zaimportowano {rcds.Count} wyłączników RCD!", Severity.Success);
                        break;

                    case List<MeasurementInsulation> insulations:
                        foreach (var item in insulations)
                        {
                            await ProtocolRepo.AddInsulationAsync(item);
                        }
                        // Insulation rows follow the same add, reload and report sequence.
                        await LoadData();
                        Snackbar.Add($"Pomyślnie zaimportowano {insulations.Count} badań izolacji!", Severity.Success);
                        break;
                }
            }
        }
    }
}
