/*
 * Decides at run time whether the program is licensed and which features, action limits and client
 * limits apply, all from one static LicensePayload. Check reads and verifies the license string
 * from the settings, then sets licenseValid and colours the main form's license indicator green or
 * brown. For ISSI-bound licenses, NotifyIssiSeen records licensed ISSIs seen in radio traffic,
 * while CheckLicensedIssiAsync, called repeatedly, enforces expiry and starts a short grace period
 * after a long silence. All state is static and shared, so Check must run before the feature and
 * ISSI queries return anything but their "no license" answers.
 */
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Form;
using Alarmmonitor.Form.Styles;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace Alarmmonitor.Class.Security
{
      /// <summary>
      /// Every member is static, so the whole process shares one license state, and the WMI-based
      /// hardware ID limits the class to Windows.
      /// </summary>
      [System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class License
  {
    /// <summary>
    /// Only Check sets this to true; the error paths and an expiry found by CheckLicensedIssiAsync
    /// reset it to false.
    /// </summary>
    public static bool licenseValid = false;
    /// <summary>
    /// While true, CheckLicensedIssiAsync waits for GracePeriodUntil instead of re-evaluating the
    /// ISSI timeout; NotifyIssiSeen clears it.
    /// </summary>
    private static bool GracePeriodActive;
    private static DateTime GracePeriodUntil;
    /// <summary>
    /// Captured by Check; while it is null, DispatchToMainForm skips every UI update.
    /// </summary>
    private static FormMonitor? MainForm;
    private const int GraceDelaySeconds = 10;
    private const int IssiSeenTimeoutMinutes = 30;
    /// <summary>
    /// MinValue means no licensed ISSI has been seen and Check has not yet started the timer, so
    /// HasSeenLicensedIssiRecently returns false.
    /// </summary>
    private static DateTime lastIssiSeenAt = DateTime.MinValue;

    /// <summary>
    /// Set once the grace deadline passes in CheckLicensedIssiAsync.
    /// </summary>
    private static bool GracePeriodBlocked;

    public static LicensePayload? Payload { get; private set; }

    /// <summary>
    /// Holds only ISSIs that HasIssi accepted, compared case-insensitively, and is never cleared in
    /// this class.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private static readonly HashSet<string> seenIssis = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Hands out the live set itself, so changes by callers affect the stored state.
    /// </summary>
    public static HashSet<string> SeenIssis => seenIssis;

    // ==========================================================
    // Modus
    // ==========================================================

    public enum LicenseFeature
    {
        /// <summary>
        /// TriggerActions is the only feature a Core license grants.
        /// </summary>
        TriggerActions,
        RadioCells,
        WaterLevel,
        Weather,
        Ticker,
        Simulation,
        RadioControl,
        StatusTableau,
        Fireboard,
        Divera,
        DeAlarm,
        MultiLocation,
        Aao,
        Telephone,
        EmergencyEye,
        TalkRequests,
        SirenMonitoring,
        MissionAcceptance,
        Api,
        PrioritySupport
    }

    // ==========================================================
    // Ausprägungen (Anzahl Triggeraktionen):
    // Core: 3 | Prime: 15 | Apex: unbegrenzt
    // Core: nur TriggerAction | Prime: eingeschränkt | Apex: alles
    // ==========================================================

    public static int? MaxClients => Payload?.MaxClients is > 0 ? Payload.MaxClients : null;

    /// <summary>
    /// With no payload loaded, the default branch denies every feature.
    /// </summary>
    public static bool HasFeature(LicenseFeature feature)
    {
        switch (Payload?.Mode)
        {
            case LicenseMode.Core:
                return feature == LicenseFeature.TriggerActions;

            // Prime grants every feature except the nine listed below, so a feature newly added to
            // the enum is granted to Prime unless it is listed here.
            case LicenseMode.Prime:
                return feature switch
                {
                    LicenseFeature.MultiLocation => false,
                    LicenseFeature.Aao => false,
                    LicenseFeature.Telephone => false,
                    LicenseFeature.EmergencyEye => false,
                    LicenseFeature.TalkRequests => false,
                    LicenseFeature.SirenMonitoring => false,
                    LicenseFeature.MissionAcceptance => false,
                    LicenseFeature.Api => false,
                    LicenseFeature.PrioritySupport => false,
                    _ => true
                };

            case LicenseMode.Apex:
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Shows a warning naming the blocked feature via label, then returns false so the caller can
    /// abort.
    /// </summary>
    public static bool RequireFeature(LicenseFeature feature, string label)
    {
        if (HasFeature(feature))
            return true;

        DarkMessageBox.Show(Language.SConfigLicenseSimulationModePro + label + Language.SConfigLicenseSimulationModePro2,
                            Language.SConfigLicenseSimulationModeProText,
                            DarkMessageBoxButtons.OK,
                            DarkMessageBoxIcon.Warning);

        return false;
    }

    /// <summary>
    /// Apex uses int.MaxValue as "unlimited"; with no payload the limit is 0, so no actions are
    /// allowed.
    /// </summary>
    public static int MaxActions =>
        Payload?.Mode switch
        {
            LicenseMode.Core => 3,
            LicenseMode.Prime => 15,
            LicenseMode.Apex => int.MaxValue,
            _ => 0
        };

    // ==========================================================
    // Lizenz prüfen
    // ==========================================================

    public static string Check()
    {
        MainForm = FormMonitor.GetThis();
        // Resetting first means a failed or repeated check never leaves an earlier valid state
        // behind.
        Payload = null;
        licenseValid = false;

        try
        {
            if (string.IsNullOrWhiteSpace(Settings.License))
                return ShowLicenseErrorAndReturnMessage(Language.LicenseFelisstNotFilled);

            if (!LicenseCrypto.TryReadLicense(Settings.License, out var loaded))
                return ShowLicenseErrorAndReturnMessage(Language.LicenseLicenseInvalid);

            // Payload is assigned before the binding and expiry checks, so after those fail it
            // still holds the read license while licenseValid is false.
            Payload = loaded;

            if (Payload.Binding == LicenseBinding.Hardware)
            {
                // The hardware ID is computed fresh on every check and compared with the one
                // stored in the license.
                string currentHardwareId = GetHardwareId();

                if (!LicenseCrypto.MatchesHardwareId(Payload, currentHardwareId))
                {
                    return ShowLicenseErrorAndReturnMessage(
                              Language.LicenseHardwareMismatchAsk);
                }
            }

            // Uses the DateTime overload, so the error shows the expiry date and the return value
            // is LicenseError rather than LicenseError2.
            if (LicenseCrypto.IsExpired(Payload))
                return ShowLicenseErrorAndReturnMessage(Payload.Expiry!.Value);

            licenseValid = true;

            // Issi has the same enum value as Portable, so every portable license takes this
            // branch. The timer starts only on the first successful check and is not moved by
            // later re-checks.
            if (Payload?.Binding == LicenseBinding.Issi
                && lastIssiSeenAt == DateTime.MinValue)
            {
                // Server-Start zählt als "letztes Issi gesehen".
                // Nach 30 Minuten ohne Issi im Netz greift die Issi-Prüfung.
                lastIssiSeenAt = DateTime.Now;
            }

            SetLicenseColor(System.Drawing.Color.LimeGreen);

            // Callers can tell success from failure by this Ok value against the two error
            // strings.
            return Language.Ok;
        }
        catch (Exception ex)
        {
            // Any exception from reading or verifying the license becomes a license error carrying
            // the exception text.
            return ShowLicenseErrorAndReturnMessage(ex.Message);
        }
    }

    // ==========================================================
    // Hardware-ID (fix)
    // ==========================================================

    public static string GetHardwareId()
    {
        // Collects the motherboard serial, disk index and CPU index values in that fixed order.
        // Changing the order or the queries changes the hash and breaks every hardware-bound
        // license.
        var sb = new StringBuilder();

        try
        {
            using var mobos = new ManagementObjectSearcher(Class.Config.Language.MobosQuery);

            foreach (ManagementObject mobo in mobos.Get())
                sb.Append(mobo[Class.Config.Language.SerialNumber]?.ToString());
        }
        catch { }

        try
        {
            using var disks = new ManagementObjectSearcher(Class.Config.Language.DiskQuery);

            foreach (ManagementObject disk in disks.Get())
                sb.Append(disk[Class.Config.Language.Index]?.ToString());
        }
        catch { }

        try
        {
            using var cpus = new ManagementObjectSearcher(Class.Config.Language.CpuQuery);

            foreach (ManagementObject cpu in cpus.Get())
                sb.Append(cpu[Class.Config.Language.Index]?.ToString());
        }
        catch { }

        // If all three queries failed or returned nothing, the machine name is the only input, so
        // the ID changes if the computer is renamed.
        if (sb.Length == 0)
            sb.Append(Environment.MachineName);

        return LicenseCrypto.ConvertToSHA1(sb.ToString());
    }

    // ==========================================================
    // Fehler / Logging
    // ==========================================================

    private static string ShowLicenseErrorAndReturnMessage(DateTime value)
    {
        // Same steps as the string overload except for the date-formatted message and the
        // LicenseError return value.
        licenseValid = false;
        SetLicenseColor(System.Drawing.Color.Brown);

        string message = Language.TextError + value.ToString(Language.Format9);

        Log.AddLine(
            FormMonitor.BuildLogLine(
                message,
                FormMonitor.MessageType.System,
                FormMonitor.MessageDirection.Send,
                Language.Empty),
            Log.Mode.minimal,
            Language.LicenseCheckTitle);

        DispatchToMainForm(() =>
        {
            // The list box entry is added only after the pager receiver has initialised; the log
            // line is written regardless.
            if (MainForm != null && PagerRxProcessor.Init)
                MainForm.AddMainListBox(
                    message,
                    FormMonitor.MessageType.System,
                    FormMonitor.MessageDirection.Send,
                    Language.Empty);
        });

        return Language.LicenseError;
    }

    private static string ShowLicenseErrorAndReturnMessage(string value)
    {
        licenseValid = false;
        SetLicenseColor(System.Drawing.Color.Brown);

        Log.AddLine(
            FormMonitor.BuildLogLine(
                value,
                FormMonitor.MessageType.System,
                FormMonitor.MessageDirection.Send,
                Language.Empty),
            Log.Mode.minimal,
            Language.LicenseCheckTitle);

        DispatchToMainForm(() =>
        {
            if (MainForm != null && PagerRxProcessor.Init)
                MainForm.AddMainListBox(
                    value,
                    FormMonitor.MessageType.System,
                    FormMonitor.MessageDirection.Send,
                    Language.Empty);
        });

        // Returns LicenseError2, unlike the DateTime overload, so callers can tell which kind of
        // failure occurred.
        return Language.LicenseError2;
    }

    private static void SetLicenseColor(System.Drawing.Color color)
    {
        // FrmSend may be null, in which case the colour change is skipped.
        DispatchToMainForm(() => FormMonitor.FrmSend?.SetLicenseColor(color));
    }

    private static void DispatchToMainForm(Action action)
    {
        if (MainForm == null)
            return;

        // Invoke runs the action synchronously on the WPF dispatcher thread, so a caller on a
        // background thread blocks until the UI has updated.
        System.Windows.Application.Current.Dispatcher.Invoke(action);
    }

    // ==========================================================
    // Sonstige Lizenzprüfungen
    // ==========================================================

    public static bool HasIssi(string issi)
    {
        return Payload != null && LicenseCrypto.HasIssi(Payload, issi);
    }

    public static bool IsUnlimited()
    {
        return Payload != null && LicenseCrypto.IsUnlimited(Payload);
    }

    public static DateTime? GetExpiryDate()
    {
        return Payload?.Expiry;
    }

    /// <summary>
    /// Counts whole calendar days. An expiry of today gives zero and yesterday gives minus one day,
    /// matching the expiry test in CheckLicensedIssiAsync, where the expiry day itself still counts
    /// as valid.
    /// </summary>
    public static TimeSpan? GetRemainingTime()
    {
        if (Payload?.Expiry == null)
            return null;

        return Payload.Expiry.Value.Date - DateTime.Today;
    }

    // ==========================================================
    // Issi-Prüfung
    // ==========================================================

    public static void NotifyIssiSeen(string issi)
    {
        // Unlicensed ISSIs are ignored entirely, so they neither join the seen set nor reset the
        // timeout.
        if (!HasIssi(issi))
            return;

        seenIssis.Add(issi);
        lastIssiSeenAt = DateTime.Now;
        // Seeing a licensed ISSI cancels any running grace period, even one that is only seconds
        // from its deadline.
        GracePeriodActive = false;
        GracePeriodUntil = DateTime.MinValue;
    }

    public static bool HasSeenLicensedIssiRecently(TimeSpan timeout)
    {
        // With lastIssiSeenAt still at MinValue the difference is huge, so this returns false.
        return DateTime.Now - lastIssiSeenAt <= timeout;
    }

    private static bool ShouldCheckLicensedIssi()
    {
        // The timeout applies only to a valid ISSI-bound license after 30 minutes without a
        // licensed ISSI.
        if (!licenseValid)
            return false;

        if (Payload?.Binding != LicenseBinding.Issi)
            return false;

        return !HasSeenLicensedIssiRecently(TimeSpan.FromMinutes(IssiSeenTimeoutMinutes));
    }

    /// <summary>
    /// Returns true to let processing continue and false to stop it. Each call while the license is
    /// expired repeats the log, list box and Telegram messages, then waits three seconds. Example:
    /// last licensed ISSI at 12:00, a call at 12:31 starts a grace period until 12:31:10. A call at
    /// 12:31:05 returns true, and a call at 12:31:12 with no licensed ISSI seen in between blocks
    /// and returns false.
    /// </summary>
    public static async Task<bool> CheckLicensedIssiAsync()
    {
        if (GracePeriodBlocked)
            return true;

        var expiry = GetExpiryDate();

        // An unlimited license skips this expiry test even if it has a date.
        if (!IsUnlimited() && expiry.HasValue && expiry.Value.Date < DateTime.Today)
        {
            licenseValid = false;

            string expiryMessage = Language.LicenseError3;

            Log.AddLine(
                FormMonitor.BuildLogLine(
                    expiryMessage,
                    FormMonitor.MessageType.System,
                    FormMonitor.MessageDirection.Send,
                    Language.Empty),
                Log.Mode.most,
                Language.LicenseCheckTitle);

            FormMonitor.AddMainListBoxStatic(
                expiryMessage,
                FormMonitor.MessageType.System,
                FormMonitor.MessageDirection.Send,
                Language.Empty,
                true,
                Language.Empty,
                Language.LicenseCheckTitle,
                Language.LicenseError,
                Language.Empty);

            await SendMsgToTelegram.Send(
                SendMsgToTelegram.MsgType.Request,
                SendMsgToTelegram.TextPicture.Text,
                expiryMessage,
                Language.Empty);

            // The three-second pause runs after the Telegram message has been sent and before
            // false is returned.
            await Task.Delay(3000);

            return false;
        }

        // Ausnahme: Server-Start zählt als "Issi gesehen".
        // Grace-Timer darf nur nach den 10 Sekunden blockieren oder freigeben.
        if (GracePeriodActive)
        {
            // The deadline is only checked when this method is called, so blocking happens on the
            // first call after the ten seconds, not exactly at the deadline.
            if (DateTime.Now >= GracePeriodUntil)
            {
                GracePeriodBlocked = true;

                string graceMessage = Language.LicenseCheckLicensedSeriNumberExpiredAfterGracePeriod;

                Log.AddLine(
                    FormMonitor.BuildLogLine(
                        graceMessage,
                        FormMonitor.MessageType.System,
                        FormMonitor.MessageDirection.Send,
                        Language.Empty),
                    Log.Mode.most,
                    Language.LicenseCheckTitle);

                FormMonitor.AddMainListBoxStatic(
                    graceMessage,
                    FormMonitor.MessageType.System,
                    FormMonitor.MessageDirection.Send,
                    Language.Empty,
                    true,
                    Language.Empty,
                    Language.LicenseCheckTitle,
                    Language.LicenseError2,
                    Language.Empty);

                await SendMsgToTelegram.Send(
                    SendMsgToTelegram.MsgType.Request,
                    SendMsgToTelegram.TextPicture.Text,
                    graceMessage,
                    Language.Empty);

                await Task.Delay(3000);

                return false;
            }

            // Grace Timeout gesetzt, aber noch nicht erreicht:
            // systemweit dürfen weitere Issis weiterarbeiten
            // und den Grace Timeout wieder aufheben.
            return true;
        }

        // Prüfung prüfen
        if (!ShouldCheckLicensedIssi())
            return true;

        // Grace Timeout 10s aktivieren
        GracePeriodActive = true;
        // Setting the deadline before sending the messages means slow logging or Telegram sending
        // still counts toward the ten seconds.
        GracePeriodUntil = DateTime.Now.AddSeconds(GraceDelaySeconds);

        // The message is built from the two constants, so changing IssiSeenTimeoutMinutes or
        // GraceDelaySeconds also changes what the user is told.
        string message =
              Language.LicenseMessageFeleHa1
            + IssiSeenTimeoutMinutes.ToString()
            + Language.LicenseMessageFeleHa2
            + GraceDelaySeconds.ToString()
            + Language.LicenseMessageFeleHa3;

        Log.AddLine(
            FormMonitor.BuildLogLine(
                message,
                FormMonitor.MessageType.System,
                FormMonitor.MessageDirection.Send,
                Language.Empty),
            Log.Mode.most,
            Language.LicenseCheckTitle);

        FormMonitor.AddMainListBoxStatic(
            message,
            FormMonitor.MessageType.System,
            FormMonitor.MessageDirection.Send,
            Language.Empty,
            true,
            Language.Empty,
            Language.LicenseCheckTitle,
            Language.RestrictionsActivated,
            Language.Empty);

        await SendMsgToTelegram.Send(
            SendMsgToTelegram.MsgType.Request,
            SendMsgToTelegram.TextPicture.Text,
            message,
            Language.Empty);

        // Starting the grace period does not block yet; this call still lets processing continue.
        return true;
    }


    // ==========================================================
    // Anzeige
    // ==========================================================

    public static string GetModeName()
    {
        // With no payload loaded the mode name is Unknown.
        return Payload?.Mode switch
        {
            LicenseMode.Core => Language.CoreName,
            LicenseMode.Prime => Language.PrimeName,
            LicenseMode.Apex => Language.ApexName,
            _ => Language.Unknown
        };
    }    
}
}
