// Stand-in for the QuestPDF library, which is not served here: a simple flow layout (top to bottom,
// rows split the width, table columns, page breaks between the items of the page's column) that
// draws with PDFsharp. Fonts: the platform's where PDFsharp finds them, else the Segoe WP faces
// that ship with PDFsharp.
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.WPFonts;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

internal sealed class Ctx(XGraphics g, TextStyle style)
{
    public XGraphics G = g;
    public readonly TextStyle Style = style;
    public int Page, Total;
}

internal abstract class Element
{
    /// <summary>The natural width (at most <paramref name="width"/>) and the height at that width.</summary>
    public abstract XSize Measure(Ctx c, double width);
    public abstract void Draw(Ctx c, XRect r);

    internal static XColor ToX(Color color) => XColor.FromArgb(color.Argb);
}

internal sealed class Slot : Element, IContainer
{
    public Element? Child;
    public override XSize Measure(Ctx c, double width) => Child?.Measure(c, width) ?? new XSize(0, 0);
    public override void Draw(Ctx c, XRect r) => Child?.Draw(c, r);
}

/// <summary>A decoration around one inner element; on its own it changes nothing.</summary>
internal class Wrapper : Element
{
    public readonly Slot Inner = new();
    public override XSize Measure(Ctx c, double width) => Inner.Measure(c, width);
    public override void Draw(Ctx c, XRect r) => Inner.Draw(c, r);
}

internal sealed class PaddingElement(double left, double top, double right, double bottom) : Wrapper
{
    public override XSize Measure(Ctx c, double width)
    {
        XSize s = Inner.Measure(c, Math.Max(0, width - left - right));
        return new XSize(s.Width + left + right, s.Height + top + bottom);
    }

    public override void Draw(Ctx c, XRect r) =>
        Inner.Draw(c, new XRect(r.X + left, r.Y + top, Math.Max(0, r.Width - left - right), Math.Max(0, r.Height - top - bottom)));
}

/// <summary>Places the inner element at its natural size: h and v are 0 (start) to 1 (end), null fills.</summary>
internal sealed class AlignElement(double? h, double? v) : Wrapper
{
    public override void Draw(Ctx c, XRect r)
    {
        XSize s = Inner.Measure(c, r.Width);
        double w = h == null ? r.Width : Math.Min(s.Width, r.Width);
        double ht = v == null ? r.Height : Math.Min(s.Height, r.Height);
        Inner.Draw(c, new XRect(r.X + (r.Width - w) * (h ?? 0), r.Y + (r.Height - ht) * (v ?? 0), w, ht));
    }
}

internal sealed class SizeElement(double? width, double? height) : Wrapper
{
    public override XSize Measure(Ctx c, double available)
    {
        double w = width == null ? available : Math.Min(width.Value, available);
        XSize s = Inner.Measure(c, w);
        return new XSize(width == null ? s.Width : w, height ?? s.Height);
    }

    public override void Draw(Ctx c, XRect r) =>
        Inner.Draw(c, new XRect(r.X, r.Y, width == null ? r.Width : Math.Min(width.Value, r.Width), height ?? r.Height));
}

internal sealed class RoundedElement(double radius) : Wrapper
{
    public readonly double Radius = radius;

    public override void Draw(Ctx c, XRect r)
    {
        var path = new XGraphicsPath();
        path.AddRoundedRectangle(r.X, r.Y, r.Width, r.Height, Radius * 2, Radius * 2);
        XGraphicsState state = c.G.Save();
        c.G.IntersectClip(path);
        Inner.Draw(c, r);
        c.G.Restore(state);
    }
}

internal sealed class BackgroundElement(Color color) : Wrapper
{
    public override void Draw(Ctx c, XRect r)
    {
        var brush = new XSolidBrush(ToX(color));
        if (Inner.Child is RoundedElement round) c.G.DrawRoundedRectangle(brush, r, new XSize(round.Radius * 2, round.Radius * 2));
        else c.G.DrawRectangle(brush, r);
        Inner.Draw(c, r);
    }
}

internal sealed class BorderElement(double thickness) : Wrapper
{
    public override void Draw(Ctx c, XRect r)
    {
        Inner.Draw(c, r);
        var pen = new XPen(XColors.Black, thickness);
        var edge = new XRect(r.X + thickness / 2, r.Y + thickness / 2, Math.Max(0, r.Width - thickness), Math.Max(0, r.Height - thickness));
        if (Inner.Child is RoundedElement round) c.G.DrawRoundedRectangle(pen, edge, new XSize(round.Radius * 2, round.Radius * 2));
        else c.G.DrawRectangle(pen, edge);
    }
}

