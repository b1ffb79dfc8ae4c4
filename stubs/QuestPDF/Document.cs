// Stand-in for QuestPDF (not served by NuGet here): the document and page, laid out and then drawn with PDFsharp.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public class PageDescriptor
{
    internal (float W, float H) PageSize = PageSizes.A4;
    internal float Margins;
    internal string? Color;
    internal TextStyle Style = new();
    internal Slot HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

    public void Size((float W, float H) size) => PageSize = size;
    public void Margin(float value, Unit unit) => Margins = ContainerExtensions.Pt(value, unit);
    public void PageColor(string color) => Color = color;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(new TextStyle());
    public IContainer Header() => HeaderSlot;
    public IContainer Content() => ContentSlot;
    public IContainer Footer() => FooterSlot;
}

public class Document
{
    readonly PageDescriptor page = new();

    static Document() => GlobalFontSettings.FontResolver = new DejaVuResolver();

    public static Document Create(Action<Document> content)
    {
        var d = new Document();
        content(d);
        return d;
    }

    /// <summary>
    /// Every call configures the same single PageDescriptor, so a second Page call changes the
    /// first instead of adding pages of its own, whereas QuestPDF adds a separate page set for each
    /// call.
    /// </summary>
    public void Page(Action<PageDescriptor> content) => content(page);

    // Pass 1 places the content on pages; pass 2 draws every page with header and footer.
    public byte[] GeneratePdf()
    {
        var (pw, ph) = page.PageSize;
        float m = page.Margins, w = pw - 2 * m;
        var c = new Ctx { Style = page.Style, G = XGraphics.CreateMeasureContext(new XSize(pw, ph), XGraphicsUnit.Point, XPageDirection.Downwards) };
        float headerH = page.HeaderSlot.Measure(c, w), footerH = page.FooterSlot.Measure(c, w);
        c.Top = m + headerH;
        c.Bottom = ph - m - footerH;
        c.NewPage();
        page.ContentSlot.Place(c, m, w);

        var pdf = new PdfDocument();
        c.Total = c.Pages.Count;
        foreach (var items in c.Pages)
        {
            var p = pdf.AddPage();
            p.Width = XUnit.FromPoint(pw);
            p.Height = XUnit.FromPoint(ph);
            using var g = XGraphics.FromPdfPage(p);
            c.G = g;
            c.Page++;
            if (page.Color != null) g.DrawRectangle(new XSolidBrush(Ctx.Color(page.Color)), 0, 0, pw, ph);
            page.HeaderSlot.Draw(c, m, m, w, headerH);
            foreach (var (e, x, y, ew, eh) in items) e.Draw(c, x, y, ew, eh);
            page.FooterSlot.Draw(c, m, ph - m - footerH, w, footerH);
        }
        var ms = new MemoryStream();
        pdf.Save(ms);
        return ms.ToArray();
    }

    // Every family maps to DejaVu Sans (regular or bold), so Polish letters and symbols print.
    class DejaVuResolver : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new(bold ? "DejaVuSans-Bold" : "DejaVuSans");
        public byte[] GetFont(string faceName) => File.ReadAllBytes($"/usr/share/fonts/truetype/dejavu/{faceName}.ttf");
    }
}
