namespace Alarmmonitor.Class.AlarmActions
{
    public static class ActionManagement
    {
        /// <summary>
        /// Registriert den Handler für USB-Relaiseingänge.
        /// </summary>
        public static void Init()
        {
            // Registered on each call, so calling Init more than once makes every input change
            // fire the triggers repeatedly.
            Alarmmonitor.Class.SerialCom.CommunicationToRelais.OnInputChange += (label, input) => HandleInputChange(label, input);
        }

        /// <summary>
        /// Ein gesetzter USB-Relaiseingang löst die zugehörigen Trigger aus.
        /// </summary>
        private static void HandleInputChange(string label, int input)
        {
            // Only a set input (non-zero) starts triggers; a release is ignored.
            if (input == 0) return;
            Alarmmonitor.Class.Trigger.TriggerEngine.Process(
                Alarmmonitor.Class.Trigger.TriggerEventType.UsbInput,
                new Alarmmonitor.Class.Trigger.TriggerContext
                {
                    UsbInput = label
                });
        }
    }
}
