/*
 * Builds, normalizes, labels and persists the alarm jobs of a call. Create fills a job from
 * optional values and then runs ResolveTarget, which refreshes the stored target from the
 * five-tone store, the alarm actions or the subscriber registry, depending on Type. IsEnabledJob
 * and FilterEnabledJobs drop five-tone jobs while five-tone mode is off. BuildJobLabel picks the
 * dialog text by comparing Type with localized tags in order. SaveJobStatus reloads the call by
 * its number, updates the execution fields of the job with the same Id and saves the whole call
 * data again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Alarmmonitor.Class;
using Alarmmonitor.Class.AlarmActions;
using Alarmmonitor.Class.Call;
using Alarmmonitor.Class.Fuenfton;
using Alarmmonitor.Class.SendDataToWeb;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.Call;
using App.Common.I18n;

namespace AlarmJobs
{
	/// <summary>
	/// Zentrale Alarmierungs- und Job-Datenlogik.
	/// Erzeugung, Normalisierung, Anzeige und Speicherung des Job-Status liegen hier.
	/// </summary>
	internal class AlarmJobUtilities
	{
		#region Erzeugung und Normalisierung

		/// <summary>
		/// Parameters passed as null stay null, except two: bearbeiter falls back to
		/// Operator.ForProtocol() and assignedAt falls back to DateTime.Now.
		/// </summary>
		public static AlarmJobData Create(
			string type = null,
			string status = "offen",
			string subscriberName = null,
			bool isGssi = false,
			int? gssi = null,
			string sub = null,
			DateTime? assignedAt = null,
			int? severityId = null,
			string severityName = null,
			bool? userAnswer = null,
			string deviceKey = null,
			string bearbeiter = null,
			string subscriberGuid = null,
			string actionId = null,
			string fuenftonId = null)
		{
			AlarmJobData job = new()
			{
				Bearbeiter = bearbeiter ?? Operator.ForProtocol(),
				DeviceKey = deviceKey,
				Type = type,
				Status = status,
				SubscriberName = subscriberName,
				SubscriberGuid = subscriberGuid,
				ActionId = actionId,
				FuenftonId = fuenftonId,
				IsGssi = isGssi,
				Gssi = gssi,
				Sub = sub,
				ZugewiesenAm = assignedAt ?? DateTime.Now,
				SeverityId = severityId,
				SeverityName = severityName,
				UserAnswer = userAnswer
			};

			// This runs after every field is set, because it reads Type, IsGssi and the ids and
			// may overwrite SubscriberName, ActionId and SubscriberGuid.
			ResolveTarget(job);
			return job;
		}

		/// <summary>
		/// Normalisiert einen vorhandenen Job beim Laden aus Einsatzdaten.
		/// </summary>
		public static void ResolveTarget(AlarmJobData job)
		{
			// GSSI-only records have no target to resolve, so they come back unchanged; a null job
			// is tolerated.
			if (job == null || job.IsGssi) return;

			// Type is compared with the localized tag text, so a stored Type only reaches this
			// branch if it equals the tag in the current language.
			if (job.Type == Loc.Tag(TK.STR_HTP_5FTON))
			{
				FuenftonEintrag entry = FuenftonStore.Find(job.FuenftonId);
				// If the entry is not found, the stored name stays, so a removed address keeps its
				// last known name.
				if (entry != null) job.SubscriberName = entry.Name;
				return;
			}

			if (job.Type == Loc.Tag(TK.STR_HTP_ALARMIERUNG))
			{
				// A match rewrites both fields, so a job that was found only by its name gains the
				// action's Id.
				AlarmAction action = AlarmAction.Resolve(job.ActionId, job.SubscriberName);
				if (action != null) { job.ActionId = action.Id; job.SubscriberName = action._Name; }
				return;
			}

			// Every other type is treated as a subscriber job.
			Subscriber subscriber = job.ResolveSubscriber();
			if (subscriber == null) return;
			// The GUID is stored so the job refers to the subscriber by GUID from now on; a blank
			// subscriber name never replaces the stored one.
			job.SubscriberGuid = subscriber.EnsureGuid();
			if (!string.IsNullOrWhiteSpace(subscriber._Name)) job.SubscriberName = subscriber._Name;
		}

		/// <summary>
		/// Prüft, ob ein Job in den aktuellen 5-Ton Modus passt.
		/// </summary>
		public static bool IsEnabledJob(AlarmJobData job)
		{
			if (job == null) return false;
			// Five-tone jobs depend on FuenftonModus.Aktiv at the moment of the call; all other
			// types, GSSI records included, pass.
			if (job.Type == Loc.Tag(TK.STR_HTP_5FTON)) return FuenftonModus.Aktiv;
			return true;
		}
		/// <summary>
		/// Filtert Jobs anhand des aktuellen 5-Ton Modus.
		/// </summary>
		public static List<AlarmJobData> FilterEnabledJobs(IEnumerable<AlarmJobData> jobs)
			=> jobs == null ? new List<AlarmJobData>() : jobs.Where(IsEnabledJob).ToList();

		/// <summary>
		/// Legt eine neue Erfassung mit den wiederverwendbaren Zielfeldern eines Jobs an.
		/// </summary>
		public static AlarmJobData CloneAsOpen(AlarmJobData job)
		{
			// A null source gives a fresh job through Create. Otherwise ResolveTarget is not run,
			// Id gets a new GUID from the field initializer, and Repeat, Confirmation and
			// AusgefuehrtVon are not carried over.
			if (job == null) return Create(null, OperationalValue.Open);
			return new AlarmJobData
			{
				Type = job.Type,
				Status = OperationalValue.Open,
				ZugewiesenAm = DateTime.Now,
				AusgefuehrtAm = null,
				Bearbeiter = Operator.ForProtocol(),
				SubscriberName = job.SubscriberName,
				SubscriberGuid = job.SubscriberGuid,
				ActionId = job.ActionId,
				FuenftonId = job.FuenftonId,
				IsGssi = job.IsGssi,
				Gssi = job.Gssi,
				Sub = job.Sub,
				SeverityId = job.SeverityId,
				SeverityName = job.SeverityName,
				UserAnswer = job.UserAnswer,
				DeviceKey = job.DeviceKey,
				BrivoZaToo = job.BrivoZaToo
			};
		}

		#endregion

		#region Anzeige

		/// <summary>
		/// Erzeugt den formatlosen Anzeigetext für Job-Dialoge.
		/// </summary>
		public static string BuildJobLabel(AlarmJobData job)
		{
			if (job == null) return OperationalValue.NotAvailable;
			// The switched value itself is unused: each arm's when clause compares Type with a
			// tag, and the first match wins.
			return job.Type switch
			{
				_ when job.Type == Loc.Tag(TK.STR_HTP_ALARMIERUNG)
					=> Loc.Tag(TK.STR_EINSATZ_NOTIFY_PREFIX) + job.TargetDisplayName,
				_ when job.Type == Loc.Tag(TK.bS_MG)
					=> Loc.Tag(TK.bS_MG),
				_ when job.Type == Loc.Tag(TK.STR_HTP_BRIVOZA)
					=> Loc.Tag(TK.STR_EINSATZ_FIRE),
				_ when job.Type == Loc.Tag(TK.bS_JK)
					=> Loc.Tag(TK.bS_JK),
				_ when job.Type == Loc.Tag(TK.bS_I)
					=> Loc.Tag(TK.bS_I),
				_ when job.Type == Loc.Tag(TK.STR_HTP_5FTON)
					=> Build5FtonDetail(job),
				_ => BuildJobDetail(job) + BuildExtraDetail(job)
			};
		}


		/// <summary>
		/// Returns NotAvailable for every type except BrivoZa and 6tone jobs that have a repeat
		/// count.
		/// </summary>
		private static string BuildExtraDetail(AlarmJobData job)
		{
			if (job.Type == OperationalValue.KindBrivoZa)
			{
				string severity = string.IsNullOrWhiteSpace(job.SeverityName) ? Loc.Tag(TK.bX_N9RksB8) : job.SeverityName;
				// A job without its own answer shows the current Settings.CalloutResponse, so the
				// label follows later changes to that setting.
				bool answer = job.UserAnswer ?? Settings.CalloutResponse;
				return $"{Loc.Tag(TK.STR_KINDSNAME)}{severity}{Loc.Tag(TK.bS_A)}{(answer ? Loc.Tag(TK.STR_GEWOLLT) : Loc.Tag(TK.STR_NICHTGEWOLLT))}{Loc.Tag(TK.STR_ERW)}{(job.BrivoZaToo ? Loc.Tag(TK.STR_BrivoZaToo) : OperationalValue.NotAvailable)}";
			}

			// Repeat 1 gives the single-repeat text, Repeat 3 gives prefix + "3" + suffix, and a
			// null Repeat gives NotAvailable.
			if (job.Type == OperationalValue.Kind6Tone && job.Repeat.HasValue)
			{
				return job.Repeat == 1
					? Loc.Tag(TK.STR_SubscriberInMonitor2)
					: $@"{Loc.Tag(TK.STR_SubscriberInMonitor1)}{job.Repeat}{Loc.Tag(TK.STR_SubscriberInMonitor3)}";
			}

			return OperationalValue.NotAvailable;
		}

		private static string Build5FtonDetail(AlarmJobData job)
		{
			FuenftonEintrag referencedEntry = FuenftonStore.Find(job.FuenftonId);
			// Name priority is the current store entry, then the stored name, then NotAvailable.
			string displayName = referencedEntry?.Name ?? job.SubscriberName ?? OperationalValue.NotAvailable;
			string result = displayName;
			// A blank result, such as an empty stored name, is replaced by the generic five-tone
			// label.
			return string.IsNullOrWhiteSpace(result) ? Loc.Tag(TK.STR_Fuenfton) : result;
		}

		private static string BuildJobDetail(AlarmJobData job)
		{
			// GSSI records are named from the group number and Sub, not from a subscriber.
			if (job.IsGssi)
			{
				string authorityName = Gssi.ResolveGssiDisplayName(job.Gssi, job.Sub)
					?? OperationalValue.NotAvailable;
				return $"{job.Type}{Loc.Tag(TK.STR_GSSI_PREFIX)}{authorityName}";
			}

			// TargetDisplayName resolves through the action or the subscriber and falls back to
			// the stored name.
			return $"{job.Type}{Loc.Tag(TK.STR_GSSI_PREFIX)}{job.TargetDisplayName}";
		}

		#endregion

		#region Job-Status speichern

		/// <summary>
		/// Aktualisiert genau einen Job eines Einsatzes. Andere Einsatzinformationen und andere
		/// Jobs bleiben unverändert.
		/// </summary>
		public static void SaveJobStatus(string einsatznummer, AlarmJobData job)
		{
			// A blank call number or a null job is ignored without logging.
			if (string.IsNullOrWhiteSpace(einsatznummer) || job == null) return;
			try
			{
				CallAlarmData data = AlarmService.LoadCallAlarmData(einsatznummer);
				// The job is matched by Id, not by list position; if the loaded data no longer
				// holds it, nothing is saved.
				AlarmJobData target = data?.AlarmJobs?.FirstOrDefault(item => item.Id == job.Id);
				if (target == null) return;
				// Only these three fields are written into the freshly loaded record, so other
				// changes made to the in-memory job are not saved here.
				target.Status = job.Status;
				target.AusgefuehrtAm = job.AusgefuehrtAm;
				target.AusgefuehrtVon = job.AusgefuehrtVon;
				AlarmService.SaveAlarmData(data);
			}
			catch (Exception ex)
			{
				// Load and save failures are logged with the call number and are not rethrown, so
				// callers get no sign that the status was not saved.
				Log.AddLine(Loc.Tag(TK.STR_JOB_STATE_SAVE_FAILED) + einsatznummer + @" – " + ex.Message, Log.Mode.minimal);
			}
		}
		#endregion
	}
}
