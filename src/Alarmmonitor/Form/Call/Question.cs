using System;
using System.Collections.Generic;

namespace Alarmmonitor.Form.Call
{
    /// <summary>
    /// Art der Antwort einer Abfragefrage.
    /// </summary>
    public enum QuestionType
    {
        Optionen,
        Freitext,
        Audio
    }

    /// <summary>
    /// Eine Frage der Patienten- oder Einsatzabfrage; die Antworten stehen unter dem Fragetext.
    /// </summary>
    public class Question
    {
        public string Text { get; set; } = "";
        public List<string> Optionen { get; set; } = new();
        /// <summary>Einrückungstiefe der Frage.</summary>
        public int Ebene { get; set; }
        public QuestionType Typ { get; set; } = QuestionType.Optionen;
        /// <summary>Entscheidet aus den bisherigen Antworten, ob die Frage gezeigt wird.</summary>
        public Func<Dictionary<string, string>, bool> Bedingung { get; set; } = _ => true;
        public string AudioPath { get; set; }
    }
}
