// Stand-in for QuestPDF (not served by NuGet here): the layout elements, measured and drawn with PDFsharp.
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

// Layout pass state (pages of placed elements) and, in the draw pass, the page being drawn.
internal class Ctx
{
    internal XGraphics G = null!;
    internal TextStyle Style = new();
    internal int Page, Total;
    internal float Top, Bottom, Y;
    internal List<List<(El E, float X, float Y, float W, float H)>> Pages = new();
    readonly Dictionary<(float, bool), XFont> fonts = new();

    internal void NewPage() { Pages.Add(new()); Y = Top; }

    internal XFont Font(float size, bool bold)
    {
        if (!fonts.TryGetValue((size, bold), out var f))
            fonts[(size, bold)] = f = new XFont("DejaVu Sans", size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular,
                new XPdfFontOptions(PdfSharp.Pdf.PdfFontEncoding.Unicode));
        return f;
    }

    internal static XColor Color(string hex)
    {
        int v = Convert.ToInt32(hex.TrimStart('#'), 16);
        return XColor.FromArgb(v >> 16 & 255, v >> 8 & 255, v & 255);
    }
}

// Base element: an empty slot for one child; measuring and drawing pass through to it.
// Place() puts the element on the current page whole, or starts a new page when it does not fit.
internal class El : IContainer
{
    internal El? Child;
    internal virtual float Measure(Ctx c, float w) => Child?.Measure(c, w) ?? 0;
    internal virtual float Width(Ctx c, float w) => Child?.Width(c, w) ?? w;
    internal virtual void Draw(Ctx c, float x, float y, float w, float h) => Child?.Draw(c, x, y, w, h);

    internal virtual void Place(Ctx c, float x, float w)
    {
        float h = Measure(c, w);
        // An element that does not fit in the space left moves whole to the next page, and one
        // taller than a page is placed anyway and runs past the bottom margin; QuestPDF instead
        // splits a text block's lines across pages.
        if (c.Y + h > c.Bottom && c.Y > c.Top) c.NewPage();
        c.Pages[^1].Add((this, x, c.Y, w, h));
        c.Y += h;
    }
}

// A slot whose content may flow over pages.
internal class Slot : El
{
    internal int Span = 1;
    internal override void Place(Ctx c, float x, float w) => Child?.Place(c, x, w);
}

internal class PageBreakEl : El
{
    internal override void Place(Ctx c, float x, float w) { if (c.Y > c.Top) c.NewPage(); }
}

internal class Pad(float l, float t, float r, float b) : El
{
    internal override float Measure(Ctx c, float w) => base.Measure(c, w - l - r) + t + b;
    internal override void Draw(Ctx c, float x, float y, float w, float h) => base.Draw(c, x + l, y + t, w - l - r, h - t - b);
    internal override void Place(Ctx c, float x, float w) { c.Y += t; Child?.Place(c, x + l, w - l - r); c.Y += b; }
}

// Background and/or border. Content taller than a page flows on without them.
internal class Box : El
{
    internal string? Fill;
    internal float Line;
    internal bool BottomOnly;
    internal string LineColor = "#000000";

    internal override void Draw(Ctx c, float x, float y, float w, float h)
    {
        if (Fill != null) c.G.DrawRectangle(new XSolidBrush(Ctx.Color(Fill)), x, y, w, h);
        base.Draw(c, x, y, w, h);
        if (Line <= 0) return;
        var pen = new XPen(Ctx.Color(LineColor), Line);
        if (BottomOnly) c.G.DrawLine(pen, x, y + h, x + w, y + h);
        else c.G.DrawRectangle(pen, x, y, w, h);
    }

    internal override void Place(Ctx c, float x, float w)
    {
        if (Measure(c, w) > c.Bottom - c.Top) Child?.Place(c, x, w);
        else base.Place(c, x, w);
    }
}

// Fixed height, or minimum height.
internal class SizeEl(float height, bool min) : El
{
    internal override float Measure(Ctx c, float w) => min ? Math.Max(height, base.Measure(c, w)) : height;
}

// H/V: 0 = left/top, 0.5 = centre, 1 = right/bottom; null stretches the child.
internal class Align(float? hor, float? ver) : El
{
    internal override void Draw(Ctx c, float x, float y, float w, float h)
    {
        float cw = hor == null ? w : Math.Min(w, base.Width(c, w));
        float ch = ver == null ? h : Math.Min(h, base.Measure(c, cw));
        base.Draw(c, x + (w - cw) * (hor ?? 0), y + (h - ch) * (ver ?? 0), cw, ch);
    }
}

internal class ColumnEl : El
{
    internal List<El> Items = new();
    internal float Spacing;
    internal int HeaderRows; // table header rows, repeated on each page

    internal override float Measure(Ctx c, float w) =>
        Items.Sum(i => i.Measure(c, w)) + Spacing * Math.Max(0, Items.Count - 1);

    internal override void Draw(Ctx c, float x, float y, float w, float h)
    {
        foreach (var i in Items)
        {
            float ih = i.Measure(c, w);
            i.Draw(c, x, y, w, ih);
            y += ih + Spacing;
        }
    }

