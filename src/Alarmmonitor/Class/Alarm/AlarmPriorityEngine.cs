/*
 * Decides which of several alarm sources reporting the same incident gets triggered. Each source
 * has a rule: a source without WaitFor triggers at once, while one with WaitFor waits until its
 * timeout passes or until the awaited source arrives and retires it. AddAlarm and Tick return the
 * events each call caused. Once a candidate triggers, the incident is finished and both return
 * nothing until Reset. Tick has to be called repeatedly with the current local time, or waiting
 * candidates never fire.
 */
namespace Alarmmonitor.Class.Alarm
{
    public class AlarmPriorityEngine
    {
        private readonly List<AlarmSequenceItem> _items;
        private readonly AlarmIncident _incident = new AlarmIncident();

        public AlarmPriorityEngine(IEnumerable<AlarmSequenceItem> config)
        {
            // Inactive rules are dropped. If two active rules share a source, AddAlarm uses the
            // one with the lower Order.
            _items = config
                .Where(c => c.Active)
                .OrderBy(c => c.Order)
                .ToList();
        }

        // -----------------------------------------------------
        // ALARM EINTRAGEN
        // -----------------------------------------------------
        public IEnumerable<AlarmEvent> AddAlarm(FullAlarmData alarm)
        {
            List<AlarmEvent> events = new();

            // Alarms that arrive after a winner was chosen, or after MarkFinished, are dropped
            // without any event.
            if (_incident.Finished)
                return events;

            AlarmSequenceItem? rule =
                _items.FirstOrDefault(i => i.Source == alarm.Source);

            if (rule == null)
                return events; // Alarmquelle unbekannt

            // -------------------------------------------------
            // 1️⃣ Merge mit existierender gleicher Quelle
            // -------------------------------------------------
            AlarmCandidate? sameSource =
                _incident.GetCandidates().FirstOrDefault(c => c.Rule.Source == alarm.Source);

            // A second alarm from a source already seen only enriches that candidate's data. It
            // creates no new candidate and keeps the candidate's original ReceivedTime.
            if (sameSource != null)
            {
                AlarmMerger.Merge(sameSource.AlarmData, alarm);

                events.Add(new AlarmEvent
                {
                    AlarmData = sameSource.AlarmData,
                    Time = DateTime.Now,
                    Type = AlarmEventType.Received,
                    Text = rule.SourceDisplay + ": Alarmdaten zusammengeführt."
                });

                return events;
            }

            // -------------------------------------------------
            // 2️⃣ Quelle bereits vorhanden
            // -------------------------------------------------
            if (_incident.GetCandidateBySource(alarm.Source) != null)
                return events;

            // -------------------------------------------------
            // 3️⃣ Neuen Kandidat anlegen
            // -------------------------------------------------
            AlarmCandidate newCandidate = new()
            {
                AlarmData = alarm,
                Rule = rule,
                ReceivedTime = DateTime.Now
            };

            _incident.RegisterCandidate(newCandidate);

            events.Add(new AlarmEvent
            {
                AlarmData = alarm,
                Time = DateTime.Now,
                Type = AlarmEventType.Received,
                Text = rule.SourceDisplay + ": Alarm eingegangen."
            });

            // -------------------------------------------------
            // 4️⃣ Prüfen ob diese Quelle andere Kandidaten beendet
            // -------------------------------------------------
            foreach (AlarmCandidate cand in _incident.GetCandidates().ToList())
            {
                if (cand == newCandidate)
                    continue;

                // Example: rule A waits 30 seconds for B. A arrives and waits. B arrives within
                // the 30 seconds, so A is retired here and its data is merged into B's alarm
                // before B is checked for its own WaitFor.
                if (cand.Rule.WaitFor == rule.Source)
                {
                    cand.Finished = true;
                    // The argument order is the reverse of the same-source merge above. The
                    // retired candidate's data goes into the new alarm, which is the one that can
                    // still trigger.
                    AlarmMerger.Merge(newCandidate.AlarmData, cand.AlarmData, true);

                    events.Add(new AlarmEvent
                    {
                        AlarmData = cand.AlarmData,
                        Time = DateTime.Now,
                        Type = AlarmEventType.Discarded,
                        Text = AlarmSequenceItem.GetSourceDisplay(cand.Rule.Source) +
                               ": wird ignoriert, da ein Alarm von " +
                               AlarmSequenceItem.GetSourceDisplay(rule.Source) +
                               " aufgelaufen ist."
                    });
                }
            }

            // -------------------------------------------------
            // 5️⃣ WaitFor?
            // -------------------------------------------------
            if (rule.WaitFor == null)
            {
                // Triggering right away also discards every other candidate, including any that
                // are still waiting.
                TriggerCandidate(newCandidate, DateTime.Now, events);
                return events;
            }

            // -------------------------------------------------
            // 6️⃣ Beginne wartezeit für anderen Alarm
            // -------------------------------------------------
            events.Add(new AlarmEvent
            {
                AlarmData = alarm,
                Time = DateTime.Now,
                Type = AlarmEventType.Waiting,
                Text =
                    $"{rule.SourceDisplay}: wartet {rule.WaitSeconds} Sekunden " +
                    $"oder bis Alarm von {AlarmSequenceItem.GetSourceDisplay(rule.WaitFor)}."
            });

            // The waiting candidate stays registered. Tick fires it once its timeout has passed,
            // unless the awaited source arrives first and retires it.
            return events;
        }
        public IEnumerable<AlarmEvent> Tick(DateTime now)
        {
            List<AlarmEvent> events = new List<AlarmEvent>();

            if (_incident.Finished)
                return events;

            // Candidates are checked oldest first, and the loop stops after the first one that
            // fires because triggering finishes the incident. So when two timeouts have passed,
            // the candidate received earlier wins.
            foreach (AlarmCandidate cand in _incident.GetCandidates().OrderBy(c => c.ReceivedTime).ToList())
            {
                // A candidate retired by the source it waited for never fires. Timeout is compared
                // against the caller's clock, while ReceivedTime uses DateTime.Now, so both must be local time.
                if (cand.Finished || now < cand.Timeout)
                    continue;

                events.Add(new AlarmEvent
                {
                    AlarmData = cand.AlarmData,
                    Time = now,
                    Type = AlarmEventType.Timeout,
                    Text = cand.Rule.SourceDisplay + ": Wartezeit abgelaufen."
                });

                TriggerCandidate(cand, now, events);
                break;
            }

            return events;
        }

