/*
 * Runs the Windows collector against XML event files in the eventlog folder and checks which
 * record IDs reach a loopback UDP socket playing the server in each pass. Each test starts with a
 * fresh port, a 2-second frequency, an empty in-memory ID table and an emptied eventlog folder.
 * The collector runs on a background thread, and Dispose aborts it and restores OS type and
 * configuration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace eventlogsrv_common.Tests
{
    public class WindowsCollectTests : IDisposable
    {
        /// <summary>
        /// Bound to port 0; the constructor passes the chosen port to Config as the service port.
        /// </summary>
        private readonly UdpClient m_server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly string m_eventlogDir = Path.Combine(TestFiles.Root, "eventlog");
        private Thread m_thread;

        public WindowsCollectTests()
        {
            Config.m_nServicePort = ((IPEndPoint)m_server.Client.LocalEndPoint).Port;
            Config.m_nFrequence = 2;
            // 收集器只在内存中记录各日志读到的 ID：每个测试从头开始
            ((IDictionary)typeof(CollectSyslogInfo).GetField("record_id", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            // Recreating the folder leaves no event files from an earlier test.
            if (Directory.Exists(m_eventlogDir))
            {
                Directory.Delete(m_eventlogDir, true);
            }
            Directory.CreateDirectory(m_eventlogDir);
        }

        public void Dispose()
        {
            if (m_thread != null)
            {
                // The collector loops, so its thread is aborted and joined before the socket
                // closes and configuration is reloaded.
                m_thread.Abort();
                m_thread.Join();
            }
            m_server.Close();
            Config.m_osType = OSHandle.GetOSVersion();
            Config.LoadConfig();
        }

        private void Run(ThreadStart start)
        {
            m_thread = new Thread(start);
            m_thread.IsBackground = true;
            m_thread.Start();
        }

        private static string Event(long id, int level, DateTime time)
        {
            // Single-quoted attributes; SystemTime is UTC with seven fractional digits followed by
            // "00", nine in all, then Z.
            return "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='Service Control Manager'/>"
                + "<EventID>7036</EventID><Level>" + level + "</Level><TimeCreated SystemTime='"
                + time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffff") + "00Z'/><EventRecordID>" + id + "</EventRecordID>"
                + "<Channel>System</Channel></System><EventData><Data Name='param1'>event " + id + "</Data></EventData></Event>\r\n";
        }

        private void WriteEvents(string logName, params string[] events)
        {
            File.AppendAllText(Path.Combine(m_eventlogDir, logName + ".xml"), string.Concat(events));
        }

        /// <summary>
        /// Inclusive at both ends: Range(5, 7) yields 5, 6, 7.
        /// </summary>
        private static IEnumerable<long> Range(long first, long last)
        {
            for (long id = first; id <= last; id++)
            {
                yield return id;
            }
        }

        private string[] EventsAfter(long first, long last, int level, DateTime time)
        {
            List<string> events = new List<string>();
            foreach (long id in Range(first, last))
            {
                events.Add(Event(id, level, time));
            }
            return events.ToArray();
        }

        // 一轮发出的数据报：轮与轮之间相隔 frequence 秒
        private List<string> ReceivePass()
        {
            // The first datagram may take up to 15 s; after it, 700 ms with nothing arriving ends
            // the pass, well under the 2 s between passes, and the timeout's SocketException ends
            // the loop.
            List<string> datagrams = new List<string>();
            IPEndPoint from = null;
            m_server.Client.ReceiveTimeout = 15000;
            datagrams.Add(Encoding.UTF8.GetString(m_server.Receive(ref from)));
            m_server.Client.ReceiveTimeout = 700;
            try
            {
                while (true)
                {
                    datagrams.Add(Encoding.UTF8.GetString(m_server.Receive(ref from)));
                }
            }
            catch (SocketException)
            {
            }
            return datagrams;
        }

        private static List<long> Ids(List<string> datagrams)
        {
            return datagrams.ConvertAll(d => long.Parse(Regex.Match(d, "<EventRecordID>(\\d+)</EventRecordID>").Groups[1].Value));
        }

        [Fact]
        public void WindowsStartSendsRecentEventsThenLaterRecordsLogsCountAtATime()
        {
            Config.m_osType = OSType.Windows;
            Config.m_logsCount = 2;
            DateTime now = DateTime.Now;
            WriteEvents("System", Event(1, 4, now.AddDays(-1)), Event(2, 4, now), Event(3, 5, now), Event(4, 2, now));
            WriteEvents("Security", Event(10, 4, now));
            WriteEvents("Application", Event(20, 0, now), Event(21, 4, now));
            Run(TestFiles.RunMain);

            List<string> first = ReceivePass();
            // ID 1 is a day old and IDs 3 and 20 have levels 5 and 0, so the first pass carries
            // only 2, 4, 10 and 21.
            Assert.Equal(new long[] { 2, 4, 10, 21 }, Ids(first));
            // The prefix holds the creation time cut to whole seconds, e.g. 12:00:00.75 becomes
            // 12:00:00.
            Assert.StartsWith("timewritten:" + now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond)) + " <Event xmlns=", first[0]);
            Assert.EndsWith("<Data Name='param1'>event 2</Data></EventData></Event>".Replace('\'', '"'), first[0]);

            WriteEvents("System", EventsAfter(5, 7, 4, now.AddDays(-1)));
            // Later records go out even when a day old, two per pass: 5 and 6, then 7.
            Assert.Equal(new long[] { 5, 6 }, Ids(ReceivePass()));
            Assert.Equal(new long[] { 7 }, Ids(ReceivePass()));
        }

        [Fact]
        public void CpuOverThresholdHalvesTheWindowUntilItIsBackUnder()
        {
            Config.m_logsCount = 4;
            // A threshold of -1 is always exceeded, so the over-threshold message is awaited for
            // up to 100 polls of 100 ms.
            Config.m_cpuThreshold = -1;
            int start = TestFiles.LogLength();
            CollectSyslogInfo.Start(null);
            for (int i = 0; i < 100 && !TestFiles.LogSince(start).Contains("超出阈值"); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Contains("超出阈值", TestFiles.LogSince(start));

            WriteEvents("System", Event(100, 4, DateTime.Now));
            CollectSyslogInfo.UdpInit("127.0.0.1", 0);
            Run(() => CollectSyslogInfo.CollectSyslogInfo_Windows(Config.m_udp_svr_ip, Config.m_nServicePort));
            Assert.Equal(new long[] { 100 }, Ids(ReceivePass()));
            WriteEvents("System", EventsAfter(101, 130, 4, DateTime.Now.AddDays(-1)));
            // With CPU over the threshold the window of 4 is halved, so only 101 and 102 come in
            // this pass.
            Assert.Equal(new long[] { 101, 102 }, Ids(ReceivePass()));

            Config.m_cpuThreshold = 100;
            List<long> pass = Ids(ReceivePass());
            // After the threshold rises to 100, some passes may still carry 2; up to five passes
            // are read until one carries 4.
            for (int i = 0; i < 4 && pass.Count == 2; i++)
            {
                pass = Ids(ReceivePass());
            }
            Assert.Equal(4, pass.Count);
            // The four IDs must be consecutive, e.g. 107 to 110.
            Assert.Equal(new List<long>(Range(pass[0], pass[0] + 3)), pass);
        }

        [Fact]
        public void RecordTooBigForADatagramIsSkippedAndThePassGoesOn()
        {
            DateTime now = DateTime.Now;
            // 70000 characters exceed the 65507-byte limit of a UDP datagram over IPv4, so record
            // 1 cannot be sent, yet 2 must be.
            WriteEvents("System", Event(1, 4, now).Replace("event 1", new string('x', 70000)), Event(2, 4, now));
            CollectSyslogInfo.UdpInit("127.0.0.1", 0);
            Run(() => CollectSyslogInfo.CollectSyslogInfo_Windows(Config.m_udp_svr_ip, Config.m_nServicePort));

            Assert.Equal(new long[] { 2 }, Ids(ReceivePass()));
            WriteEvents("System", Event(3, 4, now.AddDays(-1)));
            // Record 3 arriving next pass shows that skipping 1 did not stop collection.
            Assert.Equal(new long[] { 3 }, Ids(ReceivePass()));
        }

        [Fact]
        public void SendMsgSendsTheAlphabetToTheUdpServer()
        {
            CollectSyslogInfo.UdpInit("127.0.0.1", 0);
            Run(CollectSyslogInfo.SendMsg);
            IPEndPoint from = null;
            // SendMsg is expected to send the lowercase alphabet as one datagram within 5 s.
            m_server.Client.ReceiveTimeout = 5000;
            Assert.Equal("abcdefghijklmnopqrstuvwxyz", Encoding.UTF8.GetString(m_server.Receive(ref from)));
        }
    }
}
