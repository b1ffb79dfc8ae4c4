/*
 * Modal dialog that turns pasted or uploaded delimited text into measurement records for one
 * protocol, previews them, and hands the list back to whoever opened it. Text comes from the text
 * field or from a chosen file. Both paths write rawContent and call Reparse, which asks
 * ICsvImportService to parse it into the list that matches TargetType. The render tree is built by
 * hand: BuildRenderTree wraps BuildDialogContent and BuildDialogActions, and the content reuses
 * the generic RenderPreview table for each type. Submit closes the dialog with the active list as
 * its result, and Cancel closes it without one.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using IxdaNo.Data.Local.Services;
using IxdaNo.Shared;

namespace IxdaNo.UI.Pages
{
    public class CsvImportDialog : ComponentBase
    {
        /// <summary>
        /// Supplied by the enclosing MudBlazor dialog host; Submit and Cancel close the dialog
        /// through it.
        /// </summary>
        [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

        [Inject] private ISnackbar Snackbar { get; set; } = null!;
        [Inject] private ICsvImportService CsvImport { get; set; } = null!;

        /// <summary>
        /// Passed unchanged to every parse call, so the created records are tied to the protocol by
        /// both its numeric id and its sync Guid.
        /// </summary>
        [Parameter] public int ProtocolId { get; set; }
        [Parameter] public Guid ProtocolSyncId { get; set; }
        /// <summary>
        /// Selects which of the three lists is parsed, previewed and returned. Recognised values
        /// are SWZ, RCD and INSULATION; any other value shows no preview and leaves the submit
        /// button disabled.
        /// </summary>
        [Parameter] public string TargetType { get; set; } = "SWZ";

        /// <summary>
        /// Current source text, shared by the text field binding and the file loader; it is the
        /// only input Reparse reads.
        /// </summary>
        private string rawContent = "";
        /// <summary>
        /// One result list per target type. Reparse replaces a list with the service's result,
        /// except when the input is blank, in which case all three are cleared.
        /// </summary>
        private List<MeasurementLoopImpedance> parsedLoops = new();
        private List<MeasurementRCD> parsedRcds = new();
        private List<MeasurementInsulation> parsedInsulations = new();

        /// <summary>
        /// Sets the Disabled state of the submit button. Only the list for the current TargetType
        /// counts, so leftover items in the other lists are ignored.
        /// </summary>
        private bool HasAnyParsed => TargetType switch
        {
            "SWZ" => parsedLoops.Any(),
            "RCD" => parsedRcds.Any(),
            "INSULATION" => parsedInsulations.Any(),
            _ => false
        };

        /// <summary>
        /// Body and action bar are handed to MudDialog as render fragments, so both are rebuilt
        /// from the current fields on every render.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddAttribute(1, "DialogContent", (RenderFragment)BuildDialogContent);
            builder.AddAttribute(2, "DialogActions", (RenderFragment)BuildDialogActions);
            builder.CloseComponent();
        }

        private void BuildDialogContent(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<div class=\"mb-3\"><div class=\"text-sm font-bold text-slate-800 dark:text-slate-100 mb-1\">\n                Import obwodów z pliku CSV / Excel\n            </div>\n            <p class=\"text-xs text-slate-500\">\n                Wklej listę obwodów skopiowaną z Excela/notatnika lub wczytaj plik <code>.csv</code>. \n                Program automatycznie rozpozna średniki, przecinki i tabulatory.\n            </p></div>");

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "d-flex gap-2 align-center mb-3");
            // File picker for a single IBrowserFile. The Accept filter only narrows the browser's
            // chooser, so OnFileSelected still reads whatever file arrives.
            builder.OpenComponent<MudFileUpload<IBrowserFile>>(3);
            builder.AddComponentParameter(4, "FilesChanged", EventCallback.Factory.Create<IBrowserFile>(this, OnFileSelected));
            builder.AddComponentParameter(5, "Accept", ".csv,.txt,.tsv");
            builder.AddAttribute(6, "ActivatorContent", (RenderFragment)(activator =>
            {
                activator.OpenComponent<MudButton>(0);
                activator.AddComponentParameter(1, "Variant", Variant.Outlined);
                activator.AddComponentParameter(2, "Color", Color.Warning);
                activator.AddComponentParameter(3, "StartIcon", Icons.Material.Filled.UploadFile);
                activator.AddComponentParameter(4, "Size", Size.Small);
                activator.AddAttribute(5, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Wczytaj plik CSV / TXT")));
                activator.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(7, "<span class=\"text-xs text-slate-400 font-mono\">Format: Nazwa;Zabezpieczenie;Zs</span>");
            builder.CloseElement();

            builder.OpenComponent<MudTextField<string>>(8);
            builder.AddComponentParameter(9, "Label", "Wklej zawartość CSV / Excel");
            builder.AddComponentParameter(10, "Placeholder", "np.&#10;Gniazda kuchnia;B16;0,85&#10;Oświetlenie salon;B10;1,12&#10;Płyta indukcyjna;C16;0,65");
            builder.AddComponentParameter(11, "Lines", 6);
            builder.AddComponentParameter(12, "Variant", Variant.Outlined);
            builder.AddComponentParameter(13, "Margin", Margin.Dense);
            builder.AddComponentParameter(14, "Class", "font-mono text-xs mb-3");
            // Immediate makes the field report each keystroke, so OnTextChanged reparses as the
            // user types.
            builder.AddComponentParameter(15, "Immediate", true);
            builder.AddComponentParameter(16, "TextChanged", EventCallback.Factory.Create<string>(this, OnTextChanged));
            builder.AddComponentParameter(17, "Value", rawContent);
            builder.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<string>(this, value => rawContent = value));
            builder.CloseComponent();

            if (TargetType == "SWZ")
            {
                // Each preview sits in its own region because RenderPreview numbers its frames
                // from zero. The region keeps those sequence numbers from clashing with this
                // method's, so render diffing stays correct.
                builder.OpenRegion(19);
                RenderPreview(builder, "Podgląd rozpoznanych obwodów SWZ", parsedLoops,
                    new[] { "Lp", "Nazwa obwodu", "Zabezp.", "Zs [Ω]" },
                    loop => new object?[] { parsedLoops.IndexOf(loop) + 1, loop.Name, loop.FuseType, loop.Zs_Measured.ToString("0.00") });
                builder.CloseRegion();
            }
            else if (TargetType == "RCD")
            {
                builder.OpenRegion(20);
                RenderPreview(builder, "Podgląd rozpoznanych wyłączników RCD", parsedRcds,
                    new[] { "Lp", "Nazwa RCD", "IΔn [mA]", "Czas [ms]" },
                    rcd => new object?[] { parsedRcds.IndexOf(rcd) + 1, rcd.Name, rcd.RcdRatedCurrent, rcd.RcdTripTime?.ToString("0.0") ?? "—" });
                builder.CloseRegion();
            }
            else if (TargetType == "INSULATION")
            {
                builder.OpenRegion(21);
                RenderPreview(builder, "Podgląd obwodów izolacji", parsedInsulations,
                    new[] { "Lp", "Nazwa obwodu", "Napięcie [V]", "R_iso [MΩ]" },
                    insulation => new object?[] { parsedInsulations.IndexOf(insulation) + 1, insulation.Name, insulation.Voltage, insulation.R_Iso_Measured.ToString("0.00") });
                builder.CloseRegion();
            }
        }

        /// <summary>
        /// Renders a title line with the item count, then a scrollable MudTable if there is at
        /// least one item. Header labels come from headers and each row's cells come from the cells
        /// callback, which must return values in the same order as headers.
        /// </summary>
        private static void RenderPreview<T>(RenderTreeBuilder builder, string title, List<T> items, string[] headers, Func<T, object?[]> cells)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex justify-space-between align-center mb-2");
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "text-xs font-bold text-slate-700 dark:text-slate-300");
            builder.AddContent(4, title + " (");
            builder.AddContent(5, items.Count);
            builder.AddContent(6, "):");
            builder.CloseElement();
            builder.CloseElement();

            // With no items, only the title with a count of 0 is shown.
            if (!items.Any())
            {
                return;
            }

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "border border-slate-300 dark:border-slate-800 rounded max-h-48 overflow-y-auto mb-3");
            builder.OpenComponent<MudTable<T>>(9);
            builder.AddComponentParameter(10, "Items", items);
            builder.AddComponentParameter(11, "Dense", true);
            builder.AddComponentParameter(12, "Hover", true);
            builder.AddComponentParameter(13, "Elevation", 0);
            builder.AddAttribute(14, "HeaderContent", (RenderFragment)(header =>
            {
                for (var i = 0; i < headers.Length; i++)
                {
                    var headerText = headers[i];
                    header.OpenComponent<MudTh>(0);
                    // Header styling mirrors the row template: the number column is narrow, and
                    // every column from index 2 onward is right-aligned, matching the cells'
                    // default case.
                    if (i == 0)
                    {
                        header.AddComponentParameter(1, "Style", "width: 40px;");
                    }
                    if (i >= 2)
                    {
                        header.AddComponentParameter(2, "Class", "text-right");
                    }
                    header.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, headerText)));
                    header.CloseComponent();
                }
            }));
            // RowTemplate is curried: MudTable supplies each item, and the returned fragment
            // writes one MudTd per value from cells.
            builder.AddAttribute(15, "RowTemplate", (RenderFragment<T>)(item => row =>
            {
                var values = cells(item);
                for (var i = 0; i < values.Length; i++)
                {
                    // Because the variable is declared inside the loop body, each cell's fragment
                    // captures its own value rather than the last one.
                    var value = values[i];
                    var cssClass = i switch
                    {
                        0 => "font-mono text-xs",
                        1 => "font-medium text-xs",
                        _ => "font-mono text-xs text-right"
                    };
                    row.OpenComponent<MudTd>(0);
                    row.AddComponentParameter(1, "Class", cssClass);
                    row.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, value)));
                    row.CloseComponent();
                }
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        private void BuildDialogActions(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudButton>(0);
            builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Anuluj")));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(3);
            builder.AddComponentParameter(4, "Color", Color.Warning);
            builder.AddComponentParameter(5, "Variant", Variant.Filled);
            builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            // The button is disabled while the active list is empty, which also blocks Submit for
            // an unrecognised TargetType.
            builder.AddComponentParameter(7, "Disabled", !HasAnyParsed);
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(0, "Dodaj do protokołu (");
                content.AddContent(1, GetTotalParsedCount());
                content.AddContent(2, ")");
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Counts only the list for the current TargetType, mirroring HasAnyParsed; unknown types
        /// give 0.
        /// </summary>
        private int GetTotalParsedCount() => TargetType switch
        {
            "SWZ" => parsedLoops.Count,
            "RCD" => parsedRcds.Count,
            "INSULATION" => parsedInsulations.Count,
            _ => 0
        };

        private async Task OnFileSelected(IBrowserFile file)
        {
            try
            {
                // 2 * 1024 * 1024 is 2,097,152 bytes. A larger file makes the stream throw, and
                // the catch below handles it.
                using var stream = file.OpenReadStream(2 * 1024 * 1024); // max 2MB
                using var reader = new StreamReader(stream);
                rawContent = await reader.ReadToEndAsync();
                // A loaded file overwrites any pasted text. Because rawContent feeds the field's
                // Value, the file's content appears in the text field after the rerender.
                Reparse();
            }
            catch (Exception ex)
            {
                // Read and parse failures surface here. Each list is assigned only after parsing
                // returns, so the lists keep their previous contents.
                Snackbar.Add($"Błąd odczytu pliku: {ex.Message}", Severity.Error);
            }
        }

        private void OnTextChanged(string value)
        {
            rawContent = value;
            Reparse();
        }

        private void Reparse()
        {
            // Whitespace-only input clears all three lists, not just the active one, so the
            // preview and the submit count drop to zero.
            if (string.IsNullOrWhiteSpace(rawContent))
            {
                parsedLoops.Clear();
                parsedRcds.Clear();
                parsedInsulations.Clear();
                return;
            }

            // Only the active list is replaced; the other lists keep whatever they last held.
            switch (TargetType)
            {
                case "SWZ":
                    parsedLoops = CsvImport.ParseLoopCircuits(rawContent, ProtocolId, ProtocolSyncId);
                    break;
                case "RCD":
                    parsedRcds = CsvImport.ParseRcdCircuits(rawContent, ProtocolId, ProtocolSyncId);
                    break;
                case "INSULATION":
                    parsedInsulations = CsvImport.ParseInsulationCircuits(rawContent, ProtocolId, ProtocolSyncId);
                    break;
            }
        }

        private void Submit()
        {
            // The list itself is the result, typed as object, so the opener must cast it according
            // to the TargetType it passed in.
            object? parsedResult = TargetType switch
            {
                "SWZ" => parsedLoops,
                "RCD" => parsedRcds,
                "INSULATION" => parsedInsulations,
                _ => null
            };

            // For an unrecognised TargetType nothing happens and the dialog stays open.
            if (parsedResult != null)
            {
                MudDialog.Close(DialogResult.Ok(parsedResult));
            }
        }

        /// <summary>
        /// Closes with a canceled result, so the opener receives no list.
        /// </summary>
        private void Cancel() => MudDialog.Cancel();
    }
}