/// <summary>
/// A page break takes effect only as a direct item of the page content's column, where Flow turns
/// it into a new page; anywhere else it draws nothing. In QuestPDF, by contrast, a page break moves
/// the content after it to a new page wherever it stands.
/// </summary>
internal sealed class PageBreakElement : Element
{
    public override XSize Measure(Ctx c, double width) => new(0, 0);
    public override void Draw(Ctx c, XRect r) { }
}

internal sealed class LineElement(double thickness) : Element
{
    public Color Color = "#000000";
    public override XSize Measure(Ctx c, double width) => new(width, thickness);
    public override void Draw(Ctx c, XRect r) => c.G.DrawRectangle(new XSolidBrush(ToX(Color)), new XRect(r.X, r.Y, r.Width, thickness));
}

internal sealed class ImageElement(byte[] data) : Element
{
    private XImage? image;
    private XImage Image => image ??= XImage.FromStream(new MemoryStream(data));

    /// <summary>Fills the width it gets; the height follows from the proportions.</summary>
    public override XSize Measure(Ctx c, double width) => new(width, width * Image.PointHeight / Image.PointWidth);

    /// <summary>As large as fits into the space, centred, proportions kept.</summary>
    public override void Draw(Ctx c, XRect r)
    {
        double scale = Math.Min(r.Width / Image.PointWidth, r.Height / Image.PointHeight);
        double w = Image.PointWidth * scale, h = Image.PointHeight * scale;
        c.G.DrawImage(Image, r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, w, h);
    }
}

internal sealed class ColumnElement : Element
{
    public readonly List<Slot> Items = new();
    public double Spacing;

    public override XSize Measure(Ctx c, double width)
    {
        double w = 0, h = 0;
        foreach (Slot item in Items)
        {
            XSize s = item.Measure(c, width);
            w = Math.Max(w, s.Width);
            h += s.Height;
        }
        return new XSize(w, h + Spacing * Math.Max(0, Items.Count - 1));
    }

    public override void Draw(Ctx c, XRect r)
    {
        double y = r.Y;
        foreach (Slot item in Items)
        {
            double h = item.Measure(c, r.Width).Height;
            item.Draw(c, new XRect(r.X, y, r.Width, h));
            y += h + Spacing;
        }
    }
}

internal sealed class RowElement : Element
{
    public enum Kind { Relative, Constant, Auto }

    public readonly List<(Kind Kind, float Size, Slot Slot)> Items = new();

    /// <summary>Constant items take their width, auto items their natural width, relative items share the rest by weight.</summary>
    private double[] Widths(Ctx c, double width)
    {
        var widths = new double[Items.Count];
        double used = Items.Where(i => i.Kind == Kind.Constant).Sum(i => (double)i.Size);
        for (int i = 0; i < Items.Count; i++)
        {
            if (Items[i].Kind == Kind.Constant) widths[i] = Items[i].Size;
            else if (Items[i].Kind == Kind.Auto)
            {
                widths[i] = Items[i].Slot.Measure(c, Math.Max(0, width - used)).Width;
                used += widths[i];
            }
        }
        double weights = Items.Where(i => i.Kind == Kind.Relative).Sum(i => (double)i.Size);
        for (int i = 0; i < Items.Count; i++)
            if (Items[i].Kind == Kind.Relative) widths[i] = Math.Max(0, width - used) * Items[i].Size / weights;
        return widths;
    }

    public override XSize Measure(Ctx c, double width)
    {
        double[] widths = Widths(c, width);
        double h = 0;
        for (int i = 0; i < Items.Count; i++) h = Math.Max(h, Items[i].Slot.Measure(c, widths[i]).Height);
        return new XSize(Items.Any(i => i.Kind == Kind.Relative) ? width : widths.Sum(), h);
    }

    public override void Draw(Ctx c, XRect r)
    {
        double[] widths = Widths(c, r.Width);
        double x = r.X;
        for (int i = 0; i < Items.Count; i++)
        {
            Items[i].Slot.Draw(c, new XRect(x, r.Y, widths[i], r.Height));
            x += widths[i];
        }
    }
}

/// <summary>Cells fill the columns left to right; each row is as high as its highest cell.</summary>
internal sealed class TableElement : Element
{
    public List<(bool Constant, float Size)> Columns = new();
    public List<Slot> HeaderCells = new();
    public List<Slot> BodyCells = new();

    internal sealed class TableRow(TableElement table, List<Slot> cells) : Element
    {
        public override XSize Measure(Ctx c, double width)
        {
            double[] widths = table.Widths(width);
            double h = 0;
            for (int i = 0; i < cells.Count; i++) h = Math.Max(h, cells[i].Measure(c, widths[i]).Height);
            return new XSize(width, h);
        }

