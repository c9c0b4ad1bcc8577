using System.Linq;
using Alarmmonitor.Form.Call;

namespace Alarmmonitor.Form.Incident
{
    /// <summary>
    /// Suchbegriffe der Ortssuche: ein Ort passt, wenn sein Suchtext jeden Begriff enthält.
    /// </summary>
    public class LocationSearchState
    {
        public string[] Terms { get; set; } = [];

        public bool Matches(LocationData location) => Terms.All(location.Suchtext.Contains);
    }
}
