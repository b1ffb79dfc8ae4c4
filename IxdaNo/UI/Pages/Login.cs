/*
 * Draws the login card by hand with RenderTreeBuilder calls. The card shows either a two-tab
 * sign-in/sign-up view or a password-reset form, chosen by isResetMode. The async handlers SignIn,
 * SignUp and ResetPassword call the injected Supabase client's Auth API and report each outcome as
 * a snackbar message. Every form shares the email, password and loading fields, so text typed in
 * one tab is still there in the other tab and in the reset form, and one pending request disables
 * every submit button. Each call to AddTextField or AddSubmitButton sits inside its own region, so
 * the helper's sequence numbers, which start at 0, never collide with the caller's.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using IxdaNo.UI.Layout;

namespace IxdaNo.UI.Pages
{
    [Layout(typeof(EmptyLayout))]
    [Route("/login")]
    public class Login : ComponentBase
    {
        /// <summary>
        /// Material icon drawn large above the title in BuildCardContent.
        /// </summary>
        private const string LogoIcon = Icons.Material.Filled.Bolt;

        /// <summary>
        /// Bound to the e-mail fields of the sign-in tab, the sign-up tab and the reset form. It
        /// starts empty, so the IsNullOrWhiteSpace checks in the handlers reject a form that was
        /// never touched.
        /// </summary>
        private string email = "";
        /// <summary>
        /// Shared by the sign-in and sign-up password fields and sent unchanged to whichever Auth
        /// call runs.
        /// </summary>
        private string password = "";
        /// <summary>
        /// True from just before an Auth call until that call's finally block runs. Each submit
        /// button gets it as Disabled and shows a spinner instead of its caption while it is true.
        /// </summary>
        private bool loading = false;
        /// <summary>
        /// Chooses between the tabs and the reset form in BuildCardContent. The forgot-password
        /// link sets it true; the cancel button and every finished reset attempt set it back to
        /// false.
        /// </summary>
        private bool isResetMode = false;
        /// <summary>
        /// Checkbox state on the sign-up tab. It gates only the sign-up button and SignUp, and
        /// nothing resets it after an account is created.
        /// </summary>
        private bool _agreedToTerms = false;

        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        [Inject] private NavigationManager NavManager { get; set; } = default!;

        /// <summary>
        /// Client whose Auth member serves all three handlers.
        /// </summary>
        [Inject] private Supabase.Client Supabase { get; set; } = default!;

        /// <summary>
        /// Builds a full-viewport-height container that centres a paper card at most 400px wide.
        /// The card body is passed as the method group BuildCardContent, so it is rebuilt on each
        /// render and reads the fields' current values.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudContainer>(0);
            builder.AddComponentParameter(1, "MaxWidth", MaxWidth.ExtraExtraLarge);
            builder.AddComponentParameter(2, "Class", "d-flex justify-center align-center");
            builder.AddComponentParameter(3, "Style", "min-height: 100vh");
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(container =>
            {
                container.OpenComponent<MudPaper>(5);
                container.AddComponentParameter(6, "Class", "pa-8");
                container.AddComponentParameter(7, "Elevation", 4);
                container.AddComponentParameter(8, "Width", "100%");
                container.AddComponentParameter(9, "MaxWidth", "400px");
                container.AddComponentParameter(10, "ChildContent", (RenderFragment)BuildCardContent);
                container.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void BuildCardContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex justify-center mb-4");
            builder.OpenComponent<MudIcon>(2);
            builder.AddComponentParameter(3, "Icon", LogoIcon);
            builder.AddComponentParameter(4, "Color", Color.Primary);
            builder.AddComponentParameter(5, "Size", Size.Large);
            builder.AddComponentParameter(6, "Style", "font-size: 3rem;");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenComponent<MudText>(7);
            builder.AddComponentParameter(8, "Typo", Typo.h4);
            builder.AddComponentParameter(9, "Align", Align.Center);
            builder.AddComponentParameter(10, "Style", "font-weight: 700;");
            builder.AddComponentParameter(11, "GutterBottom", true);
            builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(title => title.AddContent(13, "IxdaNo")));
            builder.CloseComponent();

            // The two branches use distinct region sequence numbers, 14 and 15. Switching modes is
            // therefore diffed as swapping one subtree for another rather than matching unrelated
            // children by number.
            if (isResetMode)
            {
                builder.OpenRegion(14);
                BuildResetForm(builder);
                builder.CloseRegion();
            }
            else
            {
                builder.OpenRegion(15);
                BuildTabs(builder);
                builder.CloseRegion();
            }
        }

        /// <summary>
        /// Builds the reset form: a hint, an e-mail field bound directly instead of through
        /// AddTextField (so it sets Required and keeps the default margin), a submit button that
        /// calls ResetPassword, and a text button that leaves reset mode.
        /// </summary>
        private void BuildResetForm(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudText>(0);
            builder.AddComponentParameter(1, "Typo", Typo.body1);
            builder.AddComponentParameter(2, "Align", Align.Center);
            builder.AddComponentParameter(3, "Class", "mb-4");
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(hint => hint.AddMarkupContent(5, "Podaj e-mail, aby zresetować hasło.")));
            builder.CloseComponent();

            builder.OpenComponent<MudForm>(6);
            builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(form =>
            {
                form.OpenComponent<MudTextField<string>>(8);
                form.AddComponentParameter(9, "Label", "E-mail");
                form.AddComponentParameter(10, "Variant", Variant.Outlined);
                form.AddComponentParameter(11, "InputType", InputType.Email);
                form.AddComponentParameter(12, "Required", true);
                form.AddComponentParameter(13, "Value", email);
                // Writes into the shared email field, so an address typed here is still filled in
                // after returning to the tabs.
                form.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, value => email = value));
                form.CloseComponent();

                form.OpenRegion(15);
                // Passes a null size, so AddSubmitButton adds no Size parameter and the button
                // keeps MudButton's default size.
                AddSubmitButton(form, Color.Warning, null, "mt-4 py-3", ResetPassword, loading, "WYŚLIJ LINK RESETUJĄCY");
                form.CloseRegion();

                form.OpenComponent<MudButton>(16);
                form.AddComponentParameter(17, "Variant", Variant.Text);
                form.AddComponentParameter(18, "FullWidth", true);
                form.AddComponentParameter(19, "Class", "mt-2");
                // Only flips the mode back. The typed e-mail is kept and no request is sent.
                form.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { isResetMode = false; }));
                form.AddComponentParameter(21, "ChildContent", (RenderFragment)(cancel => cancel.AddContent(22, "Anuluj")));
                form.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds two tab panels, each wrapping a MudForm whose content comes from BuildSignInForm
        /// or BuildSignUpForm. Both forms bind the same email and password fields, so switching
        /// tabs keeps what was typed.
        /// </summary>
        private void BuildTabs(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudTabs>(0);
            builder.AddComponentParameter(1, "Centered", true);
            builder.AddComponentParameter(2, "Color", Color.Primary);
            builder.AddComponentParameter(3, "ApplyEffectsToContainer", true);
            builder.AddComponentParameter(4, "PanelClass", "pt-4");
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(tabs =>
            {
                tabs.OpenComponent<MudTabPanel>(6);
                tabs.AddComponentParameter(7, "Text", "Logowanie");
                tabs.AddComponentParameter(8, "ChildContent", (RenderFragment)(panel =>
                {
                    panel.OpenComponent<MudForm>(9);
                    panel.AddComponentParameter(10, "ChildContent", (RenderFragment)BuildSignInForm);
                    panel.CloseComponent();
                }));
                tabs.CloseComponent();

                tabs.OpenComponent<MudTabPanel>(11);
                tabs.AddComponentParameter(12, "Text", "Rejestracja");
                tabs.AddComponentParameter(13, "ChildContent", (RenderFragment)(panel =>
                {
                    panel.OpenComponent<MudForm>(14);
                    panel.AddComponentParameter(15, "ChildContent", (RenderFragment)BuildSignUpForm);
                    panel.CloseComponent();
                }));
                tabs.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds the e-mail and password fields, the forgot-password link and the sign-in button.
        /// Each helper call gets its own region number (0, 1, 10) so its internal numbering can
        /// restart at 0.
        /// </summary>
        private void BuildSignInForm(RenderTreeBuilder builder)
        {
            builder.OpenRegion(0);
            AddTextField(builder, "E-mail", InputType.Email, email, value => email = value, null);
            builder.CloseRegion();

            builder.OpenRegion(1);
            AddTextField(builder, "Hasło", InputType.Password, password, value => password = value, "mt-3");
            builder.CloseRegion();

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "d-flex justify-end mt-1");
            builder.OpenComponent<MudLink>(4);
            // Opens the reset form. Because email is shared, an address already typed here carries
            // over into it.
            builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { isResetMode = true; }));
            builder.AddComponentParameter(6, "Underline", Underline.Hover);
            builder.AddComponentParameter(7, "Typo", Typo.caption);
            builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(link => link.AddMarkupContent(9, "Zapomniałeś hasła?")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenRegion(10);
            AddSubmitButton(builder, Color.Primary, Size.Large, "mt-6 py-3", SignIn, loading, "ZALOGUJ SIĘ");
            builder.CloseRegion();
        }

        /// <summary>
        /// Same two fields as sign-in, plus a length hint, the terms checkbox and the sign-up
        /// button.
        /// </summary>
        private void BuildSignUpForm(RenderTreeBuilder builder)
        {
            builder.OpenRegion(0);
            AddTextField(builder, "E-mail", InputType.Email, email, value => email = value, null);
            builder.CloseRegion();

            builder.OpenRegion(1);
            AddTextField(builder, "Hasło", InputType.Password, password, value => password = value, "mt-3");
            builder.CloseRegion();

            builder.OpenComponent<MudText>(2);
            builder.AddComponentParameter(3, "Typo", Typo.caption);
            builder.AddComponentParameter(4, "Class", "mt-1 mb-2");
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(hint => hint.AddMarkupContent(6, "Min. 6 znaków.")));
            builder.CloseComponent();

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "d-flex mt-3 mb-2");
            builder.OpenComponent<MudCheckBox<bool>>(9);
            builder.AddComponentParameter(10, "Color", Color.Primary);
            builder.AddComponentParameter(11, "Size", Size.Small);
            builder.AddComponentParameter(12, "Dense", true);
            builder.AddComponentParameter(13, "Value", _agreedToTerms);
            // The callback runs through EventCallback with this component as receiver, so ticking
            // the box triggers a re-render and the button's Disabled value below is recomputed.
            builder.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _agreedToTerms = value));
            builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(label =>
            {
                label.OpenComponent<MudText>(16);
                label.AddComponentParameter(17, "Typo", Typo.caption);
                label.AddComponentParameter(18, "ChildContent", (RenderFragment)(terms => terms.AddMarkupContent(19,
                    "Akceptuję " +
                    "<a href=\"https://portal.example/terms.html\" target=\"_blank\" style=\"color:var(--mud-palette-primary); font-weight:bold;\">Regulamin</a> i " +
                    "<a href=\"https://portal.example/privacy.html\" target=\"_blank\" style=\"color:var(--mud-palette-primary); font-weight:bold;\">Politykę Prywatności</a>.")));
                label.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenRegion(20);
            // Disabled is loading OR not agreed. For example, loading false with the box unticked
            // gives true, yet the caption still shows, because the spinner depends on loading
            // alone.
            AddSubmitButton(builder, Color.Secondary, Size.Large, "mt-2 py-3", SignUp, loading || !_agreedToTerms, "ZAŁÓŻ KONTO");
            builder.CloseRegion();
        }

        /// <summary>
        /// Adds one outlined, dense text field whose ValueChanged runs onChange through an
        /// EventCallback on this component. The callback writes the new value into the caller's
        /// field and re-renders.
        /// </summary>
        private void AddTextField(RenderTreeBuilder builder, string label, InputType inputType, string value, Action<string> onChange, string? cssClass)
        {
            builder.OpenComponent<MudTextField<string>>(0);
            builder.AddComponentParameter(1, "Label", label);
            builder.AddComponentParameter(2, "Variant", Variant.Outlined);
            builder.AddComponentParameter(3, "Margin", Margin.Dense);
            builder.AddComponentParameter(4, "InputType", inputType);
            // Class is added only when a value is given. Skipping sequence number 5 is allowed,
            // because sequence numbers must only increase.
            if (cssClass != null)
            {
                builder.AddComponentParameter(5, "Class", cssClass);
            }
            builder.AddComponentParameter(6, "Value", value);
            builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, onChange));
            builder.CloseComponent();
        }

        /// <summary>
        /// Adds a full-width filled button that calls onClick through an EventCallback. When size
        /// is null, no Size parameter is added.
        /// </summary>
        private void AddSubmitButton(RenderTreeBuilder builder, Color color, Size? size, string cssClass, Func<Task> onClick, bool disabled, string text)
        {
            builder.OpenComponent<MudButton>(0);
            builder.AddComponentParameter(1, "Variant", Variant.Filled);
            builder.AddComponentParameter(2, "Color", color);
            builder.AddComponentParameter(3, "FullWidth", true);
            if (size.HasValue)
            {
                builder.AddComponentParameter(4, "Size", size.Value);
            }
            builder.AddComponentParameter(5, "Class", cssClass);
            builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.AddComponentParameter(7, "Disabled", disabled);
            builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(content =>
            {
                // Reads the loading field, not the disabled argument. A button disabled only by
                // the unticked terms box therefore keeps its caption.
                if (loading)
                {
                    content.OpenComponent<MudProgressCircular>(9);
                    content.AddComponentParameter(10, "Class", "ms-n1");
                    content.AddComponentParameter(11, "Size", Size.Small);
                    content.AddComponentParameter(12, "Indeterminate", true);
                    content.CloseComponent();
                }
                else
                {
                    content.OpenComponent<MudText>(13);
                    content.AddComponentParameter(14, "ChildContent", (RenderFragment)(caption => caption.AddMarkupContent(15, text)));
                    content.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Checks that both fields are filled, calls Auth.SignIn, and navigates to the root after a
        /// non-null session. Failures are mapped to user messages by matching text in the exception
        /// message.
        /// </summary>
        private async Task SignIn()
        {
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                Snackbar.Add("Podaj e-mail i hasło.", Severity.Warning);
                return;
            }

            // Set before the await: Blazor renders when the event handler's synchronous part
            // returns at the first await, so the spinner shows during the request, and it renders
            // again when the task completes.
            loading = true;

            try
            {
                var session = await Supabase.Auth.SignIn(email, password);

                // A null session leaves the page as it is: no message, no navigation, and finally
                // still clears loading.
                if (session != null)
                {
                    Snackbar.Add("Witaj w IxdaNo!", Severity.Success);
                    NavManager.NavigateTo("/");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[DEBUG REJESTRACJI]: " + ex.Message);
                // Checked in order by substring. A message containing neither known code falls
                // through to the generic error.
                if (ex.Message.Contains("invalid_credentials"))
                {
                    Snackbar.Add("Nieprawidłowy adres e-mail lub hasło.", Severity.Error);
                }
                else if (ex.Message.Contains("email_not_confirmed"))
                {
                    Snackbar.Add("Potwierdź swój adres e-mail, klikając w link ze skrzynki.", Severity.Warning);
                }
                else
                {
                    Snackbar.Add("Wystąpił błąd podczas logowania.", Severity.Error);
                }
            }
            finally
            {
                loading = false;
            }
        }

        /// <summary>
        /// Checks the fields and the terms box, calls Auth.SignUp, and picks a success or
        /// confirm-your-e-mail message from the returned session's user. Exceptions are classified
        /// by substrings of their message.
        /// </summary>
        private async Task SignUp()
        {
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                Snackbar.Add("Wypełnij wszystkie pola.", Severity.Warning);
                return;
            }

            // Repeats the button's Disabled rule inside the handler, so SignUp refuses to run
            // without consent even if the click reaches it.
            if (!_agreedToTerms)
            {
                Snackbar.Add("Musisz zaakceptować regulamin!", Severity.Warning);
                return;
            }

            loading = true;

            try
            {
                var session = await Supabase.Auth.SignUp(email, password);

                // A user with at least one identity gets the account-created message. A null
                // session, a null user, or a user with Identities.Count of 0 falls to the
                // confirm-by-e-mail info message.
                if (session?.User != null &&
                    session.User.Identities.Count > 0)
                {
                    Snackbar.Add("Konto utworzone! Zaloguj się.", Severity.Success);
                }
                else
                {
                    Snackbar.Add("Sprawdź e-mail, aby potwierdzić konto.", Severity.Info);
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("email_not_confirmed"))
                {
                    Snackbar.Add("Potwierdź swój adres e-mail, klikając w link ze skrzynki.", Severity.Info);   
                }
                else if (ex.Message.Contains("already registered") || ex.Message.Contains("exists"))
                {
                    Snackbar.Add("Konto z tym adresem e-mail już istnieje! Przejdź do logowania.", Severity.Warning);
                }
                else if (ex.Message.Contains("weak_password"))
                {
                    Snackbar.Add("Hasło jest zbyt słabe. Użyj co najmniej 6 znaków.", Severity.Warning);
                }
                else
                {
                    Snackbar.Add("Wystąpił błąd podczas rejestracji.", Severity.Error);
                }
            }
            finally
            {
                loading = false;
            }
        }

        /// <summary>
        /// Requires a non-blank e-mail, then calls Auth.ResetPasswordForEmail and leaves reset mode
        /// however the call ends.
        /// </summary>
        private async Task ResetPassword()
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                Snackbar.Add("Podaj adres e-mail!", Severity.Warning);
                return;
            }

            loading = true;

            try
            {
                await Supabase.Auth.ResetPasswordForEmail(email);

                Snackbar.Add("Jeśli e-mail istnieje w bazie, wysłano na niego link resetujący.", Severity.Success);
                isResetMode = false;
            }
            catch (Exception)
            {
                Snackbar.Add("Jeśli e-mail istnieje w bazie, wysłano na niego link resetujący.", Severity.Success);
                isResetMode = false;
            }
            finally
            {
                // Clears the spinner for both outcomes. Since isResetMode was also set false, the
                // re-render after the task shows the tabs again.
                loading = false;
            }
        }
    }
}
