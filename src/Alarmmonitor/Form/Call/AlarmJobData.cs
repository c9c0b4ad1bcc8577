using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Alarmmonitor.Class;
using Alarmmonitor.Class.AlarmActions;
using Alarmmonitor.Class.Call;
using Alarmmonitor.Class.Fuenfton;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Tetra;
using AlarmJobs;
using App.Common.I18n;

namespace Alarmmonitor.Form.Call
{
	/// <summary>
	/// Gemeinsame Alarmierungs- und Job-Datenklasse.
	/// </summary>
	public class AlarmJobData : INotifyPropertyChanged
	{
		#region Primärschlüssel und registrierte GSSI-Auswahl

		/// <summary>
		/// Every new instance gets a fresh GUID. A deserialized value replaces it through the
		/// setter.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _Id = Guid.NewGuid().ToString(StdKV.GD);

		/// <summary>
		/// Primärschlüssel innerhalb eines Einsatzes. UUID, damit ein Entfernen sowie ältere
		/// Listenpositionen niemals versehentlich den falschen Job treffen.
		/// </summary>
		public string Id { get => _Id; set => _Id = value; }

		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private int? _Repeat = null;

		/// <summary>
		/// Anzahl der Wiederholungen reiner 6tone-Alarme.
		/// </summary>
		public int? Repeat { get => _Repeat; set => _Repeat = value; }

		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _Confirmation = false;

		/// <summary>
		/// Bestätigung ist nur Eingabehilfe und wird nicht als eigener Ausgabetyp behandelt.
		/// </summary>
		public bool Confirmation { get => _Confirmation; set => _Confirmation = value; }

		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _BrivoZaToo = false;

		/// <summary>
		/// BrivoZa-spezifische „auch Alarm/Call“-Option.
		/// </summary>
		public bool BrivoZaToo { get => _BrivoZaToo; set => _BrivoZaToo = value; }

		/// <summary>
		/// Starts as NotAvailable and not null, so list columns always have text.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _Bearbeiter = OperationalValue.NotAvailable;

		/// <summary>
		/// Wer hat den Job in den Einsatz eingebracht? Einstellen/Bearbeiten.
		/// </summary>
		public string Bearbeiter { get => _Bearbeiter; set => _Bearbeiter = value; }

		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _AusgefuehrtVon = OperationalValue.NotAvailable;

		/// <summary>
		/// Wer hat die letzte Ausführung in den Einsatz eingebracht?
		/// </summary>
		public string AusgefuehrtVon { get => _AusgefuehrtVon; set => _AusgefuehrtVon = value; }

		#endregion

		#region Task Typ

		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _Type = null;

		/// <summary>
		/// Art/Typ des Jobs/Tasks für den Einsatz.
		/// </summary>
		public string Type
		{ get => _Type; set { if (SetProperty(ref _Type, value)) { OnPropertyChanged(nameof(DisplayText)); OnPropertyChanged(nameof(DeviceName)); } } }

		/// <summary>
		/// Besonderes Icon des Task-/Job-Listeneintrags, das den Ausführungsstatus anzeigt, sofern er ausgeführt wurde.
		/// </summary>
		public string StatusIcon
		{
			get
			{
				// Any status other than done, failed or waiting, including null and open, shows
				// the default icon.
				return Status switch
				{
					var status when status == OperationalValue.Done => IconPath(StdPIC.yx6),
					OperationalValue.Failed => IconPath(StdPIC.C56),
					OperationalValue.Waiting => IconPath(StdPIC.amf),
					_ => IconPath(StdPIC.nu)
				};
			}
		}

		private static string IconPath(string icon) => StdPIC.bM + icon;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool _IsGssi = false;

		/// <summary>
		/// Kennzeichnet einen reinen GSSI-Grunddatensatz. Dieser ist keine Alarmierung und kein Job.
		/// </summary>
		public bool IsGssi
		{ get => _IsGssi; set { if (SetProperty(ref _IsGssi, value)) OnPropertyChanged(nameof(DisplayText)); } }

		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _SubscriberName = null;

		/// <summary>
		/// Aktueller Dienst- oder Einheitsname zur Anzeige.
		/// </summary>
		public string SubscriberName { get => _SubscriberName; set { if (SetProperty(ref _SubscriberName, value)) OnPropertyChanged(nameof(DisplayText)); } }

		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _SubscriberGuid = null;