        public override void Draw(Ctx c, XRect r)
        {
            double[] widths = table.Widths(r.Width);
            double x = r.X;
            for (int i = 0; i < cells.Count; i++)
            {
                cells[i].Draw(c, new XRect(x, r.Y, widths[i], r.Height));
                x += widths[i];
            }
        }
    }

    private double[] Widths(double width)
    {
        double rest = Math.Max(0, width - Columns.Where(col => col.Constant).Sum(col => (double)col.Size));
        double weights = Columns.Where(col => !col.Constant).Sum(col => (double)col.Size);
        return Columns.Select(col => col.Constant ? col.Size : rest * col.Size / weights).ToArray();
    }

    /// <summary>
    /// The header rows are yielded once, ahead of the body rows. So when a table flows over several
    /// pages, its header shows only on the first page, unlike QuestPDF, which repeats a table's
    /// header on every page.
    /// </summary>
    public IEnumerable<TableRow> Rows()
    {
        int n = Math.Max(1, Columns.Count);
        foreach (List<Slot> cells in new[] { HeaderCells, BodyCells })
            for (int i = 0; i < cells.Count; i += n)
                yield return new TableRow(this, cells.GetRange(i, Math.Min(n, cells.Count - i)));
    }

    public override XSize Measure(Ctx c, double width) => new(width, Rows().Sum(row => row.Measure(c, width).Height));

    public override void Draw(Ctx c, XRect r)
    {
        double y = r.Y;
        foreach (TableRow row in Rows())
        {
            double h = row.Measure(c, r.Width).Height;
            row.Draw(c, new XRect(r.X, y, r.Width, h));
            y += h;
        }
    }
}

internal enum FontWeight { Normal, SemiBold, Bold }

internal sealed class TextSpan
{
    public string? Text;
    public Func<Ctx, string>? Dynamic;
    public float? Size;
    public Color? Color;
    public FontWeight Weight;
    public bool Italic;
}

/// <summary>Spans of text, wrapped at spaces and at line breaks.</summary>
internal sealed class TextElement : Element
{
    public readonly List<TextSpan> Spans = new();

    private sealed record Piece(string Text, XFont Font, XBrush Brush, double X, double Height);

    private sealed class Line
    {
        public readonly List<Piece> Pieces = new();
        public double X, Width, Height;
    }

    private static readonly Dictionary<(string, double, FontWeight, bool), XFont> fonts = new();

    private static XFont Font(string family, double size, FontWeight weight, bool italic)
    {
        lock (fonts)
        {
            if (!fonts.TryGetValue((family, size, weight, italic), out XFont? font))
            {
                XFontStyleEx style = (weight != FontWeight.Normal ? XFontStyleEx.Bold : XFontStyleEx.Regular) | (italic ? XFontStyleEx.Italic : 0);
                // A semi-bold span asks for its own family name, which the fallback fonts know.
                font = new XFont(weight == FontWeight.SemiBold ? family + FontSetup.SemiBoldSuffix : family, size, style);
                fonts[(family, size, weight, italic)] = font;
            }
            return font;
        }
    }

    private List<Line> Layout(Ctx c, double width)
    {
        var lines = new List<Line> { new() };
        foreach (TextSpan span in Spans)
        {
            XFont font = Font(c.Style.Family, span.Size ?? c.Style.Size, span.Weight, span.Italic);
            XBrush brush = new XSolidBrush(ToX(span.Color ?? "#000000"));
            double height = font.GetHeight();
            string[] parts = (span.Dynamic?.Invoke(c) ?? span.Text ?? "").Replace("\r\n", "\n").Split('\n');
            for (int p = 0; p < parts.Length; p++)
            {
                if (p > 0) lines.Add(new Line());
                Line line = lines[^1];
                line.Height = Math.Max(line.Height, height);
                foreach (string word in Regex.Split(parts[p], "(?<= )").Where(w => w.Length > 0))
                {
                    double visible = c.G.MeasureString(word.TrimEnd(' '), font).Width;
                    if (line.Pieces.Count > 0 && line.X + visible > width)
                    {
                        line = new Line { Height = height };
                        lines.Add(line);
                    }
                    line.Pieces.Add(new Piece(word, font, brush, line.X, height));
                    line.Width = line.X + visible;
                    line.X += c.G.MeasureString(word, font).Width;
                }
            }
        }
        return lines;
    }

    public override XSize Measure(Ctx c, double width)
    {
        List<Line> lines = Layout(c, width);
        return new XSize(Math.Min(width, lines.Max(l => l.Width)), lines.Sum(l => l.Height));
    }

    public override void Draw(Ctx c, XRect r)
    {
        double y = r.Y;
        foreach (Line line in Layout(c, r.Width))
        {
            foreach (Piece piece in line.Pieces)
                c.G.DrawString(piece.Text, piece.Font, piece.Brush, r.X + piece.X, y + line.Height - piece.Height, XStringFormats.TopLeft);
            y += line.Height;
        }
    }
}

