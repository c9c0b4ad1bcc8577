// Stand-in for the QuestPDF library, which is not served here: the fluent calls the reports make
// (document, page, column, row, table, text, image, line and the container decorations), written
// from this program's calls; Layout.cs lays them out and draws them with PDFsharp.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document
{
    private readonly List<PageDescriptor> pages = new();

    private sealed class Container(Document document) : IDocumentContainer
    {
        public Document Document { get; } = document;
    }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(new Container(document));
        return document;
    }

    internal static void AddPage(IDocumentContainer container, PageDescriptor page) => ((Container)container).Document.pages.Add(page);

    /// <summary>Lays out every page and writes the PDF file.</summary>
    public void GeneratePdf(string filePath)
    {
        if (QuestPDF.Settings.License == null)
            throw new InvalidOperationException("QuestPDF.Settings.License must be set before a document is generated.");
        Renderer.Write(pages, filePath);
    }
}

public static class PageExtensions
{
    public static void Page(this IDocumentContainer container, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        Document.AddPage(container, page);
    }
}

public sealed class PageDescriptor
{
    internal PageSize PageSize = PageSizes.A4;
    internal float PageMargin;
    internal TextStyle Style = TextStyle.Default;
    internal readonly Slot HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

    public void Size(PageSize size) => PageSize = size;
    public void Margin(float value) => PageMargin = value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(Style);
    public IContainer Header() => HeaderSlot;
    public IContainer Content() => ContentSlot;
    public IContainer Footer() => FooterSlot;
}

public sealed class ColumnDescriptor
{
    internal readonly ColumnElement Column = new();

    public void Spacing(float value) => Column.Spacing = value;

    public IContainer Item()
    {
        var slot = new Slot();
        Column.Items.Add(slot);
        return slot;
    }
}

public sealed class RowDescriptor
{
    internal readonly RowElement Row = new();

    private IContainer Add(RowElement.Kind kind, float size)
    {
        var slot = new Slot();
        Row.Items.Add((kind, size, slot));
        return slot;
    }

    public IContainer RelativeItem(float size = 1) => Add(RowElement.Kind.Relative, size);
    public IContainer ConstantItem(float size) => Add(RowElement.Kind.Constant, size);
    public IContainer AutoItem() => Add(RowElement.Kind.Auto, 0);
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal readonly List<(bool Constant, float Size)> Columns = new();

    public void ConstantColumn(float width) => Columns.Add((true, width));
    public void RelativeColumn(float size = 1) => Columns.Add((false, size));
}

public sealed class TableCellDescriptor
{
    internal readonly List<Slot> Cells = new();

    public IContainer Cell()
    {
        var slot = new Slot();
        Cells.Add(slot);
        return slot;
    }
}

public sealed class TableDescriptor
{
    internal readonly TableElement Table = new();
    private readonly TableCellDescriptor body = new();

    public TableDescriptor() => Table.BodyCells = body.Cells;

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
    {
        var columns = new TableColumnsDefinitionDescriptor();
        handler(columns);
        Table.Columns = columns.Columns;
    }

    public void Header(Action<TableCellDescriptor> handler)
    {
        var header = new TableCellDescriptor();
        handler(header);
        Table.HeaderCells = header.Cells;
    }

    public IContainer Cell() => body.Cell();
}

public sealed class TextSpanDescriptor
{
    internal readonly TextSpan Span;

    internal TextSpanDescriptor(TextSpan span) => Span = span;

    public TextSpanDescriptor FontSize(float size) { Span.Size = size; return this; }
    public TextSpanDescriptor FontColor(Color color) { Span.Color = color; return this; }
    public TextSpanDescriptor Bold() { Span.Weight = FontWeight.Bold; return this; }
    public TextSpanDescriptor SemiBold() { Span.Weight = FontWeight.SemiBold; return this; }
    public TextSpanDescriptor Italic() { Span.Italic = true; return this; }
}

public sealed class TextDescriptor
{
    internal readonly TextElement Text = new();

    private TextSpanDescriptor Add(TextSpan span)
    {
        Text.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }

