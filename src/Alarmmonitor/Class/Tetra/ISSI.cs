using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alarmmonitor.Class.Tetra
{
    /// <summary>
    /// Antwort des TetraControl-Servers (ReadDataFromTetraControlServer.Read): die gelesenen Felder
    /// bleiben unverändert erhalten.
    /// </summary>
    public sealed class ISSI
    {
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Values { get; set; }
    }

    /// <summary>Standardwerte der Auswertungszeilen (EvalRow).</summary>
    public static class Const
    {
        public const string DefaultString = "";
        /// <summary>Erste Unteradresse der Auswahl in FormTetraGroups.</summary>
        public const string _hs = " 1";
    }
}
