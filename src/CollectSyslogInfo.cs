/*
 * Reads the Windows System, Security and Application event logs through XPath queries and sends
 * each record as raw XML over one shared UDP socket. On Linux it instead runs a merge script and
 * posts each line of its output, wrapped in XML with an encrypted payload, over HTTP. Static
 * fields carry state between methods: the last record ID read per log, the UDP socket that UdpInit
 * must create before any send, and the CPU flag that MonitorSource sets and the collectors read to
 * narrow their queries. Batching methods write system_log_info_*.log files in the base directory,
 * which SendLogs picks up one at a time, sends line by line and then deletes.
 */
using System;
using System.Net;
using System.Xml;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Threading;
using System.Diagnostics;


namespace eventlogsrv_common
{
    public static class CollectSyslogInfo
    {
        /// <summary>
        /// Callers pass this through Path.GetDirectoryName, which returns the base directory itself
        /// only while this value ends with a directory separator.
        /// </summary>
        private static string logFilePath = AppDomain.CurrentDomain.BaseDirectory;//系统日志文件路径收集
        /// <summary>
        /// logsLock guards isProcessing in ProcessLogs, and logFileLock serializes appends in
        /// WriteEventLog.
        /// </summary>
        private static readonly object logsLock = new object();
        private static readonly object logFileLock = new object();
        /// <summary>
        /// Set while ProcessLogs is splitting a batch, so a second call made at the same moment
        /// returns without doing anything.
        /// </summary>
        private static bool isProcessing = false;
        /// <summary>
        /// Created by UdpInit. SendLogs, CollectSyslogInfo_Windows and SendMsg all send through it,
        /// so UdpInit has to run before any of them or their SendTo calls throw on a null socket.
        /// </summary>
        private static Socket client;
        /// <summary>
        /// Counts datagrams that SendLogs sent without an exception. It accumulates across files
        /// and is never reset.
        /// </summary>
        private static int sendNum = 0;   //发送数量
        /// <summary>
        /// Maps a log name to the last EventRecordID read on the previous pass. A missing key or a
        /// value of 0 means no position is known yet. It is a plain Dictionary with no lock around
        /// it.
        /// </summary>
        private static Dictionary<String, int> record_id = new Dictionary<string, int>();
        /// <summary>
        /// CollectLogs adds one for every record it reads, before the level filter, and uses the
        /// total to decide when to flush logBuilder to a file.
        /// </summary>
        private static int logsNum = 0;   //收集数量
        private static StringBuilder logBuilder = new StringBuilder();
        private static List<EventRecord> eventList = new List<EventRecord>();
        /// <summary>
        /// Written by MonitorSource after each CPU sample and read by the collectors to pick a
        /// smaller record-ID window.
        /// </summary>
        private static bool isOverCPU = false;

        /// <summary>
        /// The object parameter matches the WaitCallback and TimerCallback shape and is ignored.
        /// MonitorSource never returns, so the queued work item holds a thread-pool thread for the
        /// life of the process.
        /// </summary>
        public static void Start(object state)
        {
            ThreadPool.QueueUserWorkItem((obj_state) =>
            {
                MonitorSource();
            });
        }


        public static void MonitorSource()
        {
            // Each pass takes two samples of about 500 ms each, one for CPU and one for RAM, then
            // sleeps 2 s, so the checks run roughly every 3 s. An exception is logged and the loop
            // goes straight into the next pass.
            while (true)
            {
                try
                {

                    float cpuUsage = GetCpuUsage();
                    // The flag follows each reading, so the window is whole again once the CPU
                    // is back at or under the threshold.
                    isOverCPU = cpuUsage > Config.m_cpuThreshold;
                    if (isOverCPU)
                    {
                        Log.WriteLog("CPU：{0} 超出阈值", cpuUsage);
                    }

                    float ramUsage = GetRamUsage();
                    // RAM is compared in megabytes, while CPU is compared as a percentage already
                    // divided by the core count.
                    if (ramUsage > Config.m_ramThreshold)
                    {
                        Log.WriteLog("RAM : {0} 超出阈值", ramUsage);
                        //kill
                        var processes = Process.GetProcessesByName("eventlog_win");
                        foreach(Process process in processes)
                        {
                            // Kill throws if the process has already exited. The catch below logs
                            // it, the remaining processes in the list are not handled, and that
                            // pass skips its 2 s sleep.
                            process.Kill(); // 终止进程
                            process.WaitForExit(); // 等待进程退出

                        }

                    }
                    Thread.Sleep(2000);
                }
                catch (Exception ex)
                {
                    Log.WriteErr("message: {0}  stacktrace: {1}", ex.Message, ex.StackTrace);
                }
            }
        }

