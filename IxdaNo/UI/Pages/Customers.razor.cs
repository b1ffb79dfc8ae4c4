/*
 * Renders the /clients page: it loads customers from the local repository and shows them in a
 * MudBlazor table, where the user can add, edit or delete them through dialogs. Rendering is built
 * by hand. BuildRenderTree wraps BuildContent in a container, and BuildContent picks one of three
 * states: a spinner while loading, an empty-state panel when the list is empty, or a table whose
 * toolbar, header, rows and pager come from the other Build methods. The table filters its rows
 * through FilterFunc, which reads searchString; the toolbar's text field writes that value. Each
 * create, update or delete goes to the repository first, shows a snackbar and then reloads the
 * whole list through LoadData, so the table shows the repository's state rather than locally
 * patched copies.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using IxdaNo.Data.Local.Repositories;
using IxdaNo.Shared;

namespace IxdaNo.UI.Pages
{
    /// <summary>
    /// Markup comes from the BuildRenderTree override below. Each sequence number is a literal
    /// fixed to its call site, so the renderer can match frames between renders when it diffs them.
    /// </summary>
    [Route("/clients")]
    public class Customers : ComponentBase
    {
        /// <summary>
        /// The icon constants are MudBlazor's Material icons, SVG path markup that its icon
        /// parameters render directly inside an svg element.
        /// </summary>
        private const string PersonAddIcon = Icons.Material.Filled.PersonAdd;
        private const string PeopleIcon = Icons.Material.Filled.People;
        private const string SearchIcon = Icons.Material.Filled.Search;
        private const string EditIcon = Icons.Material.Filled.Edit;
        private const string DeleteIcon = Icons.Material.Filled.Delete;

        /// <summary>
        /// The framework sets injected services before OnInitializedAsync runs; the null!
        /// initialisers only quiet nullable warnings until then.
        /// </summary>
        [Inject] private IDialogService DialogService { get; set; } = null!;
        [Inject] private ISnackbar Snackbar { get; set; } = null!;
        [Inject] private ICustomerRepository CustomerRepo { get; set; } = null!;

        /// <summary>
        /// Holds the last snapshot returned by GetAllAsync. LoadData replaces the whole list and
        /// nothing changes it in place; search narrows only the table's view of it.
        /// </summary>
        private List<Customer> customers = new();
        /// <summary>
        /// Starts true, so a render that happens before the first load finishes shows the spinner
        /// and not the "no clients" panel.
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// An empty or whitespace-only value disables filtering in FilterFunc.
        /// </summary>
        private string searchString = "";

        /// <summary>
        /// Passing BuildContent as a RenderFragment makes it the container's child content; it runs
        /// whenever the container renders its children.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudContainer>(0);
            builder.AddComponentParameter(1, "MaxWidth", MaxWidth.Large);
            builder.AddComponentParameter(2, "Class", "pb-16");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)BuildContent);
            builder.CloseComponent();
        }

        private void BuildContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex flex-wrap align-center justify-space-between gap-3 mb-4");
            builder.AddMarkupContent(2, "<div><h1 class=\"text-2xl font-bold text-slate-900 dark:text-white\">Baza Klientów i Obiektów</h1>\n            <p class=\"text-xs text-slate-500 dark:text-slate-400\">Rejestr zleceniodawców do szybkiego autouzupełniania protokołów</p></div>");
            AddNewClientButton(builder, 3, "NOWY KLIENT");
            builder.CloseElement();

            // Each branch uses its own sequence range (10s, 20s, 30s). Switching between loading,
            // empty and table states then shows up as different frames, so the diff does not patch
            // one layout into another.
            if (isLoading)
            {
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "d-flex justify-center align-center");
                builder.AddAttribute(12, "style", "height: 40vh;");
                builder.OpenComponent<MudProgressCircular>(13);
                builder.AddComponentParameter(14, "Indeterminate", true);
                builder.AddComponentParameter(15, "Color", Color.Primary);
                builder.CloseComponent();
                builder.CloseElement();
            }
            else if (customers.Count == 0)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "pa-8 text-center border border-slate-300 dark:border-slate-800 bg-white dark:bg-slate-900 rounded");
                builder.OpenComponent<MudIcon>(22);
                builder.AddComponentParameter(23, "Icon", PeopleIcon);
                builder.AddComponentParameter(24, "Size", Size.Large);
                builder.AddComponentParameter(25, "Class", "mb-3 text-slate-400");
                builder.CloseComponent();
                builder.AddMarkupContent(26, "<h2 class=\"text-lg font-bold text-slate-800 dark:text-slate-200\">Brak klientów w lokalnej bazie</h2>\n            ");
                builder.AddMarkupContent(27, "<p class=\"text-sm text-slate-500 max-w-md mx-auto mb-4\">\n                Zdefiniuj profile swoich klientów (dane teleadresowe, NIP), aby nie wpisywać ich ręcznie przy każdym nowym protokole.\n            </p>\n            ");
                AddNewClientButton(builder, 28, "Dodaj pierwszego klienta");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "border border-slate-300 dark:border-slate-800 rounded overflow-hidden");
                builder.OpenComponent<MudTable<Customer>>(32);
                // The table gets the full list; filtering happens inside MudTable through the
                // Filter delegate.
                builder.AddComponentParameter(33, "Items", customers);
                builder.AddComponentParameter(34, "Hover", true);
                builder.AddComponentParameter(35, "Dense", true);
                builder.AddComponentParameter(36, "Striped", true);
                builder.AddComponentParameter(37, "Elevation", 0);
                builder.AddComponentParameter(38, "Filter", new Func<Customer, bool>(FilterFunc));
                builder.AddAttribute(39, "ToolBarContent", (RenderFragment)BuildToolBar);
                builder.AddAttribute(40, "HeaderContent", (RenderFragment)BuildTableHeader);
                // Adapts BuildRow's (builder, client) order to RenderFragment<Customer>, which
                // maps a Customer to a fragment that takes the builder.
                builder.AddAttribute(41, "RowTemplate", (RenderFragment<Customer>)(client => row => BuildRow(row, client)));
                builder.AddAttribute(42, "PagerContent", (RenderFragment)BuildPager);
                builder.CloseComponent();
                builder.CloseElement();
            }
        }

        /// <summary>
        /// OpenRegion gives the helper its own sequence space, so its inner numbers 0–6 cannot
        /// clash with the caller's numbers. Callers pass 3 for the header button and 28 for the
        /// empty-state button, and both open the same create dialog.
        /// </summary>
        private void AddNewClientButton(RenderTreeBuilder builder, int sequence, string text)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudButton>(0);
            builder.AddComponentParameter(1, "Variant", Variant.Filled);
            builder.AddComponentParameter(2, "Color", Color.Warning);
            builder.AddComponentParameter(3, "StartIcon", PersonAddIcon);
            // Creating the callback with this as receiver makes the component re-render when
            // OpenDialog's task completes.
            builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenDialog));
            builder.AddComponentParameter(5, "Class", "font-bold");
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private void BuildToolBar(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "text-sm font-bold text-slate-700 dark:text-slate-300");
            builder.AddContent(2, "Zarejestrowani Klienci (");
            // Shows the total number of loaded customers, whatever the current search.
            builder.AddContent(3, customers.Count);
            builder.AddContent(4, ")");
            builder.CloseElement();

            builder.OpenComponent<MudSpacer>(5);
            builder.CloseComponent();

            builder.OpenComponent<MudTextField<string>>(6);
            builder.AddComponentParameter(7, "Placeholder", "Szukaj klienta po nazwie lub adresie...");
            builder.AddComponentParameter(8, "Adornment", Adornment.Start);
            builder.AddComponentParameter(9, "AdornmentIcon", SearchIcon);
            builder.AddComponentParameter(10, "IconSize", Size.Small);
            builder.AddComponentParameter(11, "Variant", Variant.Outlined);
            builder.AddComponentParameter(12, "Margin", Margin.Dense);
            // Immediate makes ValueChanged fire on each keystroke instead of on blur, so the table
            // refilters while the user types.
            builder.AddComponentParameter(13, "Immediate", true);
            builder.AddComponentParameter(14, "Clearable", true);
            builder.AddComponentParameter(15, "Value", searchString);
            // The handler only assigns searchString. Because the callback is bound to this
            // component, a re-render follows, and MudTable reapplies FilterFunc against the new
            // value.
            builder.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<string>(this, value => searchString = value));
            builder.CloseComponent();
        }

        private void BuildTableHeader(RenderTreeBuilder builder)
        {
            AddHeaderCell(builder, 0, "Nazwa / Firma");
            AddHeaderCell(builder, 1, "Adres Obiektu");
            AddHeaderCell(builder, 2, "Telefon");
            AddHeaderCell(builder, 3, "E-mail");
            // The actions column gets a fixed narrow width and centred text to fit the two icon
            // buttons in each row.
            AddHeaderCell(builder, 4, "Akcje", "text-center", "width: 100px;");
        }

        /// <summary>
        /// Class and Style are added only when non-null. The skipped sequence numbers are fine,
        /// because the numbers only need to stay fixed and increase within the region.
        /// </summary>
        private static void AddHeaderCell(RenderTreeBuilder builder, int sequence, string text, string? cssClass = null, string? style = null)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudTh>(0);
            if (cssClass != null)
                builder.AddComponentParameter(1, "Class", cssClass);
            if (style != null)
                builder.AddComponentParameter(2, "Style", style);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private void BuildRow(RenderTreeBuilder builder, Customer client)
        {
            // The name cell is built inline, not with AddTextCell, because it can hold a second
            // line with the notes under the bold name.
            builder.OpenComponent<MudTd>(0);
            builder.AddComponentParameter(1, "DataLabel", "Nazwa");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenElement(0, "span");
                cell.AddAttribute(1, "class", "font-bold text-slate-900 dark:text-white");
                cell.AddContent(2, client.Name);
                cell.CloseElement();
                // The notes line is left out entirely for null or empty notes. Unlike the text
                // cells, no placeholder dash is shown.
                if (!string.IsNullOrEmpty(client.Notes))
                {
                    cell.OpenElement(3, "div");
                    cell.AddAttribute(4, "class", "text-xs text-slate-400 truncate max-w-xs");
                    cell.AddContent(5, client.Notes);
                    cell.CloseElement();
                }
            }));
            builder.CloseComponent();

            // Sequences 3, 4 and 5 are region numbers; inside each region AddTextCell's own
            // numbering restarts at 0.
            AddTextCell(builder, 3, "Adres", "text-xs text-slate-600 dark:text-slate-400", client.Address);
            AddTextCell(builder, 4, "Telefon", "font-mono text-xs", client.Phone);
            AddTextCell(builder, 5, "E-mail", "text-xs text-slate-600 dark:text-slate-400", client.Email);

            builder.OpenComponent<MudTd>(6);
            builder.AddComponentParameter(7, "DataLabel", "Akcje");
            builder.AddComponentParameter(8, "Class", "text-center");
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(cell =>
            {
                cell.OpenElement(0, "div");
                cell.AddAttribute(1, "class", "d-flex justify-center gap-1");

                cell.OpenComponent<MudIconButton>(2);
                cell.AddComponentParameter(3, "Icon", EditIcon);
                cell.AddComponentParameter(4, "Color", Color.Warning);
                cell.AddComponentParameter(5, "Size", Size.Small);
                // The lambda captures this row's client, so each button acts on the customer
                // object of its own row.
                cell.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditClient(client)));
                cell.AddComponentParameter(7, "Title", "Edytuj dane");
                cell.CloseComponent();

                cell.OpenComponent<MudIconButton>(8);
                cell.AddComponentParameter(9, "Icon", DeleteIcon);
                cell.AddComponentParameter(10, "Color", Color.Error);
                cell.AddComponentParameter(11, "Size", Size.Small);
                cell.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteClient(client)));
                cell.AddComponentParameter(13, "Title", "Usuń klienta");
                cell.CloseComponent();

                cell.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Null, empty or whitespace-only values render as an em dash. For example, a Phone of "  "
        /// displays "—" and not a blank cell.
        /// </summary>
        private static void AddTextCell(RenderTreeBuilder builder, int sequence, string label, string cssClass, string? value)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudTd>(0);
            builder.AddComponentParameter(1, "DataLabel", label);
            builder.AddComponentParameter(2, "Class", cssClass);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(cell => cell.AddContent(0, string.IsNullOrWhiteSpace(value) ? "—" : value)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Static because it reads no page state. The pager fills the {first_item}, {last_item} and
        /// {all_items} placeholders, giving text such as "11-20 z 42".
        /// </summary>
        private static void BuildPager(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudTablePager>(0);
            builder.AddComponentParameter(1, "PageSizeOptions", new[] { 10, 25, 50 });
            builder.AddComponentParameter(2, "InfoFormat", "{first_item}-{last_item} z {all_items}");
            builder.CloseComponent();
        }

        /// <summary>
        /// The first data load starts here. While it awaits, isLoading stays true from its
        /// initialiser.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadData();
        }

        /// <summary>
        /// Sets isLoading before the await and clears it after the list arrives. The mutation
        /// handlers call this after each repository change, so the table is rebuilt from fresh
        /// data.
        /// </summary>
        private async Task LoadData()
        {
            isLoading = true;
            customers = await CustomerRepo.GetAllAsync();
            isLoading = false;
        }

        /// <summary>
        /// Matches case-insensitively on Name, Address or Phone; Email and Notes are not searched.
        /// For example, "kow" matches a Name of "Kowalski", and "500" matches a phone number
        /// containing those digits.
        /// </summary>
        private bool FilterFunc(Customer customer)
        {
            if (string.IsNullOrWhiteSpace(searchString))
                return true;
                
            // Name is read without a null check, while the optional Address and Phone are checked
            // before Contains is called.
            if (customer.Name.Contains(searchString, StringComparison.OrdinalIgnoreCase))
                return true;

            if (!string.IsNullOrEmpty(customer.Address) && customer.Address.Contains(searchString, StringComparison.OrdinalIgnoreCase))
                return true;

            if (!string.IsNullOrEmpty(customer.Phone) && customer.Phone.Contains(searchString, StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        /// <summary>
        /// Opens ClientDialog with no parameters. It creates a customer only if the dialog closes
        /// without cancelling and returns a Customer in Data.
        /// </summary>
        private async Task OpenDialog()
        {
            var options = new DialogOptions { CloseOnEscapeKey = true, MaxWidth = MaxWidth.Small, FullWidth = true };
            var dialog = await DialogService.ShowAsync<ClientDialog>("Nowy Klient", options);
            var result = await dialog.Result;

            if (result != null && !result.Canceled)
            {
                // The as-cast yields null for any other type of Data, so such a result saves
                // nothing and shows no snackbar.
                var newClient = result.Data as Customer;
                if (newClient != null)
                {
                    await CustomerRepo.CreateAsync(newClient);
                    Snackbar.Add("Zapisano nowego klienta", Severity.Success);
                    await LoadData();
                }
            }
        }

        private async Task EditClient(Customer client)
        {
            // MudBlazor matches DialogParameters keys to the dialog's parameter names, so
            // "Customer" has to match the parameter ClientDialog declares.
            var parameters = new DialogParameters { ["Customer"] = client };
            var options = new DialogOptions { CloseOnEscapeKey = true, MaxWidth = MaxWidth.Small, FullWidth = true };
            
            var dialog = await DialogService.ShowAsync<ClientDialog>("Edycja Klienta", parameters, options);
            var result = await dialog.Result;

            if (result != null && !result.Canceled)
            {
                var updatedClient = result.Data as Customer;
                if (updatedClient != null)
                {
                    // Stores whatever Customer the dialog returned, then reloads so the row shows
                    // the repository's copy.
                    await CustomerRepo.UpdateAsync(updatedClient);
                    Snackbar.Add("Zaktualizowano klienta", Severity.Success);
                    await LoadData();
                }
            }
        }

        private async Task DeleteClient(Customer client)
        {
            // The message box returns true only for the yes button; cancelling or dismissing it
            // gives a non-true result.
            bool? result = await DialogService.ShowMessageBox(
                "Usuwanie klienta", 
                $"Czy na pewno chcesz usunąć klienta {client.Name}?", 
                yesText: "Usuń", cancelText: "Anuluj");

            // Only an explicit true deletes; any other result leaves the data and the list
            // untouched.
            if (result == true)
            {
                // Deletes by Id, then reloads, so the removed row disappears because it is absent
                // from the fresh list.
                await CustomerRepo.DeleteAsync(client.Id);
                Snackbar.Add("Usunięto klienta", Severity.Info);
                await LoadData();
            }
        }
    }
}
