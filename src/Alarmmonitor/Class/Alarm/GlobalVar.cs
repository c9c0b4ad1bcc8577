/*
 * Holds two paths read once at type load: the application base directory and the schedule's
 * relative path under data.
 */
using System;
using System.IO;

namespace Alarmmonitor.Class.Alarm
{
    public static class GlobalVar
    {
        public static readonly string Programmverzeichnis = AppContext.BaseDirectory;
        /// <summary>Der Sendeplan der vorgeplanten Sendungen (JSON).</summary>
        public static readonly string registrySendeplan = Path.Combine("data", "Sendeplan.json");
    }
}