        private static bool ShouldSendLogEntry(EventLogEntry entry, int lastEventRecordId, DateTime currentTime)
        {
            // With no stored position (0 or less), an entry is accepted if it was written within
            // Config.m_nTimespan seconds of currentTime. Otherwise only a higher Index passes:
            // with lastEventRecordId 120, Index 121 is sent and Index 120 is not.
            if (lastEventRecordId <= 0)
            {
                // Only send log entries within timespan (lastEventRecordId is 0)
                return MeetsTimeCondition(currentTime, entry.TimeWritten);
            }

            // Send log entries by EventRecordID
            return entry.Index > lastEventRecordId;
        }

        /// <summary>
        /// Writes content to a new file whose name matches the system_log_info_*.log pattern that
        /// SendLogs searches for. A write failure is reported only on the console, and the method
        /// carries on.
        /// </summary>
        private static void WriteToFile(string content)
        {
            // The stamp is 14 digits of date and time plus 3 digits of milliseconds. Two calls in
            // the same millisecond produce the same name, and File.WriteAllText then replaces the
            // first file.
            string datetime = DateTime.Now.ToString("yyyyMMddHHmmss") + DateTime.Now.Millisecond.ToString("000");
            string filename = "system_log_info_" + datetime + ".log";
            string fullPath = Path.Combine(Path.GetDirectoryName(logFilePath), filename);
            try
            {
                File.WriteAllText(fullPath, content);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error writing to file " + fullPath + ": " + ex.Message);
            }

            // 将写执行的完整路径
            string fileName = Path.GetFileName(fullPath);
            // 查找".swap"在文件名中的位置
            int swapIndex = fileName.LastIndexOf(".swap");

            // 如果".swap"存在，则删除它
            if (swapIndex != -1)
            {
                // Remove cuts everything from the last ".swap" onward, so "a.log.swap" becomes
                // "a.log".
                string newFileName = fileName.Remove(swapIndex);
                string newFullPath = Path.Combine(Path.GetDirectoryName(fullPath), newFileName);

                try
                {
                    // 将文件重命名为新的文件名
                    File.Move(fullPath, newFullPath);
                }
                catch (IOException ex)
                {
                    Log.WriteErr("message: {0}  stacktrace: {1}", ex.Message, ex.StackTrace);
                }
            }
        }

        private static void CollectLogs()
        {
            // The loop never returns. Each pass queries all three logs in turn, then sleeps
            // Config.m_nFrequence seconds. An exception ends the pass early, skipping the
            // remaining logs and the sleep.
            while (true)
            {
                List<string> logTypes = new List<string> { "System", "Security", "Application" };

                try
                {
                    foreach (string logType in logTypes)
                    {
                        int cur_record_id = 0;
                        if (record_id.ContainsKey(logType))
                        {
                            cur_record_id = record_id[logType];
                        }

                        string filterXml;

                        // The record-ID bounds here are fixed values. When the CPU flag is set,
                        // the upper bound of 15000 caps how many records one pass can read.
                        if (!isOverCPU)
                            filterXml = "*[System[EventRecordID > 10000]]";
                        else
                        {
                            Log.WriteLog("isOverCPU == true");
                            filterXml = "*[System[EventRecordID > 10000 and EventRecordID < 15000]]";
                        }

                        // PathType.LogName targets the named channel. Reading Security normally
                        // needs administrative rights, and an access error lands in the outer
                        // catch.
                        EventLogQuery query = new EventLogQuery(logType, PathType.LogName, filterXml);
                        Log.WriteLog("logtype: {0}, time start: {1}", logType, DateTime.Now.ToString("yyyyMMddHHmmss"));

                        using (var reader = new EventLogReader(query))
                        {
                            int recordId = 0;
                            EventRecord entry;
                            while ((entry = reader.ReadEvent()) != null)
                            {

                                logsNum += 1;

                                // Levels match as substrings of the configured string. With "2,3",
                                // levels 2 and 3 pass and level 4 does not. A record with no level
                                // gives "", which every string contains. An empty setting lets
                                // every record through.
                                if (Config.m_logLevelString.Contains(entry.Level.ToString()) || string.IsNullOrEmpty(Config.m_logLevelString))
                                {
                                    string xmlString = entry.ToXml();
                                    // Flattening line breaks and tabs keeps each record on exactly
                                    // one line, which SendLogs relies on because it sends one
                                    // datagram per line.
                                    xmlString = xmlString.Replace("\n", " ").Replace("\r", " ").Replace("\t", " ");

                                    logBuilder.AppendLine(xmlString);

                                    // logsNum also counts filtered-out records, so a flush happens
                                    // only when a record that passes the filter lands exactly on a
                                    // multiple of 5000. Lines not yet flushed stay in logBuilder
                                    // into the next pass.
                                    if (logsNum % 5000 == 0)
                                    {
                                        Log.WriteLog("logsNum: {0}",  logsNum);
                                        WriteToFile(logBuilder.ToString());
                                        // Setting Length to 0 empties the builder but keeps its
                                        // buffer for the next batch.
                                        logBuilder.Length = 0;
                                    }
                                }

                                // RecordId is a nullable long. A record without an ID yields 0.
                                recordId = (int)entry.RecordId.GetValueOrDefault();
                            }

                            // recordId starts at 0 in this method, so a pass that reads no records
                            // stores 0 for this log.
                            if (!record_id.ContainsKey(logType))
                            {
                                record_id.Add(logType, recordId);
                            }
                            else
                            {
                                record_id[logType] = recordId;
                            }

                            
                        }


                        Log.WriteLog("logtype: {0}, time end: {1}", logType, DateTime.Now.ToString("yyyyMMddHHmmss"));
                    }

                    Log.WriteLog("logsNum: {0}", logsNum);
                    Log.WriteLog("sleeping {0} sec.", Config.m_nFrequence);

                    // m_nFrequence is in seconds, and Thread.Sleep takes milliseconds.
                    Thread.Sleep(Config.m_nFrequence * 1000);


                }
                catch (Exception ex)
                {
                    Log.WriteErr("message: {0}  stacktrace: {1}", ex.Message, ex.StackTrace);
                }


            }
        }

