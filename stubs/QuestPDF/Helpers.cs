// Stand-in for the QuestPDF library, which is not served here: page sizes and the colours the
// reports name (Material Design palette values).
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

public readonly record struct PageSize(float Width, float Height);

public static class PageSizes
{
    /// <summary>210 x 297 mm in points.</summary>
    public static readonly PageSize A4 = new(595.28f, 841.89f);
}

public static class Colors
{
    public static class Grey
    {
        public static readonly Color Lighten4 = "#F5F5F5";
        public static readonly Color Lighten3 = "#EEEEEE";
        public static readonly Color Lighten2 = "#E0E0E0";
        public static readonly Color Medium = "#9E9E9E";
        public static readonly Color Darken1 = "#757575";
        public static readonly Color Darken2 = "#616161";
    }

    public static class Blue
    {
        public static readonly Color Medium = "#2196F3";
    }

    public static class Red
    {
        public static readonly Color Lighten5 = "#FFEBEE";
        public static readonly Color Medium = "#F44336";
        public static readonly Color Darken2 = "#D32F2F";
    }

    public static class Green
    {
        public static readonly Color Darken2 = "#388E3C";
    }
}
