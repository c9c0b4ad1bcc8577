namespace Alarmmonitor.Class.Lang
{
    /// <summary>Benannte Texte der Alarmsimulation; jeder Name sagt seinen Wert.</summary>
    public static class Globals
    {
        public static class Language
        {
            /// <summary>Vorgabe der Verzögerung des zweiten Alarms in simulierten Minuten.</summary>
            public const string SimulationValue = "5";
            public const string NoAlarms = "Kein Alarm";
            public const string Beginning = "Start: ";
            public const string AlarmFoundLocal = "Alarm ausgelöst von ";
            public const string MinutesPlus = "+{0} min: ";
        }
    }
}
