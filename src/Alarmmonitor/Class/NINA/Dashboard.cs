/*
 * Holds one dashboard entry from the warnings API. The fetch deserializes a list of these and
 * reads only id, which it uses to request the full warning. Property names stay lowercase because
 * System.Text.Json matches JSON keys case-sensitively by default.
 */
using System;

namespace Alarmmonitor.Class.NINA
{
    internal class Dashboard
    {
        /// <summary>
        /// Appended to the warnings path to build the URL of the detail document.
        /// </summary>
        public string id { get; set; }
        public Payload payload { get; set; }
        public I18nTitle i18nTitle { get; set; }
        /// <summary>
        /// This is not nullable, so a JSON null here makes deserialization throw, and the fetch
        /// treats that as a failure.
        /// </summary>
        public DateTime sent { get; set; }
        public DateTime onset { get; set; }
        public DateTime expires { get; set; }
        public DateTime effective { get; set; }

        public class Payload
        {
            public int version { get; set; }
            public string type { get; set; }
            public string id { get; set; }
            public string hash { get; set; }
            public Data data { get; set; }
        }

        public class Data
        {
            public string headline { get; set; }
            public string provider { get; set; }
            public string severity { get; set; }
            public string urgency { get; set; }
            public string msgType { get; set; }
            public Area area { get; set; }
            public bool valid { get; set; }
        }

        /// <summary>
        /// Holds the title text for each language, with one property per language key.
        /// </summary>
        public class I18nTitle
        {
            public string de { get; set; }
            public string en { get; set; }
            public string ar { get; set; }
            public string es { get; set; }
            public string fr { get; set; }
            public string pl { get; set; }
            public string ru { get; set; }
            public string tr { get; set; }
        }

        public class Area
        {
            public string type { get; set; }
            public string data { get; set; }
        }

    }

}
