/*
 * Shows a dialog for editing an Instrument, with a form holding two required text fields, a date
 * picker, and cancel and save buttons, all built by hand in the render tree. Each field writes its
 * changes straight into Model. The form reference is captured during rendering and used by Submit,
 * which closes the dialog with Model as the result only when validation passes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using IxdaNo.Shared;

namespace IxdaNo.UI.Pages;

public class InstrumentDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the dialog host that shows this component; Submit and Cancel close the dialog
    /// through it.
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; }

    /// <summary>
    /// Assigned by the reference capture in BuildRenderTree after rendering; Submit depends on it
    /// being set.
    /// </summary>
    private MudForm form;

    // Główny model przekazany do okna
    [Parameter]
    public Instrument Model { get; set; } = new Instrument();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so Blazor's diffing can match frames between
        // renders; keep them unique and increasing within this method.
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudForm>(2);
            content.AddAttribute(3, "ChildContent", (RenderFragment)(fields =>
            {
                fields.OpenComponent<MudTextField<string>>(4);
                fields.AddComponentParameter(5, "Label", "Model (np. Sonel MPI-540)");
                fields.AddComponentParameter(6, "Variant", Variant.Outlined);
                fields.AddComponentParameter(7, "Required", true);
                fields.AddComponentParameter(8, "AutoFocus", true);
                fields.AddComponentParameter(9, "Class", "mb-3");
                fields.AddComponentParameter(10, "Value", Model.Model);
                // Together with Value this forms a two-way binding; without the callback, typed
                // text would never reach Model.
                fields.AddComponentParameter(11, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => Model.Model = value));
                fields.CloseComponent();
                fields.AddMarkupContent(12, "\r\n\r\n            ");

                fields.OpenComponent<MudTextField<string>>(13);
                fields.AddComponentParameter(14, "Label", "Numer Seryjny");
                fields.AddComponentParameter(15, "Variant", Variant.Outlined);
                fields.AddComponentParameter(16, "Required", true);
                fields.AddComponentParameter(17, "Class", "mb-3");
                fields.AddComponentParameter(18, "Value", Model.SerialNumber);
                fields.AddComponentParameter(19, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => Model.SerialNumber = value));
                fields.CloseComponent();
                fields.AddMarkupContent(20, "\r\n\r\n            ");

                fields.OpenComponent<MudDatePicker>(21);
                fields.AddComponentParameter(22, "Label", "Data ważności wzorcowania");
                fields.AddComponentParameter(23, "Variant", Variant.Outlined);
                fields.AddComponentParameter(24, "Color", Color.Primary);
                fields.AddComponentParameter(25, "Editable", true);
                // The date is nullable and not marked Required, so clearing the picker stores null
                // and the form still validates.
                fields.AddComponentParameter(26, "Date", Model.ValidationDate);
                fields.AddComponentParameter(27, "DateChanged",
                    EventCallback.Factory.Create<DateTime?>(this, value => Model.ValidationDate = value));
                fields.CloseComponent();
            }));
            // Captures the MudForm instance so Submit can call Validate and read IsValid.
            content.AddComponentReferenceCapture(28, value => form = (MudForm)value);
            content.CloseComponent();
        }));
        builder.AddAttribute(29, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(30);
            actions.AddComponentParameter(31, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(32, "ChildContent", (RenderFragment)(text => text.AddContent(33, "Anuluj")));
            actions.CloseComponent();
            actions.AddMarkupContent(34, "\r\n        ");

            actions.OpenComponent<MudButton>(35);
            actions.AddComponentParameter(36, "Color", Color.Primary);
            actions.AddComponentParameter(37, "Variant", Variant.Filled);
            actions.AddComponentParameter(38, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            actions.AddAttribute(39, "ChildContent", (RenderFragment)(text => text.AddContent(40, "Zapisz")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private async Task Submit()
    {
        // If validation fails, the dialog stays open with the field errors shown, and Model is not
        // returned.
        await form.Validate();
        if (form.IsValid)
        {
            // Przekazujemy obiekt do rodzica
            MudDialog.Close(DialogResult.Ok(Model));
        }
    }

    /// <summary>
    /// Closes with a cancelled result and no data, though Model may already hold the edits.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();
}
