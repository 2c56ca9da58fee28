// Stand-in for the Windows event log reader (System.Diagnostics.Eventing.Reader), compiled on
// builds off Windows. It reads the XML file named by the environment variable EVENTLOG_XML, in the
// form that `wevtutil qe <log> /f:RenderedXml /e:Events` writes, instead of a live event log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            Query = query;
        }

        internal string Path { get; }
        internal string Query { get; }
    }

    public class EventLogReader
    {
        internal static readonly XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
        private readonly IEnumerator<EventRecord> events;

        public EventLogReader(EventLogQuery eventQuery)
        {
            Match timediff = Regex.Match(eventQuery.Query, @"timediff\(@SystemTime\)\s*<=\s*(\d+)");
            DateTime since = timediff.Success
                ? DateTime.UtcNow.AddMilliseconds(-double.Parse(timediff.Groups[1].Value, CultureInfo.InvariantCulture))
                : DateTime.MinValue;
            events = XDocument.Load(Environment.GetEnvironmentVariable("EVENTLOG_XML"))
                .Root.Elements(ns + "Event")
                .Select(e => new EventRecord(e))
                .Where(e => e.LogName == eventQuery.Path && e.SystemTime >= since)
                .ToList()
                .GetEnumerator();
        }

        public EventRecord ReadEvent()
        {
            return events.MoveNext() ? events.Current : null;
        }
    }

    public class EventRecord
    {
        private static readonly XNamespace ns = EventLogReader.ns;
        private readonly string message;

        internal EventRecord(XElement element)
        {
            XElement system = element.Element(ns + "System");
            string recordId = (string)system.Element(ns + "EventRecordID");
            RecordId = recordId == null ? (long?)null : long.Parse(recordId, CultureInfo.InvariantCulture);
            Id = int.Parse((string)system.Element(ns + "EventID"), CultureInfo.InvariantCulture);
            SystemTime = DateTime.Parse((string)system.Element(ns + "TimeCreated").Attribute("SystemTime"),
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            MachineName = (string)system.Element(ns + "Computer");
            LogName = (string)system.Element(ns + "Channel");
            message = (string)element.Element(ns + "RenderingInfo")?.Element(ns + "Message");
        }

        internal DateTime SystemTime { get; }
        public long? RecordId { get; }
        public int Id { get; }
        public DateTime? TimeCreated => SystemTime.ToLocalTime();
        public string MachineName { get; }
        public string LogName { get; }

        public string FormatDescription()
        {
            // The XML parser turns Windows' CRLF line ends into LF; the real reader gives CRLF.
            return message?.Replace("\r\n", "\n").Replace("\n", "\r\n");
        }
    }
}
