// Stand-in for QuestPDF (not served by NuGet here), drawing through PDFsharp: the fluent builder calls.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

// A text span's style; also the page's default text style.
public class TextStyle
{
    internal string S = "";
    internal int Kind; // 0 text, 1 current page number, 2 total pages
    internal float? Size;
    internal bool? IsBold;
    internal string? Color;
    internal TextDescriptor? Owner;

    public TextStyle FontSize(float size) { Size = size; return this; }
    /// <summary>
    /// The family name is ignored here, whereas QuestPDF renders the span in the named family.
    /// </summary>
    public TextStyle FontFamily(string family) => this; // every family maps to DejaVu Sans
    public TextStyle Bold() { IsBold = true; return this; }
    /// <summary>
    /// SemiBold gives the same bold face as Bold, whereas QuestPDF selects the lighter semibold
    /// weight.
    /// </summary>
    public TextStyle SemiBold() => Bold();
    public TextStyle FontColor(string color) { Color = color; return this; }
    public TextStyle AlignCenter() { Owner!.Align = 0.5f; return this; }
}

public class TextDescriptor
{
    internal List<TextStyle> Spans = new();
    internal float Align;

    public TextStyle Span(string text) => Add(text, 0);
    public void CurrentPageNumber() => Add("", 1);
    public void TotalPages() => Add("", 2);

    TextStyle Add(string s, int kind)
    {
        var t = new TextStyle { S = s, Kind = kind, Owner = this };
        Spans.Add(t);
        return t;
    }
}

public class ColumnDescriptor
{
    internal ColumnEl El = new();
    public IContainer Item() { var s = new Slot(); El.Items.Add(s); return s; }
}

public class RowDescriptor
{
    internal RowEl El = new();
    public IContainer RelativeItem() => Add(true, 1);
    public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Add(false, ContainerExtensions.Pt(size, unit));
    IContainer Add(bool rel, float size) { var s = new Slot(); El.Items.Add((rel, size, s)); return s; }
}

// Also serves as the columns-definition and header descriptor.
public class TableDescriptor
{
    internal List<float> Cols = new();
    internal List<Slot> Cells = new();
    internal TableDescriptor? Head;

    public void ColumnsDefinition(Action<TableDescriptor> define) => define(this);
    public void RelativeColumn(float weight) => Cols.Add(weight);
    public void Header(Action<TableDescriptor> header) { Head = new TableDescriptor(); header(Head); }
    public IContainer Cell() { var s = new Slot(); Cells.Add(s); return s; }
}

public class GridDescriptor
{
    internal float Gap;
    internal int Count = 12;
    internal List<Slot> Cells = new();

    public void Spacing(float gap) => Gap = gap;
    public void Columns(int count) => Count = count;
    public IContainer Item(int columns) { var s = new Slot { Span = columns }; Cells.Add(s); return s; }
}

public class ImageDescriptor
{
    public void FitArea() { } // images are always scaled to fit their box
}

public static class ContainerExtensions
{
    internal static float Pt(float v, Unit u) => u == Unit.Centimetre ? v * 72 / 2.54f : v;

    static T Put<T>(IContainer c, T e) where T : El { ((El)c).Child = e; return e; }

    public static IContainer ColumnSpan(this IContainer cell, int columns) { ((Slot)cell).Span = columns; return cell; }
    public static IContainer Element(this IContainer c, Func<IContainer, IContainer> style) => style(c);
    public static IContainer Padding(this IContainer c, float v) => Put(c, new Pad(v, v, v, v));
    public static IContainer PaddingVertical(this IContainer c, float v) => Put(c, new Pad(0, v, 0, v));
    public static IContainer PaddingTop(this IContainer c, float v) => Put(c, new Pad(0, v, 0, 0));
    public static IContainer Height(this IContainer c, float v, Unit unit = Unit.Point) => Put(c, new SizeEl(Pt(v, unit), false));
    public static IContainer MinHeight(this IContainer c, float v) => Put(c, new SizeEl(v, true));
    public static IContainer Border(this IContainer c, float v) => Put(c, new Box { Line = v });
    public static IContainer BorderBottom(this IContainer c, float v) => Put(c, new Box { Line = v, BottomOnly = true });
    public static IContainer BorderColor(this IContainer c, string color) { ((Box)c).LineColor = color; return c; }
    public static IContainer Background(this IContainer c, string color) => Put(c, new Box { Fill = color });
    public static IContainer AlignCenter(this IContainer c) => Put(c, new Align(0.5f, null));
    public static IContainer AlignRight(this IContainer c) => Put(c, new Align(1, null));
    public static IContainer AlignMiddle(this IContainer c) => Put(c, new Align(null, 0.5f));
    public static void PageBreak(this IContainer c) => Put(c, new PageBreakEl());

    public static TextStyle Text(this IContainer c, string text)
    {
        var d = new TextDescriptor();
        Put(c, new TextEl(d));
        return d.Span(text);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> content)
    {
        var d = new TextDescriptor();
        content(d);
        Put(c, new TextEl(d));
    }

    public static ImageDescriptor Image(this IContainer c, byte[] bytes)
    {
        Put(c, new ImageEl(bytes));
        return new ImageDescriptor();
    }

    public static void Column(this IContainer c, Action<ColumnDescriptor> content)
    {
        var d = new ColumnDescriptor();
        content(d);
        Put(c, d.El);
    }

    public static void Row(this IContainer c, Action<RowDescriptor> content)
    {
        var d = new RowDescriptor();
        content(d);
        Put(c, d.El);
    }

    // A table is a column of rows; header rows come first.
    public static void Table(this IContainer c, Action<TableDescriptor> content)
    {
        var d = new TableDescriptor();
        content(d);
        var head = d.Head == null ? new List<El>() : RowEl.Rows(d.Head.Cells, d.Cols, 0);
        var col = Put(c, new ColumnEl { HeaderRows = head.Count });
        col.Items.AddRange(head);
        col.Items.AddRange(RowEl.Rows(d.Cells, d.Cols, 0));
    }

    // A grid is a column of rows of equal-weight columns.
    public static void Grid(this IContainer c, Action<GridDescriptor> content)
    {
        var d = new GridDescriptor();
        content(d);
        Put(c, new ColumnEl { Spacing = d.Gap }).Items.AddRange(RowEl.Rows(d.Cells, Enumerable.Repeat(1f, d.Count).ToList(), d.Gap));
    }
}