        //处理日志
        private static void ProcessLogs(object state)
        {
            // The cast sits outside the try, so a state that is not a List<EventRecord> throws
            // InvalidCastException to the caller.
            List<EventRecord> batch = (List<EventRecord>)state;

            try
            {
                lock (logsLock)
                {
                    // An empty batch returns before the flag is set, so it never blocks a later
                    // call.
                    if (isProcessing || batch.Count == 0)
                    {
                        return;
                    }

                    isProcessing = true;
                }

                string dateTimeStr = DateTime.Now.ToString("yyyyMMddHHmmss") + DateTime.Now.Millisecond.ToString("000");

                //将数据分为3组
                int numOfGroups = 3;
                // Integer division sends the remainder to the last group. With 10 records,
                // itemsPerGroup is 3 and the ranges are [0,3), [3,6) and [6,10). With 2 records,
                // itemsPerGroup is 0, so the first two ranges are empty and skipped and the last
                // group takes both.
                int itemsPerGroup = batch.Count / numOfGroups;
                for (int i = 0; i < numOfGroups; i++)
                {
                    int startIndex = i * itemsPerGroup;
                    int endIndex = (i == numOfGroups - 1) ? batch.Count : (i + 1) * itemsPerGroup;
                    if (endIndex - startIndex > 0)
                    {
                        List<EventRecord> group = batch.GetRange(startIndex, endIndex - startIndex);

                        // All three files share one timestamp and differ only by group number 1 to
                        // 3.
                        string swap_filename = string.Format("system_log_info_{0}_{1}.log", dateTimeStr, i + 1);

                        string fullPath = Path.Combine(Path.GetDirectoryName(logFilePath), swap_filename);

                        // Each group is written on its own pool thread, and ProcessLogs does not
                        // wait for them. fullPath is declared inside the loop, so each lambda
                        // captures its own path.
                        ThreadPool.QueueUserWorkItem((obj_state) =>
                        {
                            try
                            {
                                ProcessLogBatch((List<EventRecord>)obj_state, fullPath);
                            }
                            catch (Exception ex)
                            {
                                Log.WriteErr("message: {0}  stacktrace: {1}", ex.Message, ex.StackTrace);
                            }

                        }, group);


                    }
                }


                // GetRange returns a new list, so clearing the original batch does not affect the
                // queued groups. isProcessing is cleared while those writes may still be running.
                batch.Clear();
                
                lock (logsLock)
                {
                    isProcessing = false;
                }
            }
            catch (Exception ex)
            {
                Log.WriteErr("message: {0}  stacktrace: {1}", ex.Message, ex.StackTrace);
            }

        }

