/*
 * Keeps the status-board entries in one static list. ReadCsv replaces that list from the semicolon
 * file named by StringTable.TextAt1078, and Save writes it back in the same column order. Links to
 * subscribers are resolved by name whenever they are asked for. StartPolling periodically asks
 * StatusChangeProcessor to refresh all displays.
 */
using System.Text;
using System.Windows.Threading;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Form.ScreensUI;
using Localization;

namespace Alarmmonitor.Class.Alarm
{
    /// <summary>
    /// Ein Fahrzeug (oder eine Ueberschrift) des Status-Tableaus, wie FormVehicleTableau es in
    /// seine CSV-Datei schreibt: Name;;Status;X;Y;Ueberschrift;Alarmplatz;Bild. Das Fahrzeug ist
    /// ueber seinen Namen mit einem Teilnehmer verbunden.
    /// </summary>
    public class ResourceStatus
    {
        public static List<ResourceStatus> ResourceStatusList = new();

        public string _NameVehicle = string.Empty;
        public string _Status = string.Empty;
        public int PositionX;
        public int PositionY;
        public bool Headline;
        public int ShowAtAlarm;
        public string ImagePath = string.Empty;

        /// <summary>Die Kachel auf dem Statusbildschirm; nur zur Laufzeit.</summary>
        public StatusTileViewModel? Tile;

        public string NameVehicle => _NameVehicle;

        /// <summary>
        /// Headlines and blank names never link. Otherwise the subscriber is looked up by name on
        /// every call, so _IssiVehicle and IsVehicle follow renames without a reload.
        /// </summary>
        public Subscriber? GetLinkedSubscriber() =>
            Headline || string.IsNullOrWhiteSpace(_NameVehicle) ? null : Subscriber.GetSubscriberFromName(_NameVehicle);

        /// <summary>Die ISSI des verbundenen Teilnehmers, 0 ohne Teilnehmer.</summary>
        public int _IssiVehicle => GetLinkedSubscriber()?._Issi ?? 0;

        /// <summary>
        /// Issi 0 is rejected first because unlinked entries report 0 and would otherwise match.
        /// </summary>
        public static bool IsVehicle(int issi) =>
            issi != 0 && ResourceStatusList.Any(r => !r.Headline && r._IssiVehicle == issi);

        public static void ReadCsv()
        {
            var list = new List<ResourceStatus>();
            try
            {
                string path = StringTable.TextAt1078();
                if (File.Exists(path))
                {
                    // The first line is a header and is skipped. Rows with fewer than seven fields
                    // are ignored, and an eighth field, if present, is the image path.
                    foreach (string line in File.ReadAllLines(path, Encoding.UTF8).Skip(1))
                    {
                        string[] f = line.Split(';');
                        if (f.Length < 7) continue;
                        // Unparsable numbers become 0, and anything other than a parsable true
                        // makes Headline false. The StringTable.ux marker in the seventh field
                        // also maps to 0, matching what Save writes for 0.
                        list.Add(new ResourceStatus
                        {
                            _NameVehicle = f[0],
                            _Status = f[2],
                            PositionX = int.TryParse(f[3], out int x) ? x : 0,
                            PositionY = int.TryParse(f[4], out int y) ? y : 0,
                            Headline = bool.TryParse(f[5], out bool h) && h,
                            ShowAtAlarm = f[6] == StringTable.ux() ? 0 : int.TryParse(f[6], out int s) ? s : 0,
                            ImagePath = f.Length >= 8 ? f[7].Trim() : string.Empty
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Log.AddLine("ResourceStatus.ReadCsv: " + ex, Log.Mode.most);
            }
            // Assigned even after a failure or a missing file, so the list is then empty or holds
            // only the rows parsed before the exception.
            ResourceStatusList = list;
        }

        /// <summary>Schreibt die Liste (mit den Kachelpositionen) in derselben Form wie FormVehicleTableau.</summary>
        public static void Save()
        {
            try
            {
                var lines = new StringBuilder();
                lines.AppendLine(StringTable.uY());
                // The second column is always written empty, and ShowAtAlarm 0 is written as the
                // StringTable.ux marker so ReadCsv reads it back as 0. Headline is written as True
                // or False, which bool.TryParse accepts.
                foreach (var r in ResourceStatusList)
                    lines.AppendLine(string.Join(";", r._NameVehicle, string.Empty, r._Status, r.PositionX, r.PositionY, r.Headline,
                        r.ShowAtAlarm == 0 ? StringTable.ux() : r.ShowAtAlarm.ToString(), r.ImagePath));
                File.WriteAllText(StringTable.TextAt1078(), lines.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Log.AddLine("ResourceStatus.Save: " + ex, Log.Mode.most);
            }
        }

        private static DispatcherTimer? pollTimer;

        /// <summary>
        /// Frischt die Statusanzeigen jede Minute auf, damit Fahrzeuge, deren Teilnehmer sich
        /// ohne Statusmeldung aendern (Umbenennung, Import), richtig stehen.
        /// </summary>
        public static void StartPolling()
        {
            // Repeated calls keep the single existing timer. A DispatcherTimer ticks on the
            // dispatcher of the thread that creates it, so the refresh runs on the thread that
            // first calls this method.
            if (pollTimer != null) return;
            pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            pollTimer.Tick += (_, _) => StatusChangeProcessor.RefreshAllDisplays();
            pollTimer.Start();
        }
    }
}
