using System;
using System.Globalization;
using System.Windows;

namespace Alarmmonitor.Class;

/// <summary>
/// Gemeinsamer Helfer fuer persistente Fenstergroesse/Position.
/// Speichert X,Y und W,H als Zahlenpaare.
/// Beim Oeffnen: Liegt eine gespeicherte Position ausserhalb aller verbundenen Monitore, wird sie nicht uebernommen.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class WindowPlacement
{
    /// <summary>
    /// Formatiert ein Zahlenpaar (X/Y oder W/H) kulturunabhaengig als Text.
    /// </summary>
    public static String FormatPair(double first, double second)
    {
        // NaN or infinite values yield the empty-result string, which TryParsePair cannot read
        // back as a pair.
        if (double.IsNaN(first) || double.IsNaN(second) || double.IsInfinity(first) || double.IsInfinity(second))
            return Localization.StringTable.GetCachedString20();
        // Values are rounded to whole numbers and formatted with the invariant culture, so 100.6
        // and 40.2 are stored as 101 and 40 regardless of the system culture.
        return Math.Round(first).ToString(Localization.StringTable.WholeNumberFormat(), CultureInfo.InvariantCulture) + Localization.StringTable.TextAt959() + Math.Round(second).ToString(Localization.StringTable.WholeNumberFormat(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parst ein gespeichertes Zahlenpaar.
    /// </summary>
    public static bool TryParsePair(string? value, out double first, out double second)
    {
        first = 0;
        second = 0;

        // Splitting on commas; four parts are taken as two numbers that were each split at their
        // own separator and are rejoined below.
        var parts = (value ?? Localization.StringTable.GetCachedString20()).Split(',', StringSplitOptions.None);
        if (parts.Length == 4)
        {
            // Vier Teile: je zwei Teile wieder zu einer Zahl zusammenfuehren.
            parts = new[] { parts[0] + Localization.StringTable.GetCachedString108() + parts[1], parts[2] + Localization.StringTable.GetCachedString108() + parts[3]};
        }

        // Anything other than exactly two parts fails; first and second stay zero unless parsing
        // succeeds.
        return parts.Length == 2
               && double.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out first)
               && double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out second);
    }

    /// <summary>
    /// Prueft, ob das Fensterrechteck den virtuellen Bildschirmbereich schneidet.
    /// </summary>
    public static bool IsOnAnyScreen(double left, double top, double width, double height)
    {
        if (double.IsNaN(left) || double.IsNaN(top))
            return false;

        // A missing or non-positive size is treated as one unit so an unsized window is tested as
        // a point at its top-left corner.
        if (double.IsNaN(width) || width <= 0)
            width = 1;

        if (double.IsNaN(height) || height <= 0)
            height = 1;

        // The virtual screen spans all connected monitors, so a position in a gap between monitors
        // of different sizes can still pass.
        var virtualScreen = new Rect(
            SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth,
            SystemParameters.VirtualScreenHeight);

        var bounds = new Rect(left, top, width, height);
        return virtualScreen.IntersectsWith(bounds);
    }

    /// <summary>
    /// Stellt eine gespeicherte Position (und Groesse) im Fenster wieder her.
    /// Liegt die Position ausserhalb aller Monitore, wird sie protokolliert und nicht uebernommen.
    /// </summary>
    public static bool Apply(Window window, string? location, string? size = null)
    {
        if (window == null)
            return false;

        double width = window.Width, height = window.Height;
        double w, h;
        // Sizes of 100 or less are ignored and the current window size is kept, so a damaged value
        // cannot shrink the window to nothing.
        if (size != null && TryParsePair(size, out w, out h) && w > 100 && h > 100)
        {
            window.Width = w;
            window.Height = h;
            width = w;
            height = h;
        }

        if (!TryParsePair(location, out var left, out var top))
            return false;

        // The check uses the restored size, so a window overlapping a screen edge is still
        // accepted.
        if (!IsOnAnyScreen(left, top, width, height))
        {
            Log.AddLine($"{Localization.StringTable.OffscreenMessageStart()}{window.Title}{Localization.StringTable.OffscreenMessageTitleEnd()}{Localization.StringTable.GetCachedString317()}{left.ToString(Localization.StringTable.GetCachedString14())}{Localization.StringTable.TextAt959()}{top.ToString(Localization.StringTable.GetCachedString14())}{Localization.StringTable.OffscreenMessageEnd()}" + Localization.StringTable.OffscreenMessageSuffix(), Log.Mode.most,
                Localization.StringTable.GetCachedString45(), null, null, default, null, Localization.StringTable.PlacementLogSource(), Localization.StringTable.PlacementLogContext());
            return false;
        }

        // Manuelle Positionierung, damit Left/Top wirksam werden.
        window.WindowStartupLocation = WindowStartupLocation.Manual;

        window.Left = left;
        window.Top = top;
        return true;
    }
}
