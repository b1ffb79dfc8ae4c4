/*
 * Lets a technician start a new measurement protocol and save it to the local repositories. On
 * initialization it fills a prepared Protocol with a generated number, the technician's permission
 * numbers and a default meter, then loads the customer list. The render tree is built by hand,
 * showing only a spinner until loading finishes and then a form. The form reports its validity
 * into success, which together with the consent checkbox and isSaving decides whether the save
 * button is enabled. SaveProtocol validates, fills defaults, creates the record, then navigates to
 * the new protocol's page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using IxdaNo.Shared;
using IxdaNo.Data.Local.Repositories;
using IxdaNo.Data.Local.Services;
using System.Collections.Generic;

namespace IxdaNo.UI.Pages;

[Route("/new-protocol")]
public class NewProtocol : ComponentBase
{
    /// <summary>
    /// Shared CSS for the three bordered form sections: identifier and type, client data, and
    /// installation place.
    /// </summary>
    private const string SectionClass = "pa-4 mb-4 border border-slate-300 dark:border-slate-800 bg-white dark:bg-slate-900 rounded";

    private const string CustomerSearchIcon = Icons.Material.Filled.PersonSearch;

    private const string StartIconSvg = Icons.Material.Filled.PlayArrow;

    /// <summary>
    /// Profile and instrument services are used only in OnInitializedAsync; the protocol repository
    /// supplies both the count for numbering and the create call.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; }
    [Inject] private NavigationManager NavManager { get; set; }
    [Inject] private ITechnicianProfileService ProfileService { get; set; }
    [Inject] private IInstrumentRepository InstrumentRepo { get; set; }
    [Inject] private ICustomerRepository CustomerRepo { get; set; }
    [Inject] private IProtocolRepository ProtocolRepo { get; set; }

    /// <summary>
    /// Filled by the reference capture when the MudForm renders, so it stays null while isLoading
    /// is true; SaveProtocol skips validation when it is null.
    /// </summary>
    private MudForm form;
    /// <summary>
    /// Mirrors MudForm.IsValid through IsValidChanged; it starts false, so the save button stays
    /// disabled until the form reports itself valid.
    /// </summary>
    private bool success;
    /// <summary>
    /// Consent starts checked, and unchecking it disables the save button.
    /// </summary>
    private bool isRodoAccepted = true;
    /// <summary>
    /// True only while CreateAsync runs; it disables the button and swaps its icon and label for a
    /// spinner.
    /// </summary>
    private bool isSaving = false;
    /// <summary>
    /// Starts true, so the first render shows only a spinner; OnInitializedAsync clears it after
    /// customers are loaded.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// Loaded once during initialization; SearchCustomer filters this in-memory list instead of
    /// querying the repository on each keystroke.
    /// </summary>
    private List<Customer> myCustomers = new();
    private Customer selectedCustomer;

    /// <summary>
    /// Type "INITIAL" matches the first toggle button, so that button renders as selected at first;
    /// CreationDate is taken when the component instance is created.
    /// </summary>
    private Protocol protocol = new()
    {
        Type = "INITIAL",
        NetworkSystem = "TN-S",
        BuildingType = "Dom Jednorodzinny",
        CreationDate = DateTime.Now
    };

    /// <summary>
    /// Renders the page heading, then either the loading spinner or the form whose contents come
    /// from BuildFormContent.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudContainer>(0);
        builder.AddComponentParameter(1, "MaxWidth", MaxWidth.Medium);
        builder.AddComponentParameter(2, "Class", "mt-4 mb-16");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(4, "<div class=\"mb-4\"><h1 class=\"text-2xl font-bold text-slate-900 dark:text-white\">Nowe Zlecenie Pomiarowe</h1>\n        <p class=\"text-xs text-slate-500 dark:text-slate-400\">Wprowadź dane początkowe obiektu i inwestora</p></div>");

            // Returning here leaves the form out of the tree entirely, so nothing is bound or
            // captured until loading ends.
            if (isLoading)
            {
                content.OpenElement(5, "div");
                content.AddAttribute(6, "class", "d-flex justify-center my-8");
                content.OpenComponent<MudProgressCircular>(7);
                content.AddComponentParameter(8, "Indeterminate", true);
                content.AddComponentParameter(9, "Color", Color.Primary);
                content.CloseComponent();
                content.CloseElement();
                return;
            }

            content.OpenComponent<MudForm>(10);
            content.AddComponentParameter(11, "IsValid", success);
            // Together with the IsValid parameter this forms a two-way binding; the callback
            // re-renders the page so the button's Disabled state follows validity.
            content.AddComponentParameter(12, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => success = value));
            content.AddAttribute(13, "ChildContent", (RenderFragment)BuildFormContent);
            // Captures the MudForm instance so SaveProtocol can call Validate on it directly.
            content.AddComponentReferenceCapture(143, value => form = (MudForm)value);
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the form body: protocol number and type, client autocomplete and fields, installation
    /// place, consent and the save button, each field writing straight into protocol.
    /// </summary>
    private void BuildFormContent(RenderTreeBuilder builder)
    {
        // Identyfikator i rodzaj badania
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", SectionClass);
        builder.AddMarkupContent(16, "<div class=\"text-xs font-bold text-slate-500 uppercase tracking-wider mb-2\">Identyfikator i Rodzaj Badania</div>\n                ");
        builder.OpenComponent<MudGrid>(17);
        builder.AddComponentParameter(18, "Spacing", 2);
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(20);
            grid.AddComponentParameter(21, "xs", 12);
            grid.AddComponentParameter(22, "sm", 6);
            grid.AddAttribute(23, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudTextField<string>>(24);
                item.AddComponentParameter(25, "Label", "Numer Protokołu");
                item.AddComponentParameter(26, "Variant", Variant.Outlined);
                item.AddComponentParameter(27, "Margin", Margin.Dense);
                item.AddComponentParameter(28, "Required", true);
                // The value prefilled in OnInitializedAsync stays editable, and Required makes the
                // form invalid if it is cleared.
                item.AddComponentParameter(29, "Value", protocol.ProtocolNumber);
                item.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<string>(this, value => protocol.ProtocolNumber = value));
                item.CloseComponent();
            }));
            grid.CloseComponent();
            grid.AddMarkupContent(31, "\n                    ");
            grid.OpenComponent<MudItem>(32);
            grid.AddComponentParameter(33, "xs", 12);
            grid.AddComponentParameter(34, "sm", 6);
            grid.AddAttribute(35, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudButtonGroup>(36);
                item.AddComponentParameter(37, "Color", Color.Dark);
                item.AddComponentParameter(38, "Variant", Variant.Outlined);
                item.AddComponentParameter(39, "OverrideStyles", false);
                item.AddComponentParameter(40, "Style", "width: 100%;");
                item.AddAttribute(41, "ChildContent", (RenderFragment)(group =>
                {
                    group.OpenComponent<MudButton>(42);
                    // Each button sets protocol.Type; the event callback re-renders, so Variant
                    // and Color are recomputed and the chosen type shows filled in the Warning
                    // colour while the other is outlined.
                    group.AddComponentParameter(43, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => protocol.Type = "INITIAL"));
                    group.AddComponentParameter(44, "Variant", protocol.Type == "INITIAL" ? Variant.Filled : Variant.Outlined);
                    group.AddComponentParameter(45, "Color", protocol.Type == "INITIAL" ? Color.Warning : Color.Dark);
                    group.AddComponentParameter(46, "Class", "py-2");
                    group.AddComponentParameter(47, "Style", "width: 50%;");
                    group.AddAttribute(48, "ChildContent", (RenderFragment)(label => label.AddContent(49, "ODBIORCZY")));
                    group.CloseComponent();
                    group.AddMarkupContent(50, "\n                            ");
                    group.OpenComponent<MudButton>(51);
                    group.AddComponentParameter(52, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => protocol.Type = "PERIODIC"));
                    group.AddComponentParameter(53, "Variant", protocol.Type == "PERIODIC" ? Variant.Filled : Variant.Outlined);
                    group.AddComponentParameter(54, "Color", protocol.Type == "PERIODIC" ? Color.Warning : Color.Dark);
                    group.AddComponentParameter(55, "Class", "py-2");
                    group.AddComponentParameter(56, "Style", "width: 50%;");
                    group.AddAttribute(57, "ChildContent", (RenderFragment)(label => label.AddContent(58, "OKRESOWY")));
                    group.CloseComponent();
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n\n            ");

        // Dane inwestora / zleceniodawcy
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", SectionClass);
        builder.AddMarkupContent(62, "<div class=\"text-xs font-bold text-slate-500 uppercase tracking-wider mb-2\">Dane Inwestora / Zleceniodawcy</div>\n                ");
        builder.OpenComponent<MudGrid>(63);
        builder.AddComponentParameter(64, "Spacing", 2);
        builder.AddAttribute(65, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(66);
            grid.AddComponentParameter(67, "xs", 12);
            grid.AddAttribute(68, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudAutocomplete<Customer>>(69);
                item.AddComponentParameter(70, "Label", "Autouzupełnij z bazy zarejestrowanych klientów...");
                item.AddComponentParameter(71, "Value", selectedCustomer);
                // Picking a customer goes through OnCustomerSelected, which copies name and
                // address into the protocol fields below.
                item.AddComponentParameter(72, "ValueChanged", EventCallback.Factory.Create<Customer>(this, OnCustomerSelected));
                item.AddComponentParameter(73, "SearchFunc", (Func<string, CancellationToken, Task<IEnumerable<Customer>>>)SearchCustomer);
                // Null-safe so an empty selection displays no text instead of throwing.
                item.AddComponentParameter(74, "ToStringFunc", (Func<Customer, string>)(e => e?.Name));
                item.AddComponentParameter(75, "Variant", Variant.Outlined);
                item.AddComponentParameter(76, "Margin", Margin.Dense);
                item.AddComponentParameter(77, "AdornmentIcon", CustomerSearchIcon);
                // With ResetValueOnEmptyText the selection is cleared when the text is emptied;
                // OnCustomerSelected then keeps the client fields already typed or copied.
                item.AddComponentParameter(78, "ResetValueOnEmptyText", true);
                item.AddComponentParameter(79, "CoerceText", false);
                item.CloseComponent();
            }));
            grid.CloseComponent();
            grid.AddMarkupContent(80, "\n\n                    ");
            grid.OpenComponent<MudItem>(81);
            grid.AddComponentParameter(82, "xs", 12);
            grid.AddAttribute(83, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudTextField<string>>(84);
                item.AddComponentParameter(85, "Label", "Nazwa Klienta / Inwestor");
                item.AddComponentParameter(86, "Variant", Variant.Outlined);
                item.AddComponentParameter(87, "Margin", Margin.Dense);
                item.AddComponentParameter(88, "Required", true);
                // Bound to protocol.ClientName, so a customer selection overwrites whatever was
                // typed here.
                item.AddComponentParameter(89, "Value", protocol.ClientName);
                item.AddComponentParameter(90, "ValueChanged", EventCallback.Factory.Create<string>(this, value => protocol.ClientName = value));
                item.CloseComponent();
            }));
            grid.CloseComponent();
            grid.AddMarkupContent(91, "\n\n                    ");
            grid.OpenComponent<MudItem>(92);
            grid.AddComponentParameter(93, "xs", 12);
            grid.AddAttribute(94, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudTextField<string>>(95);
                item.AddComponentParameter(96, "Label", "Adres Zamieszkania / Siedziba");
                item.AddComponentParameter(97, "Variant", Variant.Outlined);
                item.AddComponentParameter(98, "Margin", Margin.Dense);
                item.AddComponentParameter(99, "Lines", 2);
                item.AddComponentParameter(100, "Value", protocol.ClientAddress);
                item.AddComponentParameter(101, "ValueChanged", EventCallback.Factory.Create<string>(this, value => protocol.ClientAddress = value));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(102, "\n\n            ");

        // Miejsce instalacji
        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", SectionClass);
        builder.AddMarkupContent(105, "<div class=\"text-xs font-bold text-slate-500 uppercase tracking-wider mb-2\">Miejsce Instalacji (Obiekt)</div>\n                ");
        builder.OpenComponent<MudTextField<string>>(106);
        builder.AddComponentParameter(107, "Label", "Adres Obiektu (Jeśli inny niż adres inwestora)");
        builder.AddComponentParameter(108, "Variant", Variant.Outlined);
        builder.AddComponentParameter(109, "Margin", Margin.Dense);
        builder.AddComponentParameter(110, "Lines", 2);
        builder.AddComponentParameter(111, "HelperText", "Pozostaw puste, aby automatycznie użyć adresu klienta.");
        // Left empty, this field is filled from ClientAddress in SaveProtocol.
        builder.AddComponentParameter(112, "Value", protocol.InstallationPlace);
        builder.AddComponentParameter(113, "ValueChanged", EventCallback.Factory.Create<string>(this, value => protocol.InstallationPlace = value));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(114, "\n\n            ");

        // Zgoda na przetwarzanie danych
        builder.OpenElement(115, "div");
        builder.AddAttribute(116, "class", "my-2");
        builder.OpenComponent<MudCheckBox<bool>>(117);
        builder.AddAttribute(118, "Label", "Potwierdzam zgodę zleceniodawcy na przetwarzanie danych w celu sporządzenia protokołu.");
        builder.AddAttribute(119, "Color", Color.Warning);
        builder.AddAttribute(120, "Dense", true);
        builder.AddAttribute(121, "Value", isRodoAccepted);
        builder.AddAttribute(122, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => isRodoAccepted = value));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(123, "\n\n            ");

        // Przycisk zapisu
        builder.OpenElement(124, "div");
        builder.AddAttribute(125, "class", "mt-6");
        builder.OpenComponent<MudButton>(126);
        builder.AddComponentParameter(127, "Variant", Variant.Filled);
        builder.AddComponentParameter(128, "Color", Color.Warning);
        builder.AddComponentParameter(129, "Size", Size.Large);
        builder.AddComponentParameter(130, "FullWidth", true);
        builder.AddComponentParameter(131, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveProtocol));
        // Enabled only when all three conditions hold: for example success true, consent true and
        // isSaving false; flipping any one of them disables the button, which also prevents a
        // second click during saving.
        builder.AddComponentParameter(132, "Disabled", !success || !isRodoAccepted || isSaving);
        builder.AddComponentParameter(133, "Class", "py-3 font-bold text-base");
        // The icon is removed while saving so the small spinner in the content takes its place.
        builder.AddComponentParameter(134, "StartIcon", isSaving ? null : StartIconSvg);
        builder.AddAttribute(135, "ChildContent", (RenderFragment)(button =>
        {
            // While saving, the content is a small spinner plus a progress label instead of the
            // normal caption.
            if (isSaving)
            {
                button.OpenComponent<MudProgressCircular>(136);
                button.AddComponentParameter(137, "Size", Size.Small);
                button.AddComponentParameter(138, "Indeterminate", true);
                button.AddComponentParameter(139, "Class", "mr-2");
                button.CloseComponent();
                button.AddMarkupContent(140, "\n                        ");
                button.AddMarkupContent(141, "<span>TWORZENIE PROTOKOŁU...</span>");
                return;
            }
            button.AddMarkupContent(142, "<span>UTWÓRZ PROTOKÓŁ I ROZPOCZNIJ POMIARY</span>");
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs before the form is shown; the numbering step sits outside the try, so a failing count
    /// call propagates, while profile and instrument failures are swallowed below.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // 1. Generowanie numeru zlecenia: (Ilość + 1)/MM/RRRR
        int count = await ProtocolRepo.GetCountAsync();
        // The number is the stored protocol count plus one, then the two-digit month and the year:
        // with 41 stored protocols in March it begins "42/03/" followed by the four-digit year.
        protocol.ProtocolNumber = $"{count + 1}/{DateTime.Now:MM}/{DateTime.Now.Year}";

        // 2. Autowypełnianie z profilu technika
        try
        {
            // Any exception from here through the instrument lookup lands in the empty catch,
            // leaving permission numbers and meter fields unset while the generated number stays.
            var profile = await ProfileService.GetProfileAsync();
            protocol.PermissionNumber_E = profile.PermissionNumber_E;
            protocol.PermissionNumber_D = profile.PermissionNumber_D;

            // 3. Autowypełnianie miernicy (Miernik) w protokole on-the-fly
            if (!string.IsNullOrWhiteSpace(profile.DefaultInstrumentModel))
            {
                var allInstruments = await InstrumentRepo.GetAllAsync();
                // Matches the model case-insensitively against the trimmed profile value; the
                // serial is compared only when the profile has one, so a blank serial takes the
                // first instrument with that model. For example, profile model " ABC " with no
                // serial matches an instrument whose model is "abc".
                var defaultInst = allInstruments.FirstOrDefault(i =>
                    i.Model.Equals(profile.DefaultInstrumentModel.Trim(), StringComparison.OrdinalIgnoreCase) &&
                    (string.IsNullOrWhiteSpace(profile.DefaultInstrumentSerial) || i.SerialNumber.Equals(profile.DefaultInstrumentSerial.Trim(), StringComparison.OrdinalIgnoreCase)));

                // With no matching instrument the meter fields stay empty and must be filled
                // elsewhere.
                if (defaultInst != null)
                {
                    protocol.InstrumentId = defaultInst.Id;
                    protocol.InstrumentSyncId = defaultInst.SyncId;
                    protocol.MeterModel = defaultInst.Model;
                    protocol.MeterSerial = defaultInst.SerialNumber;
                    protocol.MeterCalibrationDate = defaultInst.ValidationDate;
                }
            }
        }
        catch { /* No profile set */ }

        // Runs even when the profile step failed, and isLoading is cleared only after it finishes,
        // so the form always opens with the customer list ready.
        await LoadCustomers();
        isLoading = false;
    }

    /// <summary>
    /// Replaces the whole list with the repository's current customers.
    /// </summary>
    private async Task LoadCustomers()
    {
        myCustomers = await CustomerRepo.GetAllAsync();
    }

    /// <summary>
    /// An empty query returns every loaded customer; otherwise a customer matches when its name or
    /// non-null address contains the query, ignoring case, so "kow" finds "Kowalski".
    /// </summary>
    private async Task<IEnumerable<Customer>> SearchCustomer(string value, CancellationToken token)
    {
        if (string.IsNullOrEmpty(value)) return myCustomers;
        // Yields before the filtering so the method really completes asynchronously.
        await Task.Yield();
        return myCustomers.Where(x => x.Name.Contains(value, StringComparison.InvariantCultureIgnoreCase) || (x.Address != null && x.Address.Contains(value, StringComparison.InvariantCultureIgnoreCase)));
    }

    /// <summary>
    /// A null customer only clears the selection and never erases the client name or address.
    /// </summary>
    private void OnCustomerSelected(Customer c)
    {
        selectedCustomer = c;
        if (c != null)
        {
            protocol.ClientName = c.Name;
            protocol.ClientAddress = c.Address;
        }
    }

    /// <summary>
    /// Order matters: validate first, then fill defaults, then mark saving, create, notify and
    /// navigate; the finally clears isSaving whether the create succeeds or throws.
    /// </summary>
    private async Task SaveProtocol()
    {
        if (form != null)
        {
            await form.Validate();
            // Validate refreshes IsValid, so an invalid form stops here before any defaults are
            // written.
            if (!form.IsValid) return;
        }

        // An empty or whitespace place becomes the client address, matching the helper text; for
        // example place "" with client address "Main St 1" saves "Main St 1".
        if (string.IsNullOrWhiteSpace(protocol.InstallationPlace))
        {
            protocol.InstallationPlace = protocol.ClientAddress;
        }

        if (!protocol.NextExamDate.HasValue)
        {
            // Defaults the next examination to five years from the moment of saving.
            protocol.NextExamDate = DateTime.Now.AddYears(5);
        }

        // Set only after validation passes, so an invalid form never shows the saving spinner.
        isSaving = true;

        try
        {
            // The defaults filled above stay in protocol even if this call throws, so a retry
            // sends the same values.
            var created = await ProtocolRepo.CreateAsync(protocol);
            Snackbar.Add("Utworzono protokół w bazie lokalnej!", Severity.Success);
            // Navigates to the created record's page using the Id returned by CreateAsync.
            NavManager.NavigateTo($"/protocols/{created.Id}", forceLoad: false);
        }
        catch (Exception ex)
        {
            // The user stays on the page with all entered data kept and can try saving again.
            Snackbar.Add("Błąd zapisu protokołu: " + ex.Message, Severity.Error);
        }
        finally
        {
            isSaving = false;
        }
    }
}
