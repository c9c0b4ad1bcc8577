namespace Alarmmonitor.Class.AlarmActions
{
    /// <summary>Eine Reihe Schaltflaechen unter einer Nachricht (z. B. Text und Link je Knopf).</summary>
    public class ButtonRow<T> : IEnumerable<T>
    {
        public IReadOnlyList<T> Buttons { get; }

        public ButtonRow(IEnumerable<T> buttons) => Buttons = buttons.ToList();

        public IEnumerator<T> GetEnumerator() => Buttons.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Die Rueckmeldung "im Dienst" an DIVERA fuer den Alarm mit diesem Zugangsschluessel.</summary>
    public class SendDutyMessage
    {
        public string AccessKey { get; }

        public SendDutyMessage(string accessKey) => AccessKey = accessKey;
    }

    /// <summary>Absender-Angaben fuer AlarmAction.Evaluate.</summary>
    public static class Parameter
    {
        /// <summary>Eine Aktion, die ein Bediener an der Haussteuerung ausloest; gilt als Absendername.</summary>
        public class Action
        {
            public string Sender { get; set; } = "Haussteuerung";

            public static implicit operator string(Action action) => action.Sender;
        }
    }
}
