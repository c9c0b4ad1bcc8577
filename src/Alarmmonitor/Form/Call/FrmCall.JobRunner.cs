/*
 * Runs the alarm jobs of a call from the call form, either as the form's current alarm or by call
 * Id. RunJobCheckAsync picks a handler by the job's Type and returns its success flag.
 * ExecuteJobForCallAsync reloads the stored record, marks the job Pn, saves and broadcasts it,
 * runs it, then stores PN or GetCachedString26 and broadcasts again. StartJobAsync is the form's
 * path, which either hands the job to CallNetwork or runs it through ExecuteJobAsync. The event
 * handlers check CheckBusy before starting jobs, and views are refreshed only when
 * currentEmergencyNumber equals the call Id.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alarmmonitor.Class.CallNet;
using Alarmmonitor.Class;
using AlarmJobs;
using Localization;

namespace Alarmmonitor.Form.Call
{
    public partial class FrmCall : Window
    {
		/// <summary>
		/// Types are tested in a fixed order and the first match decides. A Type matching none
		/// returns false, which callers record as a failure. Exceptions from a handler are not
		/// caught here.
		/// </summary>
		private async Task<Boolean> RunJobCheckAsync(
			AlarmJobData job,
			CallJobContext callContext
		)
		{
			String jobType = job.Type;
			if (jobType == StringTable.Pz())
			{
				return await this.ExecuteMonitorAlarmAsync(callContext);
			}
			if (jobType == StringTable.GetCachedString73())
			{
				return await this.ExecuteTetraFlashAsync(job, callContext);
			}
			if (jobType == StringTable.sW())
			{
				return await this.ExecuteTetraAlarmAsync(job, callContext);
			}
			if (jobType == StringTable.pd())
			{
				// The & is not short-circuiting, so the app alarm still runs after the callout fails, and the result is
				// true only if both succeed.
				bool result = await this.SendCalloutMessageAsync(job, callContext);
				if (job.BrivoZaToo)
				{
					result = await this.SendBrivoZaAsync(job, callContext) & result;
				}
				return result;
			}
			if (jobType == StringTable.TextAt1168())
			{
				return await this.ExecuteEmailJobAsync(job, callContext);
			}
			if (jobType == StringTable.pA())
			{
				return await this.ExecutePushOverAlarmAsync(callContext);
			}
			if (jobType == StringTable.GetCachedString241())
			{
				return await this.ExecuteActionJobAsync(job);
			}
			if (jobType == StringTable.PZ())
			{
				return await this.AnnounceBySubscriberCallAsync(job, callContext);
			}
			if (jobType == StringTable.pa())
			{
				return await this.SendBrivoZaAsync(job, callContext);
			}
			if (jobType == StringTable.GetCachedString330())
			{
				return await FrmCall.ExecuteWhatsAppAlarmAsync(callContext);
			}
			if (jobType == StringTable.Go())
			{
				return await this.ExecuteLocalAlarmAsync(callContext);
			}
			if (jobType == StringTable.hH())
			{
				return await FrmCall.ExecuteFuenftonAsync(job);
			}
			return false;
		}

		/// <summary>
		/// Works on the stored record rather than the form's in-memory alarm. Every error is
		/// logged, so the returned task never faults.
		/// </summary>
		private async Task ExecuteJobForCallAsync(
			String callId,
			AlarmJobData requestedJob
		)
		{
			try
			{
				CallAlarmData callAlarm = AlarmService.LoadCallAlarmData(callId);
				// A missing record is only logged, and no job status is changed.
				if (callAlarm == null)
				{
					Log.AddLine(
						StringTable.BEz() + callId + StringTable.GetString5096(),
						Log.Mode.minimal, StringTable.TextAt955());
					return;
				}

				Alarmmonitor.Class.CallNet.CallNetwork.NormalizeJobIds(callAlarm);
				// Matches by job Id, as the record is read fresh from storage; a job not found in it
				// is appended so the status changes below are saved.
				AlarmJobData job = callAlarm.AlarmJobs.FirstOrDefault(x => x.Id == requestedJob.Id);
				if (job == null)
				{
					job = requestedJob;
					callAlarm.AlarmJobs.Add(job);
				}

				// The Pn status is saved and broadcast before the handler runs, so the record
				// shows the job as running while it is awaited.
				job.Status = StringTable.Pn();
				AlarmService.SaveAlarmData(callAlarm);
				Alarmmonitor.Class.CallNet.CallNetwork.BroadcastIncident(callAlarm);
				// The form reloads only if it is loaded and shows this exact call Id, compared
				// ordinally.
				if (this.IsLoaded && string.Equals(callId, this.currentEmergencyNumber, StringComparison.Ordinal))
					this.LoadAlarm(callAlarm);

				// Stays false when the handler throws, so an exception ends in GetCachedString26
				// and is still saved.
				bool isSuccess = false;
				try
				{
					isSuccess = await this.RunJobCheckAsync(job, CallJobContext.FromAlarm(callAlarm));
				}
				catch (Exception ex)
				{
					Log.AddLine(
						StringTable.BeC() + ex.Message,
						Log.Mode.minimal, StringTable.TextAt955());
				}
				job.Status = isSuccess ? StringTable.PN() : StringTable.GetCachedString26();
				if (isSuccess)
				{
					// Time and operator are set only on success; after a failure the earlier
					// values are kept.
					job.AusgefuehrtAm = DateTime.Now;
					job.AusgefuehrtVon = Alarmmonitor.Class.Call.Operator.ForProtocol();
				}

				AlarmService.SaveAlarmData(callAlarm);
				Alarmmonitor.Class.CallNet.CallNetwork.BroadcastIncident(callAlarm);
				Log.AddLine(
					StringTable.Bea() + AlarmJobUtilities.BuildJobLabel(job)
					+ StringTable.BeB() + callId
					+ StringTable.Beb() + job.Status + StringTable.GZ(),
					Log.Mode.most, StringTable.TextAt955());

				if (this.IsLoaded && string.Equals(callId, this.currentEmergencyNumber, StringComparison.Ordinal))
				{
					this.LoadAlarm(callAlarm);
					this.ShowCallAppointmentJobState();
				}
				callAlarm = null;
				job = null;
			}
			catch (Exception ex)
			{
				Log.AddLine(
					StringTable.BeC() + ex.Message,
					Log.Mode.minimal, StringTable.TextAt955());
			}
		}

		/// <summary>
		/// SetJobStatus marks the job Pn before the context is built from the form's current alarm.
		/// </summary>
		private async Task StartJobAsync(AlarmJobData job)
		{
			this.SetJobStatus(job, StringTable.Pn());
			CallJobContext callContext = this.BuildCallJobContext();
			// With server suggestions on, the job is handed to the network instead of run here,
			// and ShowCallAppointmentJobState() is skipped.
			if (CallNetwork.UseServerSuggestions)
			{
				this.RefreshJobsView();
				this.SaveAlarm();
				CallNetwork.RequestJob(callContext.Einsatznummer, job);
				return;
			}

			// Locally the job is awaited before the view is refreshed and the alarm saved.
			await this.ExecuteJobAsync(job, callContext);
			this.RefreshJobsView();
			this.SaveAlarm();
			this.ShowCallAppointmentJobState();
		}

		private async void JobsDataGrid_MouseDoubleClick(
			Object sender,
			MouseButtonEventArgs e
			)
		{
			// A true result from CheckBusy(true) ends the handler before the selection is read.
			if (this.CheckBusy(true))
				return;

			AlarmJobData selectedJob = this.JobsDataGrid.SelectedItem as AlarmJobData;
			if (selectedJob == null)
				return;

			// A job already at Pn is ignored, so a second double-click does not start it again.
			if (selectedJob.Status == StringTable.Pn())
				return;

			// For a job already at PN, ReopenJob(selectedJob) puts an open copy first and then
			// that first entry of AlarmJobs is started, not the clicked job.
			if (selectedJob.Status == StringTable.PN())
			{
				this.ReopenJob(selectedJob);
				await this.StartJobAsync(this._aktuellerEinsatz.AlarmJobs[0]);
			}
			else
				await this.StartJobAsync(selectedJob);
		}

		/// <summary>
		/// This handler and ReloadCalls_Click differ only in the flag passed to
		/// OpenCallAlarmReportAsync.
		/// </summary>
		private async void ReloadCalls_Click(
			Object sender,
			RoutedEventArgs e
			)
		{
			await this.OpenCallAlarmReportAsync(false);
		}

		private async void ReloadFilteredCalls_Click(
			Object sender,
			RoutedEventArgs e
			)
		{
			await this.OpenCallAlarmReportAsync(true);
		}

		private async void ViewModeOn_Click(
			Object sender,
			RoutedEventArgs e
			)
		{
			await this.RefreshAsync(true);
		}

		private async void ViewModeOff_Click(
			Object sender,
			RoutedEventArgs e
			)
		{
			await this.RefreshAsync(false);
		}

		private async void EnsureCallsLoaded_Click(
			Object sender,
			RoutedEventArgs e
			)
		{
			// Like the double-click handler, this returns at once while CheckBusy reports busy.
			if (this.CheckBusy(true))
				return;

			await this.DispatchJobsAsync();
		}
	}
}