/// <summary>Fonts: the platform's where PDFsharp resolves them, else the Segoe WP faces shipped with PDFsharp.</summary>
internal sealed class FontSetup : IFontResolver
{
    public const string SemiBoldSuffix = " Semibold";
    private static readonly object gate = new();
    private static bool done;

    public static void Ensure()
    {
        lock (gate)
        {
            if (done) return;
            GlobalFontSettings.UseWindowsFontsUnderWindows = true;
            GlobalFontSettings.FallbackFontResolver = new FontSetup();
            done = true;
        }
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) =>
        new(familyName.EndsWith(SemiBoldSuffix, StringComparison.Ordinal) ? "semibold" : bold ? "bold" : "regular", false, italic);

    public byte[]? GetFont(string faceName) => faceName switch
    {
        "semibold" => FontDataHelper.SegoeWPSemibold,
        "bold" => FontDataHelper.SegoeWPBold,
        _ => FontDataHelper.SegoeWP
    };
}

/// <summary>Lays the pages out and writes them: the page's column flows over as many pages as it needs.</summary>
internal static class Renderer
{
    /// <summary>The blocks of the content: the items of its column (a table item row by row), null for a page break.</summary>
    private static IEnumerable<(Element? Block, double Gap)> Flow(Slot content)
    {
        // Only the content's own column is split into blocks, with its tables split row by row.
        // Any other content, and any other item, stays one unsplit block. A block taller than the
        // space between header and footer is drawn on a fresh page and runs past the footer's
        // edge. QuestPDF instead spreads such content over pages, or stops with a layout error
        // when it cannot fit.
        if (content.Child is not ColumnElement column)
        {
            yield return (content, 0);
            yield break;
        }
        foreach (Slot item in column.Items)
        {
            if (item.Child is PageBreakElement) yield return (null, 0);
            else if (item.Child is TableElement table)
            {
                double gap = column.Spacing;
                foreach (TableElement.TableRow row in table.Rows())
                {
                    yield return (row, gap);
                    gap = 0;
                }
            }
            else yield return (item, column.Spacing);
        }
    }

    public static void Write(List<PageDescriptor> descriptors, string filePath)
    {
        FontSetup.Ensure();
        using var pdf = new PdfDocument();
        var decorations = new List<(PdfPage Page, PageDescriptor Descriptor, double HeaderHeight, double FooterHeight)>();

        foreach (PageDescriptor d in descriptors)
        {
            double m = d.PageMargin, width = d.PageSize.Width - 2 * m;
            PdfPage NewPage()
            {
                PdfPage page = pdf.AddPage();
                page.Width = XUnit.FromPoint(d.PageSize.Width);
                page.Height = XUnit.FromPoint(d.PageSize.Height);
                return page;
            }

            PdfPage page = NewPage();
            var c = new Ctx(XGraphics.FromPdfPage(page), d.Style);
            double headerHeight = d.HeaderSlot.Measure(c, width).Height;
            double footerHeight = d.FooterSlot.Measure(c, width).Height;
            double top = m + headerHeight, bottom = d.PageSize.Height - m - footerHeight;
            decorations.Add((page, d, headerHeight, footerHeight));

            double y = top;
            foreach ((Element? block, double gap) in Flow(d.ContentSlot))
            {
                bool pageEmpty = y == top;
                if (block == null && pageEmpty) continue;
                double h = block?.Measure(c, width).Height ?? 0;
                if (block == null || (!pageEmpty && y + gap + h > bottom))
                {
                    c.G.Dispose();
                    page = NewPage();
                    c.G = XGraphics.FromPdfPage(page);
                    decorations.Add((page, d, headerHeight, footerHeight));
                    y = top;
                    if (block == null) continue;
                }
                else if (!pageEmpty) y += gap;
                block.Draw(c, new XRect(m, y, width, h));
                y += h;
            }
            c.G.Dispose();
        }

        // Header and footer last, when the number of pages is known.
        for (int i = 0; i < decorations.Count; i++)
        {
            (PdfPage page, PageDescriptor d, double headerHeight, double footerHeight) = decorations[i];
            double m = d.PageMargin, width = d.PageSize.Width - 2 * m;
            using XGraphics g = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
            var c = new Ctx(g, d.Style) { Page = i + 1, Total = decorations.Count };
            d.HeaderSlot.Draw(c, new XRect(m, m, width, headerHeight));
            d.FooterSlot.Draw(c, new XRect(m, d.PageSize.Height - m - footerHeight, width, footerHeight));
        }

        pdf.Save(filePath);
    }
}
