using static Alarmmonitor.Class.Alarm.FullAlarmData;

namespace Alarmmonitor.Class.Alarm
{
    public enum AlarmEventType { Received, Waiting, Timeout, Triggered, Discarded }

    /// <summary>Ein Schritt der Prioritaetsentscheidung, fuer Log und Simulation.</summary>
    public class AlarmEvent
    {
        public FullAlarmData AlarmData { get; set; } = null!;
        public DateTime Time { get; set; }
        public AlarmEventType Type { get; set; }
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>Der Alarm einer Quelle innerhalb eines Einsatzes, mit der Regel dieser Quelle.</summary>
    public class AlarmCandidate
    {
        public FullAlarmData AlarmData { get; set; } = null!;
        public AlarmSequenceItem Rule { get; set; } = null!;
        public DateTime ReceivedTime { get; set; }
        public bool Finished { get; set; }

        /// <summary>Bis dann wartet der Kandidat auf die Quelle seiner Regel.</summary>
        public DateTime Timeout => ReceivedTime.AddSeconds(Rule.WaitSeconds);
    }

    /// <summary>Ein Einsatz: hoechstens ein Kandidat je Quelle und, sobald entschieden, der Gewinner.</summary>
    public class AlarmIncident
    {
        private readonly List<AlarmCandidate> _candidates = new();

        public bool Finished { get; set; }
        public AlarmCandidate? Winner { get; set; }

        public IEnumerable<AlarmCandidate> GetCandidates() => _candidates;

        public AlarmCandidate? GetCandidateBySource(AlarmSource source) =>
            _candidates.FirstOrDefault(c => c.Rule.Source == source);

        public void RegisterCandidate(AlarmCandidate candidate) => _candidates.Add(candidate);

        public void ClearCandidates() => _candidates.Clear();
    }
}
