using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.Tetra;

namespace Alarmmonitor.Class.TMO
{
    /// <summary>Finds the status of a stored response by the status name.</summary>
    public sealed class StatusMatcher
    {
        public AlarmResponseData alarmResponse = new();

        public bool MatchesStatus(Status status) => status._statusName == alarmResponse.Status;
    }
}
