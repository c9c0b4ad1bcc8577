using System;
using System.Linq;

namespace Alarmmonitor.Class.Fuenfton
{
    /// <summary>
    /// Ein einzelner 5-Ton-Frequenzplan-Eintrag.
    /// </summary>
    public class FuenftonEintrag
    {
        /// <summary>
        /// Each new entry gets a fresh Guid string unless a caller assigns one.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public string Folge { get; set; } = "";
        public string Sirene { get; set; } = "";

        public bool HatSirene => !string.IsNullOrWhiteSpace(Sirene);
        /// <summary>
        /// Valid only when exactly five characters all pass char.IsDigit, which also accepts
        /// non-ASCII Unicode digits. Null, empty or "1234" give false.
        /// </summary>
        public bool FolgeGueltig => Folge != null && Folge.Length == 5 && Folge.All(char.IsDigit);
        /// <summary>Eintrag, der gespielt werden kann (gültige Folge); Teilnehmername ist der Name im Einsatz.</summary>
        public bool Aktiv => FolgeGueltig;
        public string Teilnehmername => Name;
        public string NameAnzeige => string.IsNullOrWhiteSpace(Name) ? "(ohne Name)" : Name;
        /// <summary>
        /// Any value not matching an S40v1.Konstanten member, including empty, shows as an empty
        /// string.
        /// </summary>
        public string SireneAnzeige => Sirene switch
        {
            S40v1.Konstanten.Alarm => "Dauerton",
            S40v1.Konstanten.Heul => "Heulton",
            S40v1.Konstanten.Wehr => "Wechselton",
            S40v1.Konstanten.PolizeiBrand => "Polizei/Brand",
            S40v1.Konstanten.Klar => "Entwarnung",
            _ => ""
        };
        public override string ToString() => NameAnzeige;
    }
}
