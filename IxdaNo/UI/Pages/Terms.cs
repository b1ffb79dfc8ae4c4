/*
 * Renders a fixed page of license and service terms, written in Polish, at the /terms route inside
 * MainLayout. BuildRenderTree builds the whole tree by hand: a large MudContainer whose child
 * content is a title block, then a bordered panel with five numbered sections and a MudDivider
 * between each pair. The page has no parameters, state or event handlers, so every render produces
 * the same frames. The builder calls must stay balanced and in order: each OpenComponent or
 * OpenElement needs its matching close, and the sequence numbers rise through the source.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using IxdaNo.UI.Layout;

namespace IxdaNo.UI.Pages;

/// <summary>
/// Route makes the component reachable at /terms, and Layout wraps its output in MainLayout without
/// the page naming the layout in its own tree.
/// </summary>
[Route("/terms")]
[Layout(typeof(MainLayout))]
public class Terms : ComponentBase
{
    /// <summary>
    /// The sequence numbers 0 to 19 are fixed per call site, so Blazor's diff can match frames
    /// between renders. When sections are added or moved, keep each number a unique literal rather
    /// than computing it at run time.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        // The container opened here stays open until the final CloseComponent. Its parameters and
        // the ChildContent attribute must all be added before that close.
        builder.OpenComponent<MudContainer>(0);
        // MaxWidth.Large is passed as a typed enum parameter, so a misspelled value fails at
        // compile time rather than at render.
        builder.AddComponentParameter(1, "MaxWidth", MaxWidth.Large);
        // The class string is passed through unchanged as utility classes: vertical padding, with
        // a larger bottom padding overriding the bottom side.
        builder.AddComponentParameter(2, "Class", "py-8 pb-16");
        // The child content runs later with its own builder, so everything inside must write to
        // content; writing to the outer builder here would put frames in the wrong tree.
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => {
            // AddMarkupContent inserts the string as raw HTML without encoding, so the heading and
            // subtitle must be well-formed markup. The C# escapes keep the inner quotes intact.
            content.AddMarkupContent(4, "<div class=\"mb-6\"><h1 class=\"text-2xl font-bold text-slate-900 dark:text-white\">Regulamin Licencji i Świadczenia Usług IxdaNo</h1>\n        <p class=\"text-xs text-slate-500 dark:text-slate-400\">Warunki użytkowania oprogramowania desktopowego i usług chmurowych (B2B)</p></div>\n\n    ");
            // This div is the bordered panel that holds all five sections. The CloseElement at the
            // end of the fragment closes it.
            content.OpenElement(5, "div");
            // The class attribute has to come right after OpenElement. An attribute added after
            // any child frame would be rejected.
            content.AddAttribute(6, "class", "pa-6 border border-slate-300 dark:border-slate-800 bg-white dark:bg-slate-900 rounded space-y-6 text-sm text-slate-700 dark:text-slate-300 leading-relaxed");
            content.AddMarkupContent(7, "<div><h2 class=\"text-base font-bold text-slate-900 dark:text-white mb-2\">§1. Postanowienia Ogólne i Definicje</h2>\n            <p class=\"mb-2\">\n                1. Niniejszy Regulamin określa zasady korzystania ze specjalistycznego oprogramowania desktopowego <b>IxdaNo</b> przeznaczonego do sporządzania, weryfikacji normatywnej oraz archiwizacji protokołów pomiarów instalacji elektrycznych zgodnie z normą PN-HD 60364-6.\n            </p>\n            <p class=\"mb-2\">\n                2. Producentem i Usługodawcą oprogramowania jest zespół <b>IxdaNo Systems</b> (kontakt: <b>kontakt@pomiary-soft.example</b>, serwis oficjalny: <b>https://pomiary-soft.example</b>).\n            </p>\n            <p>\n                3. Oprogramowanie przeznaczone jest do użytku profesjonalnego (B2B) przez osoby fizyczne prowadzące działalność gospodarczą, przedsiębiorstwa instalacyjno-elektryczne oraz uprawnionych pomiarowców posiadających świadectwa kwalifikacyjne SEP (grupa G1: Eksploatacja / Dozór).\n            </p></div>\n\n        ");
            // MudDivider takes no parameters here, so it is opened and closed at once to draw a
            // separator between sections.
            content.OpenComponent<MudDivider>(8);
            content.CloseComponent();
            // This whitespace-only markup keeps the same spacing between the divider and the next
            // section that the surrounding markup strings carry.
            content.AddMarkupContent(9, "\n\n        ");
            // Each section is one markup frame holding its heading and three paragraphs. Editing a
            // section's text only changes this string and leaves the frame structure as it is.
            content.AddMarkupContent(10, "<div><h2 class=\"text-base font-bold text-slate-900 dark:text-white mb-2\">§2. Model Licencyjny i Wersja Próbna</h2>\n            <p class=\"mb-2\">\n                1. <b>Okres próbny (Trial):</b> Każdy użytkownik po zainstalowaniu programu otrzymuje bezpłatny, pełnofunkcjonalny 30-dniowy dostęp testowy bez wymogu podawania karty płatniczej.\n            </p>\n            <p class=\"mb-2\">\n                2. <b>Licencja Wieczysta (Lifetime License):</b> Po zakończeniu okresu próbnego dalsze użytkowanie wymaga zakupu jednorazowej licencji wieczystej. Licencja uprawnia do bezterminowego korzystania z programu w trybie lokalnym (offline) na urządzeniu użytkownika bez żadnych cyklicznych opłat abonamentowych za sam rdzeń programu.\n            </p>\n            <p>\n                3. <b>Usługa Chmurowa (Cloud Sync):</b> W cenie zakupu licencji wieczystej Użytkownik otrzymuje 12 miesięcy bezpłatnej synchronizacji chmurowej i zdalnego backupu. Po 12 miesiącach synchronizacja chmurowa może zostać opcjonalnie przedłużona, natomiast program offline oraz lokalna baza SQLite i lokalna synchronizacja P2P pozostają aktywne na zawsze.\n            </p></div>\n\n        ");
            content.OpenComponent<MudDivider>(11);
            content.CloseComponent();
            content.AddMarkupContent(12, "\n\n        ");
            content.AddMarkupContent(13, "<div><h2 class=\"text-base font-bold text-slate-900 dark:text-white mb-2\">§3. Architektura Offline-First i Własność Danych</h2>\n            <p class=\"mb-2\">\n                1. Oprogramowanie IxdaNo działa w architekturze <b>Offline-First</b>. Wszystkie bazy danych, dane klientów, protokoły oraz zdjęcia urządzeń przechowywane są w lokalnym katalogu aplikacji użytkownika (SQLite).\n            </p>\n            <p class=\"mb-2\">\n                2. Użytkownik posiada 100% wyłączności i praw do utworzonych protokołów oraz danych swoich klientów. Producent oprogramowania nie ma wglądu w lokalne bazy danych Użytkownika bez jego wyraźnej zgody (np. w celach diagnostycznych).\n            </p>\n            <p>\n                3. Użytkownik ma w każdej chwili możliwość wyeksportowania pełnej bazy danych (backup SQLite), jak również eksportu protokołów do formatu PDF i arkusza CSV/Excel.\n            </p></div>\n\n        ");
            content.OpenComponent<MudDivider>(14);
            content.CloseComponent();
            content.AddMarkupContent(15, "\n\n        ");
            content.AddMarkupContent(16, "<div><h2 class=\"text-base font-bold text-slate-900 dark:text-white mb-2\">§4. Odpowiedzialność Zawodowa Pomiarowca</h2>\n            <p class=\"mb-2\">\n                1. IxdaNo jest narzędziem wspomagającym obliczenia techniczne (np. weryfikacja warunku SWZ, czasu zadziałania RCD, rezystancji izolacji) zgodnie z polskimi normami.\n            </p>\n            <p class=\"mb-2\">\n                2. Wyłączną odpowiedzialność merytoryczną i prawną za rzetelność przeprowadzonych badań, stan techniczny badanej instalacji oraz podpisanie protokołu ponosi osoba uprawniona (pomiarowiec) sporządzająca protokół.\n            </p>\n            <p>\n                3. Producent oprogramowania nie ponosi odpowiedzialności za błędne pomiary wynikające z wadliwej aparatury pomiarowej, braku ważnego świadectwa wzorcowania miernika lub nieprawidłowego wprowadzenia nastaw zabezpieczeń.\n            </p></div>\n\n        ");
            content.OpenComponent<MudDivider>(17);
            content.CloseComponent();
            content.AddMarkupContent(18, "\n\n        ");
            // The last section ends without a divider or trailing whitespace, so nothing sits
            // between it and the panel's closing tag.
            content.AddMarkupContent(19, "<div><h2 class=\"text-base font-bold text-slate-900 dark:text-white mb-2\">§5. Wymagania Techniczne i Płatności</h2>\n            <p class=\"mb-2\">\n                1. Oprogramowanie wymaga systemu operacyjnego Windows 10 / Windows 11 (64-bit) ze środowiskiem WebView2 / .NET 9.\n            </p>\n            <p class=\"mb-2\">\n                2. Płatności realizowane są za pośrednictwem oficjalnych kanałów dystrybucji (Microsoft Store, zintegrowane bramki płatności na pomiary-soft.example).\n            </p>\n            <p>\n                3. Zgłoszenia serwisowe, sugestie rozwojowe oraz reklamacje należy kierować drogą elektroniczną na adres: <b>kontakt@pomiary-soft.example</b>. Odpowiedzi udzielane są w ciągu 14 dni roboczych.\n            </p></div>");
            // The panel must close inside the fragment, because the fragment's frames have to be
            // balanced on their own.
            content.CloseElement();
        }));
        // This closes the MudContainer opened at sequence 0 and leaves the outer builder balanced.
        builder.CloseComponent();
    }
}
