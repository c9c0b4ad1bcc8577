using System.Windows.Threading;
using AlarmNotifications;
using Alarmmonitor.Class.Trigger;
using static Alarmmonitor.Class.Alarm.FullAlarmData;

namespace Alarmmonitor.Class.Alarm
{
    /// <summary>
    /// Nimmt jeden eingehenden Alarm an. Solange kein Einsatz laeuft, entscheidet die
    /// AlarmPriorityEngine nach der Alarmreihenfolge (Settings.AlarmSequence), welche Quelle
    /// ausloest; ein manueller Alarm loest sofort aus. Danach laufen weitere Alarme in den
    /// laufenden Einsatz ein, bis EndCurrentAlarm ihn beendet.
    /// </summary>
    public class AlarmManager
    {
        private static AlarmManager? _instance;
        private readonly object _lock = new();
        private readonly AlarmPriorityEngine _engine;
        private readonly DispatcherTimer _timer;

        public FullAlarmData? CurrentAlarm { get; private set; }

        public event Action<FullAlarmData>? AlarmTriggered;
        public event Action<FullAlarmData>? AlarmUpdated;
        public event Action<FullAlarmData, List<SubAddress>>? AlarmSubAddressAdded;

        public AlarmManager(List<AlarmSequenceItem> sequence)
        {
            _engine = new AlarmPriorityEngine(sequence);
            _instance = this;
            // Wartezeiten laufen ueber den Takt ab: jede Sekunde fragt der Manager die Engine.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (_, _) => Run(() => Handle(_engine.Tick(DateTime.Now)));
            _timer.Start();
        }

        public static FullAlarmData? GetCurrentAlarm() => _instance?.CurrentAlarm;

        public void AddAlarm(FullAlarmData alarm)
        {
            if (alarm == null) return;
            Run(() =>
            {
                if (CurrentAlarm != null) return UpdateCurrent(alarm);
                if (alarm.Source == AlarmSource.Manual)
                {
                    _engine.MarkFinished();
                    return Trigger(alarm);
                }
                return Handle(_engine.AddAlarm(alarm));
            });
        }

        /// <summary>Setzt einen nach dem Neustart noch offenen Alarm als laufenden Einsatz.</summary>
        public void RestoreCurrentAlarm(FullAlarmData alarm)
        {
            lock (_lock)
            {
                CurrentAlarm = alarm;
                _engine.MarkFinished();
            }
        }

        public void EndCurrentAlarm()
        {
            lock (_lock)
            {
                if (CurrentAlarm != null)
                {
                    CurrentAlarm.DateTimeEnd = DateTime.Now;
                    AlarmRepository.AddOrUpdate(CurrentAlarm);
                }
                CurrentAlarm = null;
                _engine.Reset();
            }
        }

        /// <summary>Aendert den Zustand unter der Sperre und meldet erst danach, damit ein Ereignis, das auf die Oberflaeche wartet, nichts blockiert.</summary>
        private void Run(Func<Action?> step)
        {
            Action? raise;
            lock (_lock) raise = step();
            raise?.Invoke();
        }

        private Action? Handle(IEnumerable<AlarmEvent> events)
        {
            Action? raise = null;
            foreach (AlarmEvent e in events)
            {
                Log.AddLine(e.Text, Log.Mode.most, "Alarm");
                if (e.Type == AlarmEventType.Triggered) raise = Trigger(e.AlarmData);
            }
            return raise;
        }

        private Action? Trigger(FullAlarmData alarm)
        {
            CurrentAlarm = alarm;
            return () =>
            {
                AlarmNotifier.RegisterNewAlarm(alarm);
                AlarmTriggered?.Invoke(alarm);
                _ = TriggerEngine.Process(TriggerEventType.Alarm, new TriggerContext
                {
                    AlarmText = new CallOut.AlarmtextParser(alarm).Parse(),
                    SenderName = alarm.Sender,
                    Issi = alarm.SenderISSI ?? -1,
                    IsTetra = alarm.Source == AlarmSource.Tetra
                });
            };
        }

        /// <summary>
        /// Ein weiterer Alarm zum laufenden Einsatz: eine gleich- oder hoeherrangige Quelle
        /// ueberschreibt die Felder, eine niedrigere fuellt nur leere.
        /// </summary>
        private Action? UpdateCurrent(FullAlarmData alarm)
        {
            FullAlarmData current = CurrentAlarm!;
            List<string> changes = AlarmNotifier.CompareAlarms(alarm, current, true);
            List<SubAddress> added = alarm.SubAdressList
                .Where(s => !current.SubAdressList.Any(c => c.Gssi == s.Gssi && string.Equals(c.Sub, s.Sub, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            bool lowerRank = Rank(alarm.Source) > Rank(current.Source);
            AlarmMerger.Merge(current, alarm, lowerRank);
            return () =>
            {
                AlarmNotifier.UpdateAlarm(current, changes);
                if (added.Count > 0) AlarmSubAddressAdded?.Invoke(current, added);
                AlarmUpdated?.Invoke(current);
            };
        }

        /// <summary>Platz der Quelle in der festen Prioritaet; manuelle Alarme stehen vor allen.</summary>
        private static int Rank(AlarmSource source) => Array.IndexOf(AlarmSequenceItem.PrioritySources, source);
    }
}
