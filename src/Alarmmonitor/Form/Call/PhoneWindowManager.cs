/*
 * Keeps at most one FormPhone window and opens it for dialing, at startup, and when a call rings.
 * Instance creates the window on demand and forgets it when it closes, so the next access builds a
 * new one. StartIfConfigured runs only when the internal SIP phone is enabled. It starts the phone
 * and subscribes to SIP and intercom state changes. On those changes, SipPhoneStateChanged brings
 * the window up once per ringing phase.
 */
using System;
using System.Runtime.Versioning;
using System.Windows;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Telephony;

namespace Alarmmonitor.Form.Call;

[SupportedOSPlatform("windows")]
public static class PhoneWindowManager
{
    private static FormPhone? _instance;
    private static bool _incomingToneRequested;

    /// <summary>
    /// Unlike Instance, this never creates a window and is null while none is open.
    /// </summary>
    public static FormPhone? Current => _instance;

    public static FormPhone Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new FormPhone();
                // Clears the field when the window closes, because a closed WPF window cannot be
                // shown again.
                _instance.Closed += (_, _) => _instance = null;
            }

            return _instance;
        }
    }

    /// <summary>
    /// Shows a hidden window and restores a minimized one. Activating and focusing are skipped when
    /// activate is false.
    /// </summary>
    public static void Show(bool activate = true)
    {
        FormPhone phone = Instance;

        if (!phone.IsVisible)
            phone.Show();

        if (phone.WindowState == WindowState.Minimized)
            phone.WindowState = WindowState.Normal;

        if (activate)
        {
            phone.Activate();
            phone.Focus();
        }
    }

    public static void Dial(string number, string displayName = "", string incident = "")
    {
        Show();
        Instance.Dial(number, displayName, incident);
    }

    public static void StartIfConfigured()
    {
        if (!Settings.UseInternalSip)
            return;

        SipPhone.StartAsync();

        SipPhone.Changed += SipPhoneStateChanged;
        Intercom.Changed += SipPhoneStateChanged;

        if (!Settings.AutostartPhone)
            return;

        try
        {
            // Queued on the UI dispatcher with activate false, so the window opens without taking
            // focus. Nothing happens if there is no Application.
            Application.Current?.Dispatcher.BeginInvoke(() => Show(false));
        }
        catch (Exception ex)
        {
            Log.AddLine("Telefonfenster kann nicht geöffnet werden: " + ex.Message, Log.Mode.most);
        }
    }

    private static void SipPhoneStateChanged()
    {
        // An incoming SIP call or a ringing intercom both count as incoming.
        bool incomingExists = SipPhone.HasIncoming || Intercom.State == IntercomState.Klingelt;

        if (!incomingExists)
        {
            // Resetting here lets the next ringing phase show the window again.
            _incomingToneRequested = false;
            return;
        }

        // Stops repeated state changes during the same ringing phase from raising the window
        // again.
        if (_incomingToneRequested)
            return;

        _incomingToneRequested = true;

        try
        {
            Application.Current?.Dispatcher.BeginInvoke(() =>
                Show());
        }
        catch (Exception ex)
        {
            Log.AddLine("Telefonfenster kann nicht geöffnet werden: " + ex.Message, Log.Mode.most);
        }
    }
}
