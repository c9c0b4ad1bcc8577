using System.Runtime.Versioning;
using System.Windows;
using Alarmmonitor.Class.Security;

namespace Alarmmonitor.Class.Security;

/// <summary>
/// Blendet Oberflächen-Elemente per License.HasFeature ein/aus. Feature-Gate für die
/// Bedienung, nicht Security.
/// </summary>
[SupportedOSPlatform("windows")]
public static class LicenseVisibility
{
    public static void Apply(UIElement? element, License.LicenseFeature feature)
    {
        if (element == null) return;
        // Collapsed, not Hidden, so a disabled feature also frees its layout space.
        element.Visibility = License.HasFeature(feature) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Sichtbar nur bei Feature UND zusätzlicher Bedingung.</summary>
    public static void Apply(UIElement? element, License.LicenseFeature feature, bool alsoRequired)
    {
        if (element == null) return;
        element.Visibility = License.HasFeature(feature) && alsoRequired ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// This only gates the interface. It shares the same check as Apply, so visibility and
    /// permission stay in step.
    /// </summary>
    public static bool Allowed(License.LicenseFeature feature) => License.HasFeature(feature);
}
