/*
 * Builds the monitor form's availability tab. The first call creates the control, hosts it in the
 * tab and registers its progress bar. Every call clears the subscriber cards and rebuilds, for
 * each group, a card for every subscriber who is shown on the monitor and belongs to that group.
 */
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form;
using Alarmmonitor.Form.ScreensUI;

namespace Alarmmonitor.Class.Screens
{
    /// <summary>The availability tab: the monitor groups with the availability of their members.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class ScreenAvailability
    {
        private static ScreenAvailabilityControl? _control;

        /// <summary>Places the tab (once) and rebuilds its subscriber cards.</summary>
        public static void Init()
        {
            FormMonitor? frm = FormMonitor.GetThis();
            if (frm == null) return;
            if (_control == null)
            {
                _control = new ScreenAvailabilityControl();
                frm.TabShell.AvailabilityTab.Content = _control;
                Screens.WpfBars[frm.TabShell.AvailabilityTab] = _control.ProgressBar;
            }

            Subscriber.ClearCards(false);
            foreach (MonitorGroup group in MonitorGroup.MonitorGroupsList)
            {
                group.LblGroupScreen.Text = group._NameShort ?? group._Name;
                group.FlpGroupSScreen.Clear();
                // A subscriber in several groups gets one card per group. Each card is added to
                // that subscriber's availability, feedback and card lists.
                foreach (Subscriber sub in Subscriber.SubscriberList.Where(s => s._ShowOnMonitor && s.IsInGroup(group._Name)))
                {
                    var card = new SubscriberCardViewModel { Name = sub.DisplayNameOrIssi, OnMainScreen = false };
                    sub.AvailabilitySScreen.Add(card.Availability);
                    sub.FeedbackSScreen.Add(card.Feedback);
                    sub.Cards.Add(card);
                    group.FlpGroupSScreen.Add(card);
                }
            }
            _control.SetGroups(MonitorGroup.MonitorGroupsList);
        }
    }
}
