/*
 * Holds a full warning document, deserialized from each detail response and returned to callers in
 * a list. The nested classes mirror its JSON: each warning holds per-language Info blocks, which
 * carry event codes, parameters and affected areas. Names are kept exactly as in the JSON, since
 * default System.Text.Json matching is case-sensitive.
 */
using System;
using System.Collections.Generic;

namespace Alarmmonitor.Class.NINA
{
    public class Warnings
    {
        public string identifier { get; set; }
        public string sender { get; set; }
        /// <summary>
        /// Unlike onset and expires below, this is not nullable. A missing key yields DateTime's
        /// default value, while a JSON null makes deserialization fail.
        /// </summary>
        public DateTime sent { get; set; }
        public string status { get; set; }
        public string msgType { get; set; }
        public string source { get; set; }
        public string scope { get; set; }
        public List<string> code { get; set; }
        public string references { get; set; }
        public List<Info> info { get; set; }

        public class Info
        {
            public string language { get; set; }
            public List<string> category { get; set; }
            /// <summary>
            /// The @ lets the C# keyword serve as a property name, which binds to the JSON key
            /// "event".
            /// </summary>
            public string @event { get; set; }
            public List<string> responseType { get; set; }
            public string urgency { get; set; }
            public string severity { get; set; }
            public string certainty { get; set; }
            public List<EventCode> eventCode { get; set; }
            public DateTime effective { get; set; }
            public DateTime? onset { get; set; }
            public DateTime? expires { get; set; }
            public string senderName { get; set; }
            public string headline { get; set; }
            public string description { get; set; }
            public string instruction { get; set; }
            public string web { get; set; }
            public string contact { get; set; }
            public List<Parameter> parameter { get; set; }
            public List<Area> area { get; set; }
        }

        public class Parameter
        {
            public string valueName { get; set; }
            public string value { get; set; }
        }

        public class EventCode
        {
            public string valueName { get; set; }
            public string value { get; set; }
        }

        public class Area
        {
            public string areaDesc { get; set; }
        }

    }
}
