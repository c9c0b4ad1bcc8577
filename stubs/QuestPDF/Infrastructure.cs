// Stand-in for the QuestPDF library, which is not served here: the shared types the reports use
// (containers, colours, text style, licence type); written from this program's calls.
using System.Globalization;

namespace QuestPDF.Infrastructure;

public enum LicenseType
{
    Community,
    Professional
}

/// <summary>A place in the layout that takes exactly one element.</summary>
public interface IContainer
{
}

public interface IDocumentContainer
{
}

/// <summary>An ARGB colour; text such as "#RRGGBB" or "#AARRGGBB" converts to it.</summary>
public readonly struct Color
{
    internal readonly uint Argb;

    private Color(uint argb) => Argb = argb;

    public static implicit operator Color(string hex)
    {
        string h = (hex ?? "").Trim().TrimStart('#');
        uint v = uint.Parse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return new Color(h.Length <= 6 ? 0xFF000000 | v : v);
    }
}

/// <summary>The page's default text: size and font family.</summary>
public sealed class TextStyle
{
    internal float Size { get; private init; } = 12;
    internal string Family { get; private init; } = "Arial";

    internal static readonly TextStyle Default = new();

    public TextStyle FontSize(float size) => new() { Size = size, Family = Family };

    public TextStyle FontFamily(string family) =>
        new() { Size = Size, Family = string.IsNullOrWhiteSpace(family) ? Family : family };
}