		/// <summary>
		/// Persistenter Zielbezug eines normalen Jobs. Aufträge und 5-Ton-Adressen verwenden die kuratierten Felder.
		/// </summary>
		public string SubscriberGuid { get => _SubscriberGuid; set { if (SetProperty(ref _SubscriberGuid, value)) OnPropertyChanged(nameof(DisplayText)); } }

		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _ActionId = null;
		/// <summary>Persistente Auftragsreferenz für Task-/Einsatz-Aufträge.</summary>
		public string ActionId { get => _ActionId; set { if (SetProperty(ref _ActionId, value)) OnPropertyChanged(nameof(DisplayText)); } }

		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _FuenftonId = null;
		/// <summary>Persistente 5-Ton-Adressreferenz.</summary>
		public string FuenftonId { get => _FuenftonId; set { if (SetProperty(ref _FuenftonId, value)) OnPropertyChanged(nameof(DisplayText)); } }

		/// <summary>
		/// Aktuelle Subscriber-Zuordnung anhand der GUID.
		/// </summary>
		public Subscriber ResolveSubscriber() => IsGssi ? null : Subscriber.Resolve(_SubscriberGuid, _SubscriberName);

		/// <summary>
		/// Ziel aktuell aus kuratierter Quelle aufgelöst. Ein entfernter Eintrag fällt auf den gemerkten Namen zurück.
		/// </summary>
		[JsonIgnore] public string TargetDisplayName
		{
			get
			{
				// Strategy jobs are named by their action. All other types go through the
				// subscriber, and both paths fall back to the remembered name and then
				// NotAvailable.
				if (Type == OperationalValue.KindStrategy)
				{
					AlarmAction action = AlarmAction.Resolve(_ActionId, _SubscriberName);
					return action?._Name ?? _SubscriberName ?? OperationalValue.NotAvailable;
				}
				Subscriber subscriber = ResolveSubscriber();
				return subscriber?.DisplayNameOrIssi ?? _SubscriberName ?? OperationalValue.NotAvailable;
			}
		}

		/// <summary>Aktualisiert nach externen Änderungen an den kuratierten Zieldaten die angezeigten Werte.</summary>
		public void RefreshDisplay() => OnPropertyChanged(nameof(DisplayText));

		#endregion

		#region GSSI

		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private int? _Gssi = null;

		/// <summary>
		/// GSSI Nummer für Anzeige von Gruppen.
		/// </summary>
		public int? Gssi { get => _Gssi; set { if (SetProperty(ref _Gssi, value)) OnPropertyChanged(nameof(DisplayText)); } }

		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _Sub = null;

		/// <summary>
		/// GSSI Unterstation "Sub" für Anzeige von Gruppen.
		/// </summary>
		public string Sub { get => _Sub; set { if (SetProperty(ref _Sub, value)) OnPropertyChanged(nameof(DisplayText)); } }

		#endregion

		#region Ausführungsstatus und Zeiten

		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _Status = null;

		/// <summary>
		/// Status des Jobs: Offen, Wartend, Fehler, Erfolgreich (OperationalValue.*).
		/// </summary>
		public string Status { get => _Status; set { if (SetProperty(ref _Status, value)) { OnPropertyChanged(nameof(Erfolgreich)); OnPropertyChanged(nameof(Fehler)); OnPropertyChanged(nameof(Wartend)); OnPropertyChanged(nameof(Offen)); OnPropertyChanged(nameof(StatusIcon)); } } }

		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private DateTime? _ZugewiesenAm = null;

		/// <summary>
		/// Zeitstempel der Zuweisung des Jobs in den Einsatz - Einstellen/neue Bearbeitung.
		/// </summary>
		public DateTime? ZugewiesenAm { get => _ZugewiesenAm; set { if (SetProperty(ref _ZugewiesenAm, value)) OnPropertyChanged(nameof(Assigned)); } }

		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private DateTime? _AusgefuehrtAm = null;

		/// <summary>
		/// Zeitstempel der letzten Ausführung des Jobs.
		/// </summary>
		public DateTime? AusgefuehrtAm { get => _AusgefuehrtAm; set { if (SetProperty(ref _AusgefuehrtAm, value)) OnPropertyChanged(nameof(Executed)); } }

		#endregion

		#region BrivoZa und Benutzerantwort

		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private int? _SeverityId = null;

		/// <summary>
		/// ID der Schweregradstufe beim BrivoZa-Alarm.
		/// </summary>
		public int? SeverityId { get => _SeverityId; set => SetProperty(ref _SeverityId, value); }

		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _SeverityName = null;

