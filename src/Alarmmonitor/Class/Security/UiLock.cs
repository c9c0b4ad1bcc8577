using System;
using System.Runtime.Versioning;
using System.Windows;
using Alarmmonitor.Form.Styles;
using Localization;

namespace Alarmmonitor.Class.Security;

/// <summary>
/// Sperre der Oberfläche über das Settings-Passwort. Ohne Passwort frei. Ein gemeinsames
/// Flag, Änderung per Changed-Event.
/// </summary>
[SupportedOSPlatform("windows")]
public static class UiLock
{
    public static event Action? Changed;

    /// <summary>
    /// Whitespace alone counts as no password, so the interface is then always unlocked.
    /// </summary>
    public static bool OhnePasswort => string.IsNullOrWhiteSpace(Settings.SettingsPassword);

    /// <summary>
    /// This starts unlocked. The effective state is still locked as soon as a password is set and
    /// Setze(false) has been called.
    /// </summary>
    private static bool _entsperrt = true;

    public static bool Entsperrt => OhnePasswort || _entsperrt;

    /// <summary>Setzen (true = frei). Bei Änderung wird Changed ausgelöst.</summary>
    public static void Setze(bool entsperrt)
    {
        // Only a real change raises Changed, so repeated calls do not trigger UI refreshes.
        if (_entsperrt == entsperrt) return;
        _entsperrt = entsperrt;
        try
        {
            // An exception thrown by a subscriber is swallowed so that the new state is still kept
            // and the caller is not interrupted.
            Changed?.Invoke();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Nicht entsperrt -> Hinweis. True wenn frei (oder kein Passwort).
    /// </summary>
    public static bool Fordere(Window? besitzer = null)
    {
        // When this returns true, no dialog is shown, so callers can guard actions with a single
        // call.
        if (Entsperrt) return true;
        DarkMessageBox.Show(StringTable.LockedMessage() + Environment.NewLine + Environment.NewLine +
                            StringTable.LockedHint(),
                            StringTable.LockedTitle(), DarkMessageBoxButtons.OK, DarkMessageBoxIcon.Warning, besitzer);
        return false;
    }
}