    public TextSpanDescriptor Span(string? text) => Add(new TextSpan { Text = text ?? "" });
    public TextSpanDescriptor CurrentPageNumber() => Add(new TextSpan { Dynamic = c => c.Page.ToString() });
    public TextSpanDescriptor TotalPages() => Add(new TextSpan { Dynamic = c => c.Total.ToString() });
}

/// <summary>
/// FitArea returns the same descriptor and records nothing in this stub, unlike QuestPDF, where it
/// makes the image scale into its available area while keeping its aspect ratio.
/// </summary>
public sealed class ImageDescriptor
{
    /// <summary>The image is scaled to fill the space it gets, keeping its proportions.</summary>
    public ImageDescriptor FitArea() => this;
}

public sealed class LineDescriptor
{
    private readonly LineElement line;

    internal LineDescriptor(LineElement line) => this.line = line;

    public LineDescriptor LineColor(Color color)
    {
        line.Color = color;
        return this;
    }
}

public static class ContainerExtensions
{
    /// <summary>
    /// Wrap and Put overwrite whatever child the slot already holds, unlike QuestPDF, which throws
    /// a DocumentComposeException when a single-child container is given a second child.
    /// </summary>
    private static IContainer Wrap(IContainer container, Wrapper wrapper)
    {
        ((Slot)container).Child = wrapper;
        return wrapper.Inner;
    }

    private static T Put<T>(IContainer container, T element) where T : Element
    {
        ((Slot)container).Child = element;
        return element;
    }

    public static IContainer Padding(this IContainer c, float value) => Wrap(c, new PaddingElement(value, value, value, value));
    public static IContainer PaddingTop(this IContainer c, float value) => Wrap(c, new PaddingElement(0, value, 0, 0));
    public static IContainer PaddingBottom(this IContainer c, float value) => Wrap(c, new PaddingElement(0, 0, 0, value));
    public static IContainer PaddingLeft(this IContainer c, float value) => Wrap(c, new PaddingElement(value, 0, 0, 0));
    public static IContainer PaddingVertical(this IContainer c, float value) => Wrap(c, new PaddingElement(0, value, 0, value));
    public static IContainer PaddingHorizontal(this IContainer c, float value) => Wrap(c, new PaddingElement(value, 0, value, 0));

    public static IContainer AlignRight(this IContainer c) => Wrap(c, new AlignElement(1, null));
    public static IContainer AlignCenter(this IContainer c) => Wrap(c, new AlignElement(0.5, null));
    public static IContainer AlignMiddle(this IContainer c) => Wrap(c, new AlignElement(null, 0.5));

    public static IContainer Width(this IContainer c, float value) => Wrap(c, new SizeElement(value, null));
    public static IContainer Height(this IContainer c, float value) => Wrap(c, new SizeElement(null, value));

    public static IContainer Background(this IContainer c, Color color) => Wrap(c, new BackgroundElement(color));
    public static IContainer Border(this IContainer c, float thickness) => Wrap(c, new BorderElement(thickness));
    public static IContainer CornerRadius(this IContainer c, float radius) => Wrap(c, new RoundedElement(radius));

    /// <summary>Keeps the content on one page (an item of the page's column is never split).</summary>
    public static IContainer ShowEntire(this IContainer c) => Wrap(c, new Wrapper());

    public static void PageBreak(this IContainer c) => Put(c, new PageBreakElement());

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        handler(column);
        Put(c, column.Column);
    }

    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var row = new RowDescriptor();
        handler(row);
        Put(c, row.Row);
    }

    public static void Table(this IContainer c, Action<TableDescriptor> handler)
    {
        var table = new TableDescriptor();
        handler(table);
        Put(c, table.Table);
    }

    public static TextSpanDescriptor Text(this IContainer c, string? text)
    {
        var descriptor = new TextDescriptor();
        Put(c, descriptor.Text);
        return descriptor.Span(text);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> handler)
    {
        var descriptor = new TextDescriptor();
        handler(descriptor);
        Put(c, descriptor.Text);
    }

    public static ImageDescriptor Image(this IContainer c, byte[] data)
    {
        Put(c, new ImageElement(data));
        return new ImageDescriptor();
    }

    public static LineDescriptor LineHorizontal(this IContainer c, float thickness) =>
        new(Put(c, new LineElement(thickness)));
}