		/// <summary>
		/// Bezeichner der Schweregradstufe beim BrivoZa-Alarm.
		/// </summary>
		public string SeverityName { get => _SeverityName; set => SetProperty(ref _SeverityName, value); }

		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private bool? _UserAnswer = null;

		/// <summary>
		/// Antwort des Benutzers auf eine BrivoZa-Alarmierung.
		/// </summary>
		public bool? UserAnswer { get => _UserAnswer; set => SetProperty(ref _UserAnswer, value); }

		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private string _DeviceKey = null;

		/// <summary>
		/// Schlüssel des Zielgeräts.
		/// </summary>
		public string DeviceKey { get => _DeviceKey; set { if (SetProperty(ref _DeviceKey, value)) OnPropertyChanged(nameof(DeviceName)); } }

		public string DeviceName
		{
			get
			{
				// Known job kinds show the kind itself. Only unknown types look up a radio device
				// name from DeviceKey.
				return Type switch
				{
					_ when Type == OperationalValue.KindStrategy => Loc.Tag(TK.STR_HTP_ALARMIERUNG),
					_ when Type == OperationalValue.KindFuenfton => OperationalValue.KindFuenfton,
					_ when Type == OperationalValue.Kind6Tone => OperationalValue.Kind6Tone,
					_ when Type == OperationalValue.KindBrivoZa => OperationalValue.KindBrivoZa,
					_ when Type == OperationalValue.KindSDS => OperationalValue.KindSDS,
					_ when Type == OperationalValue.KindStatus => OperationalValue.KindStatus,
					_ when Type == OperationalValue.KindCall => OperationalValue.KindCall,
					_ when Type == OperationalValue.KindAlarm => OperationalValue.KindAlarm,
					_ when Type == OperationalValue.KindGssi => OperationalValue.KindGssi,
					_ => RadioDeviceResolver.GetDisplayName(_DeviceKey)
				};
			}
		}



		#endregion

		#region Anzeige, Zeitformat und Erfassung

		/// <summary>Formatloser Kern für Task-, Auftrags- und 5-Ton-Dialoglisten.</summary>
		public string DisplayText => AlarmJobUtilities.BuildJobLabel(this);

		public bool Erfolgreich => Status == OperationalValue.Done;
		public bool Fehler => Status == OperationalValue.Failed;
		public bool Wartend => Status == OperationalValue.Waiting;
		public bool Offen => Status == OperationalValue.Open;
		/// <summary>
		/// Same text as DisplayText, kept as a second binding name. OnPropertyChanged raises it
		/// together with DisplayText.
		/// </summary>
		public string Job => AlarmJobUtilities.BuildJobLabel(this);
		/// <summary>
		/// NotAvailable is shown when the timestamp is unset.
		/// </summary>
		public string Assigned => ZugewiesenAm?.ToString(StdKV.cs) ?? OperationalValue.NotAvailable;
		public string Executed => AusgefuehrtAm?.ToString(StdKV.cs) ?? OperationalValue.NotAvailable;

		#endregion

		#region INotifyPropertyChanged + helpers
		/// <summary>
		/// Event für Blindingseigenschaftsänderung.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Setzt einen Wert und triggert INotifyPropertyChanged bei Wertänderung
		/// </summary>
		/// <typeparam name="T">Datentyp des Feldes, Property</typeparam>
		/// <param name="backingField">Backingfeld des Properties</param>
		/// <param name="newValue">neuer Wert</param>
		/// <param name="propertyName">Propertyname für Eventtrigger, wird durch den Compiler gesetzt</param>
		/// <returns>true wenn Wert geändert, sonst false</returns>
		private bool SetProperty<T>(ref T backingField, T newValue, [CallerMemberName] string propertyName = null)
		{
			// Uses object.Equals, so equal values, including two nulls, raise no event and return
			// false, and dependent notifications are skipped as well.
			if (Equals(backingField, newValue)) return false;
			backingField = newValue;
			OnPropertyChanged(propertyName);
			return true;
		}

		/// <summary>
		/// Triggert das <see cref="PropertyChanged"/>-Ereignis für das angegebene Property.
		/// </summary>
		/// <param name="propertyName">Name der geänderten Property, der durch den Compiler gesetzt wird</param>
		private void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			// Mirrors every DisplayText notification onto Job, since both return the same label.
			if (propertyName == nameof(DisplayText)) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Job)));
		}
		#endregion
	}
}
