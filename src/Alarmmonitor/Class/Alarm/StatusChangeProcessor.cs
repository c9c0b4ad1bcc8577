using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Class.Trigger;
using Alarmmonitor.Form;
using AlarmJobs;
using Localization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alarmmonitor.Class.Alarm
{
    /// <summary>
    /// Zentrale Festlegung des Fahrzeugstatus. Alle Quellen treffen hier auf
    /// EINE Verarbeitung: Wert setzen, loggen und an die angeschlossenen
    /// Dienste weitergeben.
    /// </summary>
    public static class StatusChangeProcessor
    {
        /// <summary>Wertebasierter Änderungs-Filter je Fahrzeug-ISSI.</summary>
        private static readonly Dictionary<int, int> _lastStatusByIssi = new();

        /// <summary>Letzte je ISSI verarbeitete Antwort (Bestätigung ausfiltern).</summary>
        private static readonly Dictionary<int, string> _lastResponseByIssi = new();

        /// <summary>
        /// Setzt den Status des Fahrzeugs und gibt ihn an Log, Hauptliste,
        /// Server/Clients, Telegram, Brivoza, DIVERA, Fireboard, Statistik
        /// und Trigger weiter. Bei <paramref name="echoToBrivoZa"/> = <c>false</c>
        /// wird die Meldung nicht an Brivoza zurückgespiegelt.
        /// </summary>
        public static void Apply(Subscriber sub, int statusValue, bool manual,
            string deviceLabel = "", bool echoToBrivoZa = true, string? statusCode = null)
        {
            if (sub == null) return;

            // Statuscode; ohne Angabe aus dem dezimalen Statuswert abgeleitet.
            var code = !string.IsNullOrWhiteSpace(statusCode)
                ? statusCode!
                : statusValue.ToString();
            // info stays null when the code is not in the catalogue; that case only writes an
            // error line and refreshes the screens.
            var info = Status.StatusList.FirstOrDefault(t => t._status == code);

            // The return value is ignored here, so this call only updates the per-ISSI filter and,
            // on an unchanged value, refreshes the vehicle timestamp; processing below continues
            // either way.
            ShouldProcess(sub._Issi, statusValue);

            // Statuscodes, die im Katalog nicht angezeigt werden, setzen weder
            // Status noch Zeitstempel neu.
            if (info == null || info._Show)
            {
                // Wert setzen und im Stationsnetzwerk verteilen
                sub._StatusValue = statusValue;
                // The same timestamp instance is handed to the station network below, so both
                // sides see an identical time.
                sub._StatusTimeStamp = DateTime.Now;
                TCP.StatusNetwork.Distribute(sub, statusValue, sub._StatusTimeStamp.Value);
            }

            // Prefers the vehicle name from the resource list; otherwise falls back to the
            // subscriber's display name or ISSI.
            var vehicle = ResourceStatus.ResourceStatusList
                .FirstOrDefault(r => r._IssiVehicle == sub._Issi)?._NameVehicle ?? sub.DisplayNameOrIssi;

            if (info == null)
            {
                // ---- Kein Katalogeintrag: Fehlerzeile ----
                Log.AddLine(
                    StringTable.GetString5242() + code +
                    StringTable.GetString5243() + vehicle +
                    StringTable.GetString5244(),
                    Log.Mode.most);
                StressesRefresh();
            }
            else
            {
                // Always false in this method, so the log, Telegram, list, statistics and trigger
                // blocks run on every call, including repeats of the same value.
                var isDuplicate = false;
                var direction = manual ? FormMonitor.MessageDirection.Sent : FormMonitor.MessageDirection.Received;

                var statusName = info._statusName ?? code;
                var display = Status.IconForIssi(sub._Issi) + StringTable.GetCachedString94() + vehicle + Environment.NewLine + statusName;

                if (!isDuplicate)
                {
                    Log.AddLine(
                        FormMonitor.BuildLogLine(statusName, FormMonitor.MessageType.Status, direction, vehicle),
                        Log.Mode.minimal);

                    if (manual && Settings.UseAudioStatus)
                        AudioPlayer.Play(Settings.AudioStatusPath);

                    var msgType = ResourceStatus.IsVehicle(sub._Issi)
                        ? SendMsgToTelegram.MsgType.VehicleStatus
                        : SendMsgToTelegram.MsgType.Status;
                    SendMsgToTelegram.Send(msgType, SendMsgToTelegram.TextPicture.Text, display,
                        StringTable.GetCachedString20(), false);

                    // With echoToBrivoZa false, none of the Brivoza calls run, so a status
                    // received from Brivoza is not sent back to it.
                    if (echoToBrivoZa && BrivoZaAlarm.alarm_list.Count > 0)
                        BrivoZaClient.CheckStatusAsync(StringTable.GetCachedString100(), display);

                    // Absender: Geräteangabe, sonst bei manueller Eingabe der eigene Name.
                    var sender = !string.IsNullOrWhiteSpace(deviceLabel)
                        ? deviceLabel
                        : manual
                            ? string.IsNullOrWhiteSpace(CallNet.CallNetwork.OwnName)
                                ? StringTable.GetCachedString100()
                                : CallNet.CallNetwork.OwnName
                            : StringTable.GetCachedString20();

                    FormMonitor.AddMainListBoxStatic(statusName,
                        FormMonitor.MessageType.Status,
                        direction,
                        vehicle, false, StringTable.GetCachedString20(),
                        sender,
                        manual
                            ? StringTable.GetString5246()
                            : StringTable.GetCachedString96(),
                        StringTable.GetCachedString20());
                    FormMonitor.SendTextToServerAndClientAsync(statusName,
                        FormMonitor.MessageType.Status,
                        direction,
                        vehicle, StringTable.GetCachedString20(),
                        sender,
                        manual
                            ? StringTable.GetString5246()
                            : StringTable.GetCachedString96(),
                        default);
                }

                // DIVERA: Statusmeldung an den ersten hinterlegten Alarmschlüssel.
                var diveraAlarms = DIVERAAlarm.alarm_list;
                // Only the first character of the status name is sent, so the name must be
                // non-empty before indexing [0].
                if (diveraAlarms != null && diveraAlarms.Count > 0 && !string.IsNullOrEmpty(info._statusName))
                    DiveraDispatcher.SendGssiMessageAsync(diveraAlarms[0]._acceskey,
                        info._statusName[0].ToString(), sub._Issi, default);

                if (echoToBrivoZa)
                    foreach (var c in BrivoZaAlarm.alarm_list)
                    {
                        if (!string.IsNullOrEmpty(c._acceskey))
                            BrivoZaClient.CheckAccessKeyAsync(c._acceskey,
                                info._statusDecimal.ToString(), sub._Issi.ToString());
                    }

                // Individual DIVERA status is sent only when the catalogue entry maps a DIVERA
                // status and the subscriber has a key.
                if (!string.IsNullOrWhiteSpace(info._diveraStatus)
                    && Subscriber.HasKey(sub.divera_key))
                {
                    DiveraDispatcher.SendStatusAsync(sub.divera_key, info._diveraStatus, default);
                }

                // Brivoza: Statusmeldung über den Schlüssel des Fahrzeugs.
                if (echoToBrivoZa && Subscriber.HasKey(sub.BrivoZaKey))
                {
                    // Uses the catalogue code when set, otherwise its decimal value as text.
                    BrivoZaClient.RegisterAccessKeyAsync(sub.BrivoZaKey,
                        !string.IsNullOrWhiteSpace(info._status)
                            ? info._status!
                            : info._statusDecimal.ToString(),
                        info._statusName, vehicle);
                }

                // Fireboard: Einsatzstatus mit letzter Position des Fahrzeugs.
                if (Settings.UseFireboardStatus
                    && Settings.FireboardStatusAuthKey != StringTable.GetCachedString20())
                {
                    FireboardClient.SendStatusAsync(info._statusDecimal.ToString(),
                        sub._Issi, sub._LastLat, sub._LastLng, null);
                }

                // ---- Statistik, Trigger (je einmal je Meldung) ----
                if (!isDuplicate)
                {
                    // Without a current alarm the entry is recorded under Guid.Empty.
                    var history = new AlarmTimerStatistic
                    {
                        AlarmId = FormMonitor.GetThis()?._alarmManager.CurrentAlarm?.AlarmId ?? Guid.Empty,
                        Name = vehicle,
                        ISSI = sub._Issi,
                        StatusValue = code,
                        DateTimeValue = DateTime.Now
                    };
                    AlarmTimerStatistic.Add(history);
                    TriggerEngine.Process(TriggerEventType.VehicleStatus, new TriggerContext
                    {
                        Vehicle = vehicle,
                        VehicleStatus = code,
                        SenderName = vehicle,
                        Issi = sub._Issi,
                        IsTetra = true,
                        SourceDevice = deviceLabel
                    });
                }

                StressesRefresh();
            }
        }

        /// <summary>
        /// Löst eine manuelle Eingabe auf einen Statuseintrag auf. <c>null</c> =
        /// nichts auflösbar. Reihenfolge: Eintrag zum eingegebenen Wert, dann
        /// ein angezeigter Eintrag mit gleichem Dezimalwert, sonst der erste
        /// Eintrag mit gleichem Dezimalwert.
        /// </summary>
        public static Status? ResolveManual(int eingabe)
        {
            // An entry whose code equals the typed value wins over any entry that only shares the
            // decimal value.
            var target = Status.FindByValue(eingabe);
            if (target != null) return target;

            var candidates = Status.StatusList
                .Where(t => t._statusDecimal == eingabe)
                .ToList();

            // Among several entries with the same decimal value a shown one is preferred; an empty
            // list yields null.
            return candidates.FirstOrDefault(t => t._Show)
                   ?? candidates.FirstOrDefault();
        }

        /// <summary>
        /// Führt eine manuelle Statuseingabe über <see cref="Apply"/> aus. Mit
        /// aufgelöstem Statuscode wird dessen Wert verwendet, sonst die Eingabe.
        /// Rückgabe: verarbeiteter Statuswert.
        /// </summary>
        public static int ApplyManual(Subscriber sub, int eingabe)
        {
            var target = ResolveManual(eingabe);
            // Resolved code is turned back into a value so that value and code passed to Apply
            // stay consistent, e.g. code "12" gives value 12.
            if (target?._status is string code && code.Length > 0)
            {
                var value = ValueFromCode(code);
                Apply(sub, value, true,
                    StringTable.GetCachedString20(), true, code);
                return value;
            }

            Apply(sub, eingabe, true,
                StringTable.GetCachedString20(), true, null);
            return eingabe;
        }

        /// <summary>
        /// Statuswert eines Statuscodes: Dezimalzahl; Rückfall auf Hex-Format.
        /// </summary>
        public static int ValueFromCode(string statusCode)
        {
            // Blank code maps to 0 instead of reaching the hex parser.
            if (string.IsNullOrWhiteSpace(statusCode)) return 0;
            if (int.TryParse(statusCode, out var dec)) return dec;
            return (int)Functions.HexToInt(statusCode);
        }

        /// <summary>
        /// Dürfen Meldungen des Teilnehmers mit <paramref name="issi"/> verarbeitet
        /// werden? Unbekannte Teilnehmer nur, wenn nicht ausschließlich
        /// berechtigte Absender angezeigt werden.
        /// </summary>
        public static bool IsSenderAllowed(int issi)
        {
            var sub = Tetra.Subscriber.GetSubscriberFromIssi(issi);
            // Known subscribers are decided by their own flag, regardless of the
            // authorised-senders setting.
            if (sub != null) return sub.ProcessIncomingData;
            return !Settings.ShowOnlyAuthorisedSenders;
        }

        /// <summary>
        /// ISSI des bekannten Teilnehmers als Schlüssel der Filter; sonst die
        /// übergebene ISSI.
        /// </summary>
        private static int CanonicalIssi(int issi)
        {
            var sub = Tetra.Subscriber.GetSubscriberFromIssi(issi);
            return sub != null && sub._Issi > 0 ? sub._Issi : issi;
        }

        /// <summary>
        /// Wertebasierter Änderungsfilter: <c>true</c> bei neuem Wert oder bei
        /// einem nicht angezeigten Statuscode. Bei unverändertem Wert wird nur
        /// der Zeitstempel des Fahrzeugs erneuert.
        /// </summary>
        public static bool ShouldProcess(int issi, int statusValue)
        {
            // Looks up the catalogue by the decimal text of the value, so a code stored in hex
            // form (e.g. "A") is not found here and goes through the change filter.
            var info = Status.StatusList.FirstOrDefault(t => t._status == statusValue.ToString());
            if (info != null && !info._Show) return true;

            bool changed;
            // Keys by the known subscriber's ISSI so aliases of one vehicle share a single filter
            // entry.
            var canonicalIssi = CanonicalIssi(issi);
            lock (_lastStatusByIssi)
            {
                // First report for an ISSI compares against the subscriber's current value, or
                // int.MinValue for unknown ISSIs, so an unknown sender's first report always
                // counts as changed.
                if (!_lastStatusByIssi.TryGetValue(canonicalIssi, out var last))
                    last = Tetra.Subscriber.GetSubscriberFromIssi(issi)?._StatusValue ?? int.MinValue;
                changed = last != statusValue;
                // Stored even when unchanged, so the filter always holds the latest value per
                // canonical ISSI.
                _lastStatusByIssi[canonicalIssi] = statusValue;
            }
            if (changed)
                return true;

            RefreshVehicleTimestamp(issi);
            return false;
        }

        /// <summary>
        /// Setzt den Statuszeitstempel des Fahrzeugs auf jetzt.
        /// </summary>
        private static void RefreshVehicleTimestamp(int issi)
        {
            var sub = Tetra.Subscriber.GetSubscriberFromIssi(issi);
            if (sub != null)
                sub._StatusTimeStamp = DateTime.Now;
        }

        /// <summary>
        /// <c>true</c>, wenn für dieses Fahrzeug zuletzt dieselbe Antwort
        /// verarbeitet wurde (Bestätigungswiederholung).
        /// </summary>
        public static bool IsRepeatedResponse(int issi, string value)
        {
            // Null is stored as the cached default text, so two null answers in a row count as a
            // repeat.
            var text = value ?? StringTable.GetCachedString20();
            var key = CanonicalIssi(issi);
            lock (_lastResponseByIssi)
            {
                // Check and store happen under one lock, so concurrent callers cannot both see the
                // same answer as new.
                var same = _lastResponseByIssi.TryGetValue(key, out var last) && last == text;
                _lastResponseByIssi[key] = text;
                return same;
            }
        }

        /// <summary>
        /// Vergisst alle gemerkten Antworten.
        /// </summary>
        public static void ForgetResponses()
        {
            lock (_lastResponseByIssi)
            {
                _lastResponseByIssi.Clear();
            }
        }

        /// <summary>
        /// Aktualisiert alle Statusanzeigen sofort.
        /// </summary>
        public static void RefreshAllDisplays() => StressesRefresh();

        /// <summary>
        /// Refreshes the status screen, the alarm monitor screen and subscriber availability, in
        /// that order.
        /// </summary>
        private static void StressesRefresh()
        {
            Screens.StatusScreen.ChangeStatus(false);
            Screens.ScreenAlarmmonitor.ChangeStatus();
            Tetra.Subscriber.ChangeAvailability();
        }
    }
}
