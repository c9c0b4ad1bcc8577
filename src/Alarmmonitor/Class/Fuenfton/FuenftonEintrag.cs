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
        /// Any value not matching an SirenTones.Konstanten member, including empty, shows as an empty
        /// string.
        /// </summary>
        public string SireneAnzeige => Sirene switch
        {
            SirenTones.Konstanten.Alarm => "Dauerton",
            SirenTones.Konstanten.Heul => "Heulton",
            SirenTones.Konstanten.Wehr => "Wechselton",
            SirenTones.Konstanten.PolizeiBrand => "Polizei/Brand",
            SirenTones.Konstanten.Klar => "Entwarnung",
            _ => ""
        };
        public override string ToString() => NameAnzeige;
    }
}