        /// <summary>
        /// Writes to fullPath plus ".swap" and renames the file once it is complete. SendLogs
        /// searches for names ending in ".log", so it does not pick up a file that is still being
        /// written.
        /// </summary>
        private static void ProcessLogBatch(List<EventRecord> batch, string fullPath)
        {
            try
            {
                Log.WriteLog("ProcessLogBatch time start: {0} ,fullPath {1}", DateTime.Now.ToString("yyyyMMddHHmmss"), fullPath);

                fullPath += ".swap";
                // Append mode means lines are added to the end of any leftover .swap file with the
                // same name.
                using (var writer = new StreamWriter(fullPath, true))
                {
                    foreach (var entry in batch)
                    {
                        string xmlString = entry.ToXml();
                        xmlString = xmlString.Replace("\n", " ").Replace("\r", " ").Replace("\t", " ");
                        writer.WriteLine(xmlString);
                    }
                }

                Log.WriteLog("ProcessLogBatch time end: {0}, fullPath {1}", DateTime.Now.ToString("yyyyMMddHHmmss"), fullPath);

                // 将写执行的完整路径
                string fileName = Path.GetFileName(fullPath);
                // 查找".swap"在文件名中的位置
                int swapIndex = fileName.LastIndexOf(".swap");

                // 如果".swap"存在，则删除它
                if (swapIndex != -1)
                {
                    // For example, "system_log_info_<time>_2.log.swap" becomes
                    // "system_log_info_<time>_2.log".
                    string newFileName = fileName.Remove(swapIndex);

                    string newFullPath = Path.Combine(Path.GetDirectoryName(fullPath), newFileName);

                    // File.Move throws IOException if the target already exists. The error is
                    // logged and the .swap file stays where it is.
                    try
                    {
                        // 将文件重命名为新的文件名
                        File.Move(fullPath, newFullPath);
                    }
                    catch (IOException ex)
                    {
                        Log.WriteErr("message: {0}  stacktrace: {1}", ex.Message, ex.StackTrace);
                    }
                }
                batch.Clear();
            }
            catch (Exception ex)
            {
                Log.WriteErr("message: {0}  stacktrace: {1}", ex.Message, ex.StackTrace);
            }

        }


        private static void SendLogs()
        {
            // Each pass, every 10 s, handles at most one file. Directory.GetFiles does not
            // guarantee any order, so the first entry is not necessarily the oldest file.
            while (true)
            {
                try
                {
                    //send logs
                    string[] logFiles = Directory.GetFiles(Path.GetDirectoryName(logFilePath), "system_log_info_*.log");

                    string filetoBeProcessed = "";

                    if (logFiles.Length > 0)
                    {
                        filetoBeProcessed = logFiles[0];
                        Log.WriteLog("file: {0}", filetoBeProcessed);
                        // An invalid address in the configuration throws here. The outer catch
                        // logs it, the file is kept, and it is tried again on the next pass.
                        var endpoint = new IPEndPoint(IPAddress.Parse(Config.m_udp_svr_ip), Config.m_nServicePort);

                        using (StreamReader reader = new StreamReader(filetoBeProcessed))
                        {
                            string line;
                            // Every line is one UDP datagram. A line larger than the datagram
                            // limit is logged and skipped.
                            while ((line = reader.ReadLine()) != null)
                            {
                                try
                                {
                                    // Any SocketException other than MessageSize leaves the using
                                    // block before File.Delete. The whole file is then sent again
                                    // from its first line on the next pass, including lines
                                    // already sent.
                                    client.SendTo(Encoding.UTF8.GetBytes(line), endpoint);
                                    sendNum += 1;
                                }
                                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.MessageSize)
                                {
                                    Log.WriteErr("Error sending log info: {0}", ex.Message);
                                }
                            }
                        }

                        // The file is deleted only after every line has been read and passed to
                        // SendTo.
                        File.Delete(filetoBeProcessed);

                        Log.WriteLog("sendlog  Count  : {0}", sendNum);
                    }


                }
                catch (Exception ex)
                {
                    Log.WriteErr("Error sending log info: {0}", ex.Message);
                }

                Thread.Sleep(10000);
            }

        }

        /// <summary>
        /// The first NextValue of a rate counter has no earlier sample to compare against, so the
        /// value is taken 500 ms after it. A process's "% Processor Time" is summed across cores,
        /// so dividing by ProcessorCount scales it to 0–100: 200 on 8 cores gives 25.
        /// </summary>
        private static float GetCpuUsage()
        {
            using (var currentProcess = Process.GetCurrentProcess())
            {
                using (var cpuCounter = new PerformanceCounter("Process", "% Processor Time", currentProcess.ProcessName))
                {
                    cpuCounter.NextValue(); // 获取初始值
                    Thread.Sleep(500); // 等待一段时间以获取实际值
                    float cpuUsage = cpuCounter.NextValue();
                    return cpuUsage / Environment.ProcessorCount;
                }
            }
        }

