/*
 * Wraps a Subscriber as one row of a resource overview. Name, ISSI, status and position are read
 * straight from the subscriber on every get. The incident fields change only when Refresh is
 * called with the list of open incidents. EinsatzZeileViewModel passes one CallAlarmData through
 * to a row of the incident list in the same way.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Alarmmonitor.Class;
using Alarmmonitor.Class.Tetra;

namespace Alarmmonitor.Form.Call
{
    /// <summary>
    /// Eine Zeile der Einsatzmittel-Übersicht: ein Fahrzeug (oder eine Person) mit Status und
    /// dem offenen Einsatz, dem es zugeteilt ist.
    /// </summary>
    public class EinsatzmittelViewModel : INotifyPropertyChanged
    {
        public EinsatzmittelViewModel(Subscriber subscriber) => Subscriber = subscriber;

        public Subscriber Subscriber { get; }
        public string Guid => Subscriber.EnsureGuid();
        public string Name => Subscriber.DisplayNameOrIssi;
        public string IssiText => Subscriber._Issi.ToString();
        /// <summary>
        /// If Status.FindByValue finds no entry, or the entry's name is null, the raw status value
        /// is shown as text.
        /// </summary>
        public string StatusText => Status.FindByValue(Subscriber._StatusValue)?._statusName ?? Subscriber._StatusValue.ToString();
        public long AenderungUnix => Unix(Subscriber._StatusTimeStamp);
        /// <summary>
        /// A coordinate of exactly 0 on either axis counts as no position.
        /// </summary>
        public bool HatPosition => Subscriber._LastLat != 0 && Subscriber._LastLng != 0;
        /// <summary>
        /// Compared against local time. With MapMaxDataAgeMinutes at 30, a fix taken at 10:00 stays
        /// fresh until 10:30.
        /// </summary>
        public bool PositionFrisch => Subscriber._LastPositionTimestamp >= DateTime.Now.AddMinutes(-Settings.MapMaxDataAgeMinutes);

        public string EinsatzNummer { get; private set; } = "";
        public string EinsatzText { get; private set; } = "";
        public bool IstZugeteilt { get; private set; }
        public bool IstAlarmiert { get; private set; }
        public long AlarmierungUnix { get; private set; }

        /// <summary>Übernimmt den ersten offenen Einsatz, an dem das Fahrzeug aktiv beteiligt ist.</summary>
        public void Refresh(List<CallAlarmData> offeneEinsaetze)
        {
            // Set as a side effect inside the FirstOrDefault predicate below. When an incident
            // matches, it holds that incident's entry. When none matches, the last test leaves it
            // null, and an empty list never touches it.
            IncidentResource eintrag = null;
            CallAlarmData einsatz = offeneEinsaetze.FirstOrDefault(e =>
                (eintrag = e.AktiveEinsatzmittel.FirstOrDefault(r => r.ResolveSubscriber() == Subscriber)) != null);
            EinsatzNummer = einsatz?.Einsatznummer ?? "";
            EinsatzText = einsatz == null ? "" : einsatz.Einsatznummer + " " + einsatz.Stichwort;
            IstZugeteilt = einsatz != null;
            IstAlarmiert = eintrag?.IstAlarmiert == true;
            AlarmierungUnix = Unix(eintrag?.AlarmiertAm);
            // All incident values are written even when nothing matches, so a released resource
            // goes back to empty text, false and 0. The empty property name tells WPF bindings
            // that every property changed, so the live subscriber values are re-read as well.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        /// <summary>
        /// Null gives 0. A DateTime that is not UTC is converted using the local offset.
        /// </summary>
        private static long Unix(DateTime? zeit) => zeit.HasValue ? new DateTimeOffset(zeit.Value).ToUnixTimeSeconds() : 0;

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Eine Zeile der Einsatzliste der Einsatzmittel-Übersicht.
    /// </summary>
    public class EinsatzZeileViewModel
    {
        public EinsatzZeileViewModel(CallAlarmData einsatz) => Einsatz = einsatz;

        public CallAlarmData Einsatz { get; }
        public string Einsatznummer => Einsatz.Einsatznummer;
        public string Stichwort => Einsatz.Stichwort;
        public string Ort => Einsatz.Ort;
        public string Zustand => Einsatz.Zustand;
        /// <summary>
        /// Blank parts are dropped together with their separator: "123", "B3", "" and null give
        /// "123 · B3".
        /// </summary>
        public string Kopfzeile => string.Join(" · ", new[] { Einsatznummer, Stichwort, Ort, Einsatz.EinsatzmittelAnzeige }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }
}
