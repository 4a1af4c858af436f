// 替身（stand-in）：Windows 事件日志读取的简易替代，仅在非 Windows 上编译进程序（Mono 的 System.Core
// 没有 System.Diagnostics.Eventing.Reader）。日志 L 的事件取自程序目录上一级的 eventlog/L.xml：
// 与 `wevtutil qe L /f:xml` 的输出相同的 <Event> 元素序列（无根元素）；文件不存在则没有事件。
// 查询只支持收集代码写出的条件：EventRecordID > N、<= N、< N 与 timediff(@SystemTime) <= N（毫秒）。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1,
        FilePath = 2
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            ThePathType = pathType;
            Query = query;
        }

        internal string Path { get; private set; }
        internal PathType ThePathType { get; private set; }
        internal string Query { get; private set; }
    }

    public class EventRecord
    {
        private readonly XmlElement m_event;

        internal EventRecord(XmlElement eventElement)
        {
            m_event = eventElement;
            string level = SystemValue("Level");
            if (level != null)
            {
                Level = byte.Parse(level, CultureInfo.InvariantCulture);
            }
            string recordId = SystemValue("EventRecordID");
            if (recordId != null)
            {
                RecordId = long.Parse(recordId, CultureInfo.InvariantCulture);
            }
            XmlElement timeCreated = SystemElement("TimeCreated");
            if (timeCreated != null && timeCreated.HasAttribute("SystemTime"))
            {
                // wevtutil 写出 9 位小数秒，DateTime 只取 7 位
                string systemTime = Regex.Replace(timeCreated.GetAttribute("SystemTime"), @"(\.\d{7})\d+", "$1");
                TimeCreated = DateTime.Parse(systemTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal).ToLocalTime();
            }
        }

        public byte? Level { get; private set; }
        public long? RecordId { get; private set; }
        public DateTime? TimeCreated { get; private set; }

        public string ToXml()
        {
            return m_event.OuterXml;
        }

        private XmlElement SystemElement(string name)
        {
            foreach (XmlNode section in m_event.ChildNodes)
            {
                if (section.LocalName != "System")
                {
                    continue;
                }
                foreach (XmlNode node in section.ChildNodes)
                {
                    if (node.LocalName == name && node is XmlElement)
                    {
                        return (XmlElement)node;
                    }
                }
            }
            return null;
        }

        private string SystemValue(string name)
        {
            XmlElement element = SystemElement(name);
            return element == null ? null : element.InnerText.Trim();
        }
    }

    public class EventLogReader : IDisposable
    {
        private readonly Queue<EventRecord> m_events = new Queue<EventRecord>();

        public EventLogReader(EventLogQuery eventQuery)
        {
            string file = eventQuery.ThePathType == PathType.FilePath ? eventQuery.Path
                : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../eventlog/" + eventQuery.Path + ".xml");
            // A log or file that does not exist gives a reader with no events here, whereas the
            // Windows EventLogReader throws EventLogNotFoundException.
            if (!File.Exists(file))
            {
                return;
            }
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            settings.IgnoreComments = true;
            XmlDocument doc = new XmlDocument();
            using (XmlReader reader = XmlReader.Create(file, settings))
            {
                reader.MoveToContent();
                while (!reader.EOF)
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Event")
                    {
                        EventRecord record = new EventRecord((XmlElement)doc.ReadNode(reader));
                        if (Matches(record, eventQuery.Query))
                        {
                            m_events.Enqueue(record);
                        }
                    }
                    else
                    {
                        reader.Read();
                    }
                }
            }
        }

        public EventRecord ReadEvent()
        {
            return m_events.Count > 0 ? m_events.Dequeue() : null;
        }

        public void Dispose()
        {
            m_events.Clear();
        }

        /// <summary>
        /// Only the two listed patterns are evaluated, all joined as AND, and the rest of the query
        /// text is ignored. So "EventRecordID &gt; 5 or Level=2" acts as plain "&gt; 5" here,
        /// whereas Windows evaluates the full XPath.
        /// </summary>
        private static bool Matches(EventRecord record, string query)
        {
            long recordId = record.RecordId.GetValueOrDefault();
            foreach (Match condition in Regex.Matches(query ?? "", @"EventRecordID\s*(<=|<|>)\s*(\d+)"))
            {
                long bound = long.Parse(condition.Groups[2].Value, CultureInfo.InvariantCulture);
                string op = condition.Groups[1].Value;
                if ((op == ">" && !(recordId > bound)) || (op == "<=" && !(recordId <= bound)) || (op == "<" && !(recordId < bound)))
                {
                    return false;
                }
            }
            foreach (Match condition in Regex.Matches(query ?? "", @"timediff\(@SystemTime\)\s*<=\s*(\d+)"))
            {
                if (!record.TimeCreated.HasValue
                    || (DateTime.Now - record.TimeCreated.Value).TotalMilliseconds > double.Parse(condition.Groups[1].Value, CultureInfo.InvariantCulture))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
