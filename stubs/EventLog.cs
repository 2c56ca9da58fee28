// Stand-in for the Windows event log off Windows: reads EVENTLOG_XML, a file as
// `wevtutil qe <log> /f:RenderedXml /e:Events` writes it.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader
{
    /// <summary>
    /// A reader filters the file's events once on construction, then ReadEvent dequeues them until
    /// null.
    /// </summary>
    public enum PathType { LogName }

    public class EventLogQuery
    {
        internal string Path, Query;

        public EventLogQuery(string path, PathType pathType, string query) => (Path, Query) = (path, query);
    }

    public class EventLogReader : IDisposable
    {
        private readonly Queue<EventRecord> events;

        public EventLogReader(EventLogQuery query)
        {
            // Unlike Windows, which runs the full XPath query, this stub uses only the first "<=
            // N" value, as an age in milliseconds.
            DateTime since = DateTime.Now.AddMilliseconds(-double.Parse(Regex.Match(query.Query, @"<= (\d+)").Groups[1].Value));
            events = new Queue<EventRecord>(XDocument.Load(Environment.GetEnvironmentVariable("EVENTLOG_XML")).Root.Elements()
                .Select(e => new EventRecord(e)).Where(e => e.LogName == query.Path && e.TimeCreated >= since));
        }

        public EventRecord ReadEvent()
        {
            return events.Count > 0 ? events.Dequeue() : null;
        }

        public void Dispose() { }
    }

    public class EventRecord : IDisposable
    {
        private static readonly XNamespace ns = "http://schemas.microsoft.com/win/2004/08/events/event";
        private readonly string message;

        internal EventRecord(XElement e)
        {
            XElement system = e.Element(ns + "System");
            RecordId = (long?)system.Element(ns + "EventRecordID");
            Id = (int)system.Element(ns + "EventID");
            TimeCreated = DateTime.Parse((string)system.Element(ns + "TimeCreated").Attribute("SystemTime"));
            MachineName = (string)system.Element(ns + "Computer");
            LogName = (string)system.Element(ns + "Channel");
            message = (string)e.Element(ns + "RenderingInfo")?.Element(ns + "Message");
        }

        public long? RecordId { get; }
        public int Id { get; }
        public DateTime? TimeCreated { get; }
        public string MachineName { get; }
        public string LogName { get; }

        // XML parsing turns CRLF into LF.
        public string FormatDescription()
        {
            return message?.Replace("\n", "\r\n");
        }

        public void Dispose() { }
    }
}