        // -----------------------------------------------------
        // Zustandsabfragen
        // -----------------------------------------------------
        public bool Finished
            => _incident.Finished;

        public FullAlarmData? Winner => _incident.Winner?.AlarmData;

        /// <summary>
        /// Needed before a new incident, because AddAlarm and Tick do nothing while the incident is
        /// finished.
        /// </summary>
        public void Reset()
        {
            _incident.ClearCandidates();
            _incident.Finished = false;
            _incident.Winner = null;
        }

        /// <summary>
        /// Stops further processing without choosing a winner. Winner keeps whatever value it had.
        /// </summary>
        public void MarkFinished()
        {
            _incident.Finished = true;
        }

        private void TriggerCandidate(AlarmCandidate cand, DateTime time, List<AlarmEvent> events)
        {
            cand.Finished = true;
            _incident.Finished = true;
            _incident.Winner = cand;

            events.Add(new AlarmEvent
            {
                AlarmData = cand.AlarmData,
                Time = time,
                Type = AlarmEventType.Triggered,
                Text = cand.Rule.SourceDisplay + ": wird ausgelöst."
            });

            // Every other candidate gets a Discarded event here, including any already retired by
            // the source it waited for. So the caller may see two discard events for the same
            // alarm.
            foreach (AlarmCandidate other in _incident.GetCandidates().ToList())
            {
                if (other == cand)
                    continue;

                other.Finished = true;
                events.Add(new AlarmEvent
                {
                    AlarmData = other.AlarmData,
                    Time = time,
                    Type = AlarmEventType.Discarded,
                    Text = other.Rule.SourceDisplay + ": wird ignoriert."
                });
            }
        }
    }
}