    internal override void Place(Ctx c, float x, float w)
    {
        for (int n = 0; n < Items.Count; n++)
        {
            if (n > 0) c.Y += Spacing;
            if (HeaderRows > 0 && n >= HeaderRows && c.Y > c.Top && c.Y + Items[n].Measure(c, w) > c.Bottom)
            {
                c.NewPage();
                for (int k = 0; k < HeaderRows; k++) Items[k].Place(c, x, w);
            }
            Items[n].Place(c, x, w);
        }
    }
}

// Items side by side: relative weight or constant width; every item gets the row height.
internal class RowEl : El
{
    internal List<(bool Rel, float Size, El E)> Items = new();
    internal float Spacing;

    float[] Widths(float w)
    {
        float free = w - Items.Where(i => !i.Rel).Sum(i => i.Size) - Spacing * (Items.Count - 1);
        float rel = Items.Where(i => i.Rel).Sum(i => i.Size);
        return Items.Select(i => i.Rel ? free * i.Size / rel : i.Size).ToArray();
    }

    internal override float Measure(Ctx c, float w)
    {
        var ws = Widths(w);
        return Items.Select((i, n) => i.E.Measure(c, ws[n])).DefaultIfEmpty(0).Max();
    }

    internal override void Draw(Ctx c, float x, float y, float w, float h)
    {
        var ws = Widths(w);
        for (int n = 0; n < Items.Count; n++)
        {
            Items[n].E.Draw(c, x, y, ws[n], h);
            x += ws[n] + Spacing;
        }
    }

    // Splits cells into rows of the given column weights (cells span Slot.Span columns).
    internal static List<El> Rows(IEnumerable<Slot> cells, List<float> cols, float spacing)
    {
        var rows = new List<El>();
        RowEl? row = null;
        int at = 0;
        foreach (var cell in cells)
        {
            if (row == null || at + cell.Span > cols.Count) { rows.Add(row = new RowEl { Spacing = spacing }); at = 0; }
            row.Items.Add((true, cols.Skip(at).Take(cell.Span).Sum(), cell));
            at += cell.Span;
        }
        if (row != null && at < cols.Count) row.Items.Add((true, cols.Skip(at).Sum(), new Slot()));
        return rows;
    }
}

internal class ImageEl(byte[] bytes) : El
{
    readonly XImage img = XImage.FromStream(new MemoryStream(bytes));

    internal override float Measure(Ctx c, float w) => w * img.PixelHeight / img.PixelWidth;

    internal override void Draw(Ctx c, float x, float y, float w, float h)
    {
        float s = Math.Min(w / img.PixelWidth, h / img.PixelHeight), iw = img.PixelWidth * s, ih = img.PixelHeight * s;
        c.G.DrawImage(img, x + (w - iw) / 2, y + (h - ih) / 2, iw, ih);
    }
}

// Spans wrapped word by word into lines of the box width.
internal class TextEl(TextDescriptor d) : El
{
    List<(float W, float H, List<(float X, string S, XFont F, string Col)> Runs)> Lines(Ctx c, float w)
    {
        var lines = new List<(float, float, List<(float, string, XFont, string)>)>();
        var runs = new List<(float, string, XFont, string)>();
        float x = 0, lw = 0, lh = 0;
        void Flush() { lines.Add((lw, lh, runs)); runs = new(); x = lw = lh = 0; }

        foreach (var s in d.Spans)
        {
            var font = c.Font(s.Size ?? c.Style.Size ?? 12, s.IsBold ?? c.Style.IsBold ?? false);
            string text = s.Kind == 1 ? c.Page.ToString() : s.Kind == 2 ? c.Total.ToString() : s.S;
            foreach (var word in Regex.Split(text, "(?<=[ \n])"))
            {
                if (word == "") continue;
                string t = word.TrimEnd('\n');
                float tw = (float)c.G.MeasureString(t.TrimEnd(), font).Width;
                if (runs.Count > 0 && x + tw > w + 0.01f) Flush();
                runs.Add((x, t, font, s.Color ?? c.Style.Color ?? "#000000"));
                lw = x + tw;
                x += (float)c.G.MeasureString(t, font).Width;
                lh = Math.Max(lh, (float)font.GetHeight());
                if (word.EndsWith('\n')) Flush();
            }
        }
        if (runs.Count > 0) Flush();
        return lines;
    }

    internal override float Measure(Ctx c, float w) => Lines(c, w).Sum(l => l.H);
    internal override float Width(Ctx c, float w) => Lines(c, w).Select(l => l.W).DefaultIfEmpty(0).Max();

    internal override void Draw(Ctx c, float x, float y, float w, float h)
    {
        foreach (var (lw, lh, runs) in Lines(c, w))
        {
            foreach (var (rx, s, f, col) in runs)
                if (s.Trim() != "")
                    c.G.DrawString(s, f, new XSolidBrush(Ctx.Color(col)), x + (w - lw) * d.Align + rx, y, XStringFormats.TopLeft);
            y += lh;
        }
    }
}