        /// <summary>
        /// The counter reports bytes, so dividing by 1024 * 1024 gives megabytes: 524288000 bytes
        /// gives 500.
        /// </summary>
        private static float GetRamUsage()
        {
            using (var currentProcess = Process.GetCurrentProcess())
            {
                using (var ramCounter = new PerformanceCounter("Process", "Working Set - Private", currentProcess.ProcessName))
                {
                    ramCounter.NextValue(); // 获取初始值
                    Thread.Sleep(500); // 等待一段时间以获取实际值
                    float ramUsage = ramCounter.NextValue() / (1024 * 1024); // 转换为 MB
                    return ramUsage;
                }
            }
        }

        /// <summary>
        /// Appends one line, "&lt;local time&gt; message: &lt;message&gt;", under logFileLock. An
        /// empty filename or message writes nothing. FileMode.Append creates the file if it does
        /// not exist.
        /// </summary>
        public static void WriteEventLog(string filename, string message)
        {
            lock (logFileLock)
            {
                if (string.IsNullOrEmpty(filename) || string.IsNullOrEmpty(message))
                {
                    return;
                }

                FileStream fs = new FileStream(filename, FileMode.Append);
                StreamWriter sw = new StreamWriter(fs);
                string log = string.Empty;
                log += DateTime.Now.ToString();
                log += " ";
                log += "message: ";
                log += message;
                sw.WriteLine(log);
                sw.Close();
                fs.Close();
            }
        }

        //测量过程中相似就好，不用获取完全相同的log让服务器判断
        public static bool MeetsTimeCondition(DateTime TimeTarget, DateTime TimeWritten)
        {
            bool retVal = false;
            // Counts seconds from TimeWritten to TimeTarget. With TimeTarget 12:00:30, TimeWritten
            // 12:00:00 and m_nTimespan 60, s is 30 and the result is true. An entry written after
            // TimeTarget gives a negative span, so it always passes.
            TimeSpan ts1 = TimeTarget - TimeWritten;
            double s = ts1.TotalSeconds;
            if (s <= Config.m_nTimespan)
                retVal = true;
            return retVal;
        }

        //----------------------------把信息封装为XML格式的字符串-----------------------------
        public static string SetXMLInfo(string loginfo, string localip, string agentid, string device_type, string businessid)
        {
            // Only loginfo goes through AgentData.Encrypt. The other four values are placed in
            // their elements as given, nested inside asset_syslog inside asset_discover.
            string encrypted_loginfo = AgentData.Encrypt(loginfo, AgentData.Common_key);
            StringBuilder sb = new StringBuilder();
            sb.Append("<asset_discover>");
            sb.Append("<asset_syslog>");
            sb.Append("<info>" + encrypted_loginfo + "</info>");
            sb.Append("<ip>" + localip + "</ip>");
            sb.Append("<agentid>" + agentid + "</agentid>");
            sb.Append("<device_type>" + device_type + "</device_type>");
            sb.Append("<businessid>" + businessid + "</businessid>");
            sb.Append("</asset_syslog>");
            sb.Append("</asset_discover>");
            return sb.ToString();
        }
        /// <summary>
        /// Returns 0 after writing, -2 if the client reports not connected after Connect, and -1 on
        /// any exception. Connect throws when it cannot reach the server, so -1 is the usual
        /// failure code. If the stream cannot be written, nothing is sent and 0 is still returned.
        /// </summary>
        public static int SendXMLToServer(string xmlinfo, string szServerIp, int nServerPort)
        {
            TcpClient client = null;
            try
            {
                client = new TcpClient();
                client.Connect(szServerIp, nServerPort);

                if (!client.Connected)
                {
                    return -2;//link is error
                }

                NetworkStream stream = client.GetStream();
                if (stream.CanWrite)
                {
                    byte[] buf = Encoding.UTF8.GetBytes(xmlinfo);
                    stream.Write(buf, 0, buf.Length);
                }
                stream.Close();

                return 0;
            }
            catch (Exception exp)
            {
                Log.ExceptionWrite(exp.StackTrace, exp.Message);
                return -1;
            }
            finally
            {
                // Runs on every return path, including both early returns, so the TCP client is
                // closed.
                if (client != null)
                {
                    client.Close();
                }
            }

        }
        /// <summary>
        /// Creates an IPv4 UDP socket bound to localIp and local_port. A local_port of 0 lets the
        /// OS pick a free port. localIp must parse as an address, or Parse throws before the bind.
        /// </summary>
        public static void UdpInit(string localIp, int local_port)
        {
            client = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            Console.WriteLine("UdpInit Local IP: {0} , local_port: {1}", localIp, local_port);
            Log.WriteLog("UdpInit Local IP: {0} , local_port: {1}", localIp, local_port);
            client.Bind(new IPEndPoint(IPAddress.Parse(localIp), local_port));
            Console.WriteLine("客户端已开启");
        }

