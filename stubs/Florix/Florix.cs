using Alarmmonitor.Class.Tetra;

namespace Alarmmonitor.Class.SendDataToWeb
{
    /// <summary>
    /// Stand-in for the Florix web service (AGT data of a subscriber): the service and its interface
    /// are not available here, so nothing is fetched. The AGT text is made from what the monitor itself
    /// holds about the subscriber (name and Florix ID).
    /// </summary>
    public static class Florix
    {
        public static Task InitAsync()
        {
            if (Settings.UseFlorix)
                Log.AddLine("Florix: kein Dienst angebunden, AGT-Texte kommen aus den Teilnehmerdaten.", Log.Mode.most, nameof(Florix));
            return Task.CompletedTask;
        }

        public static Task<string> GetSendText(Subscriber subscriber) =>
            Task.FromResult(string.IsNullOrWhiteSpace(subscriber.florix_id)
                ? "AGT " + subscriber.DisplayName
                : "AGT " + subscriber.DisplayName + " (Florix " + subscriber.florix_id + ")");
    }
}