        /// <summary>
        /// Sends the 26-letter lowercase alphabet as one datagram every second to the configured
        /// server. The loop never ends, and a send failure throws out of the method.
        /// </summary>
        public static void SendMsg()
        {
            //创建网络端点server  
            EndPoint endpoint = new IPEndPoint(IPAddress.Parse(Config.m_udp_svr_ip), Config.m_nServicePort);
            string alphabet = "";
            for (char c = 'a'; c <= 'z'; c++)
            {
                alphabet += c.ToString();
            }
            while (true)
            {
                //字符串转字节数组  
                byte[] sendBytes = Encoding.UTF8.GetBytes(alphabet);
                //发送给指定服务端  
                client.SendTo(sendBytes, endpoint);
                Thread.Sleep(1000);
            }
        }
        private static void ExceptionWrite(string errmessage)
        {
            // The relative path is resolved against the current working directory, so the file
            // lands in its parent folder.
            FileStream fs = File.Open("../Exception.log", FileMode.Append);
            StreamWriter sw = new StreamWriter(fs);
            sw.WriteLine(errmessage);
            sw.Close();
            fs.Close();
        }

        public static void WriteEventRecordID(string log_type, int id)
        {
            try
            {
                // Produces a declaration followed by
                // <config><EventRecordID>id</EventRecordID></config>. Save replaces any earlier
                // file for the same log type.
                XmlDocument doc = new XmlDocument();
                //创建xml声明
                XmlDeclaration xmlDeclaration = doc.CreateXmlDeclaration("1.0", "utf-8", null);
                //添加声明至Xml文档
                doc.AppendChild(xmlDeclaration);
                //创建根节点
                var config = doc.CreateElement("config");
                //Xml文档添加根节点（注意顺序）
                doc.AppendChild(config);
                //添加子节点（不含有属性和文本）

                var eventRecordId = doc.CreateElement("EventRecordID");
                eventRecordId.InnerText = id.ToString();
                config.AppendChild(eventRecordId);

                // The ".." is kept by Path.Combine, so the folder is resolved as a sibling of
                // Config.m_ProgramPath. If that folder is missing, Save throws
                // DirectoryNotFoundException, which is logged.
                String file_records_id = String.Format("../event_record_id/{0}_event_record_id.xml", log_type);
                string record_id_path = Path.Combine(Config.m_ProgramPath, file_records_id);
                doc.Save(record_id_path);
                Console.WriteLine("xml保存成功");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace + "\n" + ex.Message);
                Log.WriteErr("Exception: {0}", ex.StackTrace + "\n" + ex.Message);
            }
        }

        public static int GetEventRecordID(string log_type)
        {

            // Returns -1 when the file is absent and 0 after any error. It also returns 0 when no
            // EventRecordID element exists. If several EventRecordID elements exist, the last one
            // wins.
            int id = 0;

            try
            {
                String file_records_id = String.Format("../event_record_id/{0}_event_record_id.xml", log_type);
                string record_id_path = Path.Combine(Config.m_ProgramPath, file_records_id);

                XmlDocument doc = new XmlDocument();//创建实例对象

                XmlReaderSettings settings = new XmlReaderSettings();
                settings.IgnoreComments = true;//忽略文档中的注释  

                if (!File.Exists(record_id_path))
                {
                    Console.WriteLine("{0} is not exsit", record_id_path);
                    Log.WriteErr("{0} is not exsit", record_id_path);
                    return -1;
                }

                using (XmlReader reader = XmlReader.Create(record_id_path, settings))
                {
                    doc.Load(reader); //加载xml文件
                }

                // A file without a config root makes root null. The access to ChildNodes then
                // throws into the catch, giving 0.
                XmlNode root = doc.SelectSingleNode("config");  //查找<config
                XmlNodeList nodeGroup = root.ChildNodes;  //读取子节点
                foreach (XmlElement node in nodeGroup)
                {
                    if (node.Name == "EventRecordID")
                    {
                        // Non-numeric text throws FormatException, which is caught and leaves id
                        // at the value it had before that element.
                        id = Convert.ToInt32(node.InnerText);
                    }
                }
            }
            catch (Exception ex) //错误处理
            {
                Console.WriteLine(ex.StackTrace + "\n" + ex.Message);
                Log.WriteErr("Exception: {0}", ex.StackTrace + "\n" + ex.Message);

            }

            return id;//返回
        }




        public static void CollectSyslogInfo_Windows(string service_ip, int service_port)
        {
            //写入读取文件的记录，或者记录相应的下标，获取本地系统信息
            
            List<string> logTypes = new List<string> { "System", "Security", "Application" };
            // The loop never returns. An exception skips the rest of the pass but still falls
            // through to the sleep below.
            while (true)
            {
                try
                {
                    int collect_syslog_count = 0;
                    
                    foreach (string logType in logTypes)
                    {
                        int cur_record_id = 0;

                        EndPoint endpoint = new IPEndPoint(IPAddress.Parse(service_ip), service_port);

                        if (record_id.ContainsKey(logType))
                        {
                            cur_record_id = record_id[logType];
                        }

                        string filterXml;
                        // With no stored position, the query takes records created in the last
                        // m_nFrequence * 1000 milliseconds, which is the length of the sleep
                        // between passes. With m_nFrequence at 60, that is the last 60000 ms.
                        if (cur_record_id == 0)
                        {
                            filterXml = "*[System[TimeCreated[timediff(@SystemTime) <= " + (Config.m_nFrequence * 1000).ToString() + "]]]";
                        }
                        else
                        {
                            // The window starts just above the stored ID. With a stored ID of 500
                            // and m_logsCount at 1000, it covers IDs 501 to 1500. When the CPU
                            // flag is set it covers 501 to 1000, and an odd count is halved with
                            // integer division.
                            if (!isOverCPU)
                                filterXml = "*[System[EventRecordID > " + cur_record_id.ToString() + " and EventRecordID <= " + (cur_record_id + Config.m_logsCount).ToString() + "]]";
                            else
                                filterXml = "*[System[EventRecordID > " + cur_record_id.ToString() + " and EventRecordID <= " + (cur_record_id + Config.m_logsCount/2).ToString() + "]]";

                        }

                        EventLogQuery query = new EventLogQuery(logType, PathType.LogName, filterXml);

                        Log.WriteLog("logtype: {0}, time start: {1}", logType, DateTime.Now.ToString("yyyyMMddHHmmss"));

   
                        using (var reader = new EventLogReader(query))
                        {
                            int recordId = cur_record_id;
                            
                            EventRecord entry;
                            while ((entry = reader.ReadEvent()) != null)
                            {
                                if (Config.m_logLevelString.Contains(entry.Level.ToString()) || string.IsNullOrEmpty(Config.m_logLevelString))
                                {
                                    collect_syslog_count++;
                                    // The creation time is put in front of the raw XML; each
                                    // record goes out as its own UDP datagram, with no retry and
                                    // no acknowledgement. A record too big for one datagram is
                                    // logged and skipped.
                                    string message = "timewritten:" + entry.TimeCreated.ToString() + " " + entry.ToXml();
                                    try
                                    {
                                        // A SocketException other than MessageSize escapes to the
                                        // outer catch before record_id is updated. Records from
                                        // this log that were already sent are then read and sent
                                        // again on the next pass.
                                        client.SendTo(Encoding.UTF8.GetBytes(message), endpoint);
                                    }
                                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.MessageSize)
                                    {
                                        Log.WriteErr("message: {0}  stacktrace: {1}", ex.Message, ex.StackTrace);
                                    }
                                     
                                }
                                
                                // Keeps the ID of the last record read whether or not its level
                                // was wanted, so skipped levels are not read again; a pass that
                                // reads nothing keeps the stored ID. A record without an ID
                                // stores 0, which sends the next pass back to the time-window
                                // filter.
                                recordId = (int)entry.RecordId.GetValueOrDefault();
                            }
                            if (!record_id.ContainsKey(logType))
                            {
                                record_id.Add(logType, recordId);
                            }
                            else
                            {
                                record_id[logType] = recordId;
                            }

                        }


                        Log.WriteLog("logtype: {0}, time end: {1}", logType, DateTime.Now.ToString("yyyyMMddHHmmss"));
                        // Pauses 100 ms between logs.
                        Thread.Sleep(100);
                        }

                        // The total covers all three logs. It counts only records that passed the
                        // level filter, whether or not their send succeeded.
                        Log.WriteLog("collect_num: {0}", collect_syslog_count);
                }
                catch (Exception ex)
                {
                    Log.WriteErr("message: {0}  stacktrace: {1}", ex.Message, ex.StackTrace);
                }

                Log.WriteLog("sleeping {0} sec.", Config.m_nFrequence);

                Thread.Sleep(Config.m_nFrequence * 1000);
            }
        }

        public static void CollectSyslogInfo_Linux(string service_ip, int service_port)
        {
            string check_shell_file = "logmerge.sh";
            // The script and its output file are both looked up in the current working directory.
            // The method runs once and does not loop.
            if (!File.Exists(check_shell_file))
            {
                Console.WriteLine("file: {0} can not find !!!", check_shell_file);
                Log.WriteErr("file: {0} can not find !!!", check_shell_file);
                return;

            }
            else
            {
                OSHandle.RunShellFile(check_shell_file);
            }

            {
                //校验生成文件是否存在
                Thread.Sleep(30 * 1000);
                // After a fixed 30 s wait, a missing data.txt ends the method with nothing sent.
                // This includes the case where the script is still writing the file.
                if (!File.Exists("data.txt"))
                {
                    Console.WriteLine("file: {0} can not find !!!", "data.txt");
                    Log.WriteErr("file: {0} can not find !!!", "data.txt");
                    return;
                }

                //发送日志信息开始
                string localip = string.Empty;
                // localip stays empty, so every message carries an empty ip element.
                Console.WriteLine("local ip: {0}", localip);
                Log.WriteLog("local ip: {0}", localip);
                //获取设备类型
                string device_type = Config.getDeviceType(Config.m_osType);
                Console.WriteLine("device type: {0}", device_type);
                Log.WriteLog("device type: {0}", device_type);
                Console.WriteLine("start send system log !!!");
                Log.WriteLog("start send system log !!!");

                // The URL combines the service address, Config.HttpServerPort and the configured
                // path suffix. UploadString sends each message as an HTTP POST.
                String syslog_url = "http://" + service_ip + ":" + Config.HttpServerPort.ToString() + Config.m_syslog_urlflag;
                Console.WriteLine("http server ip : {0}", syslog_url);
                Log.WriteLog("http server ip : {0}", syslog_url);

                string log_line = string.Empty;
                StreamReader read = new StreamReader("data.txt");
                int count = 0;
                // A maximum of 0 means no limit. Otherwise reading stops once that many lines have
                // been posted. Skipped lines do not count toward the limit.
                if (Config.m_syslog_max_count == 0)
                {
                    while ((log_line = read.ReadLine()) != null)
                    {
                        Log.WriteLog("system log: {0}", log_line);
                        // Lines holding "*" are skipped and not counted.
                        if (log_line.Contains("*"))
                        {
                            continue;
                        }
                        string xml_content = SetXMLInfo(log_line, localip, Config.m_AgentID, device_type, Config.m_businessid);
                        //回写读取日志问题-------------------------------------------------
                        if (1 == Config.m_is_recode_syslog_info)
                        {
                            WriteEventLog(Config.m_file_name_system_log, xml_content);
                        }
                        using (WebClient web = new WebClient())
                        {
                            // A WebException from the upload is not caught here. It propagates to
                            // the caller, and data.txt is left in place.
                            web.UploadString(syslog_url, xml_content);
                        }
                        count++;
                    }
                }
                else
                {
                    while (count < Config.m_syslog_max_count && (log_line = read.ReadLine()) != null)
                    {
                        Log.WriteLog("system log: {0}", log_line);
                        Console.WriteLine(log_line);
                        // Same skip rule as the unlimited branch. This branch also echoes each
                        // line and its XML to the console.
                        if (!log_line.Contains("*"))
                        {
                            string xml_content = SetXMLInfo(log_line, localip, Config.m_AgentID, device_type, Config.m_businessid);
                            Console.WriteLine(xml_content);//测试
                                                            //回写读取日志问题-------------------------------------------------
                            if (1 == Config.m_is_recode_syslog_info)
                            {
                                WriteEventLog(Config.m_file_name_system_log, xml_content);
                            }
                            using (WebClient web = new WebClient())
                            {
                                web.UploadString(syslog_url, xml_content);
                            }
                            count++;
                        }

                    }
                }
                read.Close();
                Console.WriteLine("send system log end !!!");
                Log.WriteLog("post syslog to web end, total post {0} syslog !!!", count);
                // Deleting the file means the next run's existence check passes only if the script
                // writes data.txt again.
                File.Delete("data.txt");
            }
        }
    }
}
