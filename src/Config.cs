/*
 * Loads the agent's global settings into static properties the first time any member of Config is
 * used. The static constructor resolves the program directory, reads syslog_conf.xml and the
 * optional config_center.xml through LoadConfig, and reads config.ini through LoadDynamicConfig.
 * Only then does it load or create the agent ID, because that ID is built from the business id and
 * the virtual-adapter filter switch those two loaders fill in. The loaders catch their own
 * exceptions and record them in files instead of throwing. getLocalIp and getDeviceType are
 * separate helpers that run OS commands or scripts and parse the text they leave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Xml;
using System.Reflection;

namespace eventlogsrv_common
{
    public static class Config
    {
        public static string m_syslog_urlflag = "/socketClient/forwardSyslog";
        /// <summary>
        /// Both names start as bare file names. The static constructor replaces them with paths
        /// under the application base directory, because field initializers run before the
        /// constructor body.
        /// </summary>
        public static string m_file_name_system_log = "system_log_info.log";
        public static string m_file_name_post_result = "syslog_post_result.log";

        public static string user_config_string
        { get; set; }
        public static string m_businessid
        { get; set; }
        /// <summary>
        /// The static constructor sets this to an empty list, so callers can add to it without
        /// first creating it.
        /// </summary>
        public static List<string> ServerIp
        { get; set; }
        public static string m_udp_svr_ip
        { get; set; }
        public static int HttpServerPort
        { get; set; }
        public static int m_nServicePort
        { get; set; }
        public static string m_AgentID
        { get; set; }
        public static int log_delete_delay
        { get; set; }
        public static string m_ProgramPath
        { get; set; }
        /// <summary>
        /// Set once by the static constructor from OSHandle.GetOSVersion. LoadConfig builds config
        /// paths only for Unix or Windows, so this must be set before LoadConfig runs.
        /// </summary>
        public static OSType m_osType
        { get; set; }
        /// <summary>
        /// Drive root such as "C:\" taken from the program path. It stays null when the path has no
        /// colon, as on Unix paths.
        /// </summary>
        public static string m_volum
        { get; set; }
        public static float m_cpuThreshold
        { get; set; }               // CPU threshold
        public static float m_ramThreshold
        { get; set; }               // RAM threshold
        public static string m_logLevelString
        { get; set; }
        public static int m_logsCount
        { get; set; }
        public static int m_monitorFrequence
        { get; set; }
        //int 情报接收间隔(秒)
        public static int m_nFrequence
        { get; set; }
        /// <summary>
        /// Assigned together with m_nFrequence from the frequence element, so after loading the two
        /// hold the same number.
        /// </summary>
        public static int m_nTimespan
        { get; set; }
        public static int m_syslog_max_count
        { get; set; }
        public static int m_is_run_syslog
        { get; set; }
        public static int m_is_recode_syslog_info
        { get; set; }
        public static string m_local_ip
        { get; set; }
        public static int m_local_port
        { get; set; }
        /// <summary>
        /// Location of the agent ID file. It is set in the static constructor just before
        /// GetAgentID reads or writes it.
        /// </summary>
        private static string m_strKeyPath
        { get; set; }
        /// <summary>
        /// A nonzero Vitural_Filter_Switch in config.ini turns this on. GetAgentID passes it to
        /// OSHandle.GetNoVirtualMac when collecting MAC values.
        /// </summary>
        public static bool m_bSwitchVituralFilter
        {get; set;}

        /// <summary>
        /// Runs once, on first use of Config. Each later step reads properties that earlier steps
        /// set, so the order of the calls below matters.
        /// </summary>
        static Config()
        {
            m_file_name_system_log = AppDomain.CurrentDomain.BaseDirectory + "system_log_info.log" ;
            m_file_name_post_result = AppDomain.CurrentDomain.BaseDirectory + "syslog_post_result.log";

            m_osType = OSHandle.GetOSVersion();
            // Directory of the entry assembly. Every "../config" path below is resolved against
            // it, so the config folder is expected beside the program folder.
            m_ProgramPath = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // For "D:\agent\bin" the colon is at index 1, so Substring(0, 2) gives "D:" and
            // m_volum becomes "D:\".
            int index = m_ProgramPath.IndexOf(':');
            if (index != -1)
            {
                m_volum = m_ProgramPath.Substring(0,index + 1) + "\\";
            }
            // Default of 30. Neither loader below changes it.
            log_delete_delay = 30;
            ServerIp = new List<string>();
            LoadConfig();
            // 初始化期间不能写 Log（见 Log 的静态构造），错误写入 Exception.log
            string strErrorOutPut;
            // LoadDynamicConfig must finish before GetAgentID, because it sets
            // m_bSwitchVituralFilter, which decides which MAC values feed a newly created ID.
            LoadDynamicConfig(out strErrorOutPut);
            if (!string.IsNullOrEmpty(strErrorOutPut))
            {
                ExceptionWrite(strErrorOutPut);
            }
            // Must be set before GetAgentID reads it. Path.Combine keeps the "..", so the key file
            // sits in the config folder next to the program folder.
            m_strKeyPath = Path.Combine(m_ProgramPath, "../config/agentid.key");
            if (!GetAgentID(out strErrorOutPut))
            {
                ExceptionWrite(strErrorOutPut);
            }
        }
        
        /// <summary>
        /// Reads syslog_conf.xml into the syslog properties, then reads the business id from
        /// config_center.xml if that file exists. A missing syslog_conf.xml ends the method before
        /// config_center.xml is opened, so m_businessid then stays unset.
        /// </summary>
        public static void LoadConfig()
        {
            try
            {
                string config_center_file = "";
                string syslog_conf_xml = string.Empty;
                // Both branches build the same paths. For any other OS type both stay empty,
                // File.Exists("") is false, and the method returns having loaded nothing.
                if (m_osType == OSType.Unix)
                {
                    config_center_file = Path.Combine(m_ProgramPath, "../config/config_center.xml");
                    syslog_conf_xml = Path.Combine(m_ProgramPath, "../config/syslog_conf.xml");
                }
                else if (m_osType == OSType.Windows)
                {
                    config_center_file = Path.Combine(m_ProgramPath, "../config/config_center.xml");
                    syslog_conf_xml = Path.Combine(m_ProgramPath, "../config/syslog_conf.xml");
                }
               
                XmlDocument configDoc = new XmlDocument();
                
                // One settings object serves both readers. Dropping comments matters because every
                // child of the root is cast to XmlElement below, and a comment node would fail
                // that cast.
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.IgnoreComments = true;    //忽略文档里面的注释

                if (!File.Exists(syslog_conf_xml))
                {
                    Console.WriteLine("{0} is not exsit", syslog_conf_xml);
                    Log.WriteErr("{0} is not exsit", syslog_conf_xml);
                    return;
                }
                using (XmlReader syslog_reader = XmlReader.Create(syslog_conf_xml, settings))
                {
                    configDoc.Load(syslog_reader);
                }
                // If the document has no systemlog root, root is null and the next line throws.
                // The catch below records it, and no syslog values are set.
                XmlNode root = configDoc.SelectSingleNode("systemlog");
                XmlNodeList nodes = root.ChildNodes;
                foreach (XmlNode node in nodes)
                {
                    // Each known element name sets one property and unknown names are skipped. A
                    // non-numeric value makes Convert throw, which ends the loop, so properties
                    // from later elements keep their earlier values.
                    XmlElement xe = (XmlElement)node;
                    if (xe.Name == "frequence")
                    {
                        m_nFrequence = Convert.ToInt32(xe.InnerText);
                        m_nTimespan = m_nFrequence;
                    }
                    else if (xe.Name == "is_run_syslog")
                    {
                        m_is_run_syslog = Convert.ToInt32(xe.InnerText);
                    }

                    else if (xe.Name == "is_recode_syslog_info")
                    {
                        m_is_recode_syslog_info = Convert.ToInt32(xe.InnerText);
                    }
                    else if (xe.Name == "local_ip")
                    {
                        // Trim('\0') strips only NUL characters from both ends, not spaces or
                        // newlines.
                        m_local_ip = xe.InnerText.Trim('\0');
                    }
                    else if (xe.Name == "local_port")
                    {
                        m_local_port = Convert.ToInt32(xe.InnerText);
                    }
                    else if (xe.Name == "udp_server_ip")
                    {
                        m_udp_svr_ip = xe.InnerText.Trim('\0');
                    }
                    else if (xe.Name == "udp_server_port")
                    {
                        m_nServicePort = Convert.ToInt32(xe.InnerText);
                    }
                    else if (xe.Name == "CPU_threshold")
                    {
                        m_cpuThreshold = Convert.ToSingle(xe.InnerText);
                    }
                    else if (xe.Name == "RAM_threshold")
                    {
                        m_ramThreshold = Convert.ToSingle(xe.InnerText);
                    }
                    else if (xe.Name == "logs_level")
                    {
                        m_logLevelString = xe.InnerText;
                    }
                    else if (xe.Name == "logsCount")
                    {
                        m_logsCount = Convert.ToInt32(xe.InnerText);
                    }
                    else if (xe.Name == "monitor_frequence")
                    {
                        m_monitorFrequence = Convert.ToInt32(xe.InnerText);
                    }
                    else if (xe.Name == "syslog_max_count")
                    {
                        m_syslog_max_count = Convert.ToInt32(xe.InnerText);
                    }
                }

                // This file is optional. When it is absent, m_businessid keeps its previous value,
                // null on first load, and contributes nothing to a new agent ID.
                if (File.Exists(config_center_file))
                {
                    XmlDocument centerDoc = new XmlDocument();
                    using (XmlReader center_reader = XmlReader.Create(config_center_file, settings))
                    {
                        centerDoc.Load(center_reader);
                    }
                    foreach (XmlNode node in centerDoc.SelectSingleNode("config").ChildNodes)
                    {
                        if (node.Name == "businessid")
                        {
                            m_businessid = node.InnerText.Trim('\0');
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from either XML file end here, so LoadConfig does not throw into the
                // static constructor.
                Console.WriteLine(ex.StackTrace + "\n" + ex.Message);
                ExceptionWrite(ex.StackTrace + ex.Message);
            }
        }

        /// <summary>
        /// 动态加载配置
        /// </summary>
        /// <param name="strErrorOutPut"></param>
        public static void LoadDynamicConfig(out string strErrorOutPut)
        {
            // Cleared first so the caller can test it for emptiness. It is set only when
            // config.ini is missing or reading it throws.
            strErrorOutPut = string.Empty;
            try
            {
                string strConfigPath = Path.Combine(m_ProgramPath, "../config/config.ini");
                if(!File.Exists(strConfigPath))
                {
                    strErrorOutPut = strConfigPath + " is Missing";
                    return;
                }
                ConfigFile configFile = new ConfigFile(strConfigPath);
                // GetValue<int> returns 0 when the [Port] section or the Http_Port key is absent.
                // It throws on a non-numeric value, and the catch below turns that into the error
                // text.
                HttpServerPort = configFile.GetValue<int>("Port", "Http_Port");

                // Any nonzero number enables the filter, so 2 counts the same as 1. An absent key
                // reads as 0 and leaves the filter off.
                int iSwitchVituralFilter = configFile.GetValue<int>("Switch", "Vitural_Filter_Switch");
                if (iSwitchVituralFilter == 0)
                {
                    m_bSwitchVituralFilter = false;
                }
                else
                {
                    m_bSwitchVituralFilter = true;
                }
            }
            catch (Exception e)
            {
                strErrorOutPut = "Message:"+e.Message + "\nStackTrace:"+e.StackTrace;
            }

        }

        /// <summary>
        /// 获取客户端唯一标识
        /// </summary>
       
        private static bool GetAgentID(out string strErrorOutPut)
        {
            // Returns true when m_AgentID holds a nonblank ID read from the key file, or a new ID
            // that was built and saved. Otherwise it returns false and explains why in
            // strErrorOutPut.
            strErrorOutPut = string.Empty;
            try
            {
                if (File.Exists(m_strKeyPath))
                {
                    // Trim drops surrounding whitespace and a trailing newline, so a hand-edited
                    // key file still yields the same ID. A file holding only whitespace falls
                    // through and a new ID is created.
                    m_AgentID = File.ReadAllText(m_strKeyPath).Trim();
                    if (!string.IsNullOrEmpty(m_AgentID))
                    {
                        return true;
                    }
                }
                string strMacErrorOutput = string.Empty;
                Dictionary<string, string> dctMac = OSHandle.GetNoVirtualMac(out strMacErrorOutput,m_bSwitchVituralFilter);
                // With no MAC values no ID is created, and m_AgentID keeps whatever it held
                // before.
                if (dctMac.Count == 0)
                {
                    strErrorOutPut = "GetAgentID:Get 0 Mac\n"+strMacErrorOutput;
                    return false;
                }

                // Values are joined with no separator, in the order the dictionary enumerates
                // them.
                string strMacBuffer = string.Empty;
                foreach (string strKey in dctMac.Keys)
                {
                    strMacBuffer += dctMac[strKey];
                }
                // Whole seconds from the current local time minus a fixed tick offset. Appending
                // them makes IDs created on the same machine at different seconds differ.
                long seconds = (DateTime.Now.Ticks - 621355968000000000) / TimeSpan.TicksPerSecond;
                // A null m_businessid concatenates as an empty string.
                strMacBuffer = strMacBuffer + m_businessid + seconds.ToString();
                // Hashes the UTF-8 bytes of the joined text into 32 lowercase hex characters,
                // because toUpper is false.
                m_AgentID = Encryption.MD5Method.Hash_MD5_32(strMacBuffer,false);
                if (string.IsNullOrEmpty(m_AgentID))
                {
                    strErrorOutPut = "AgentID is Empty";
                    return false;
                }
                // Saving the ID makes later starts read it back instead of hashing again. If this
                // write throws, the catch returns false while m_AgentID already holds the new
                // value.
                File.WriteAllText(m_strKeyPath, m_AgentID);
            }
            catch (Exception e)
            {
                strErrorOutPut = "Message:" + e.Message + "\nStack:" + e.StackTrace;
                return false;
            }
            return true;
        }

        //得到本机IP
        public static string getLocalIp()
        {
            // Returned as "" when the OS is neither Windows nor Unix or no output line matches.
            string localIpAddr = "";
            try
            {
                if (OSHandle.GetOSVersion() == OSType.Windows)
                {
                    // findstr treats space-separated words as alternatives, so lines containing
                    // either IPv4 or Address pass this filter.
                    string ipconfigCmd = "ipconfig|findstr \"IPv4 Address\"";
                    Process proc = new Process();
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.FileName = "cmd.exe";
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.RedirectStandardError = true;
                    proc.StartInfo.RedirectStandardInput = true;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.Start();
                    // The command and "exit" are typed into cmd's standard input. cmd echoes them
                    // with its prompt into the output, which is why the loop skips lines
                    // containing the command text or "exit".
                    proc.StandardInput.WriteLine(ipconfigCmd);
                    proc.StandardInput.WriteLine("exit");

                    proc.WaitForExit();
                    string line = null;
                    while ((line = proc.StandardOutput.ReadLine()) != null)
                    {
                        line.Trim();
                        if (!string.IsNullOrEmpty(line) && (!line.Contains(ipconfigCmd)) && (!line.Contains("exit")))
                        {
                            if ((line.Contains("IPv4") || line.Contains("Address")) && !line.Contains("IPv6"))
                            {
                                localIpAddr = line;
                                int index = localIpAddr.IndexOf(':');
                                if (index == -1)
                                    break;
                                localIpAddr = localIpAddr.Substring(index + 1);
                                localIpAddr.Trim();
                                break;
                            }
                        }
                    }
                    proc.Close();
                }
                else if (OSHandle.GetOSVersion() == OSType.Unix)
                {
                    // The pipeline keeps ifconfig lines with an inet address and drops IPv6 and
                    // loopback lines. tr deletes the label characters and awk prints the second
                    // field, so the first nonblank output line is taken as the address.
                    string cmd = "ifconfig|grep -E \"inet addr|inet 地址|inet \" | grep -v \"inet6\" | grep -v \"127.0.0.1\" | tr -d \"addr:|地址:\" | awk '{print $2}'";
                    Process proc = new Process();
                    proc.StartInfo.FileName = "bash";
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.RedirectStandardInput = true;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.StartInfo.RedirectStandardError = true;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.Start();
                    proc.StandardInput.WriteLine(cmd);
                    proc.StandardInput.WriteLine("exit");
                    string line = "";
                    while ((line = proc.StandardOutput.ReadLine()) != null)
                    {
                        if (!string.IsNullOrEmpty(line))
                        {
                            line = line.Trim();
                            localIpAddr = line;
                            break;
                        }
                    }
                    proc.WaitForExit();
                    proc.Close();
                }
            }
            catch (Exception ex)
            {
                // Any failure to start the shell or read its output is logged through Log and
                // returns an empty string.
                Log.ExceptionWrite(ex.StackTrace, ex.Message);
                return "";
            }
            // Removes NUL characters and surrounding whitespace left over from the command output.
            localIpAddr = localIpAddr.Trim('\0');
            localIpAddr = localIpAddr.Trim();
            return localIpAddr;

        }

        /// <summary>
        /// 获取设备类型值
        /// </summary>
        /// <param name="osType"></param>
        /// <returns></returns>
        public static string getDeviceType(OSType osType)
        {
            // The scripts are looked up in the application base directory, and they are expected
            // to write their answer to syslog_devicetype.txt in the same directory.
            string strBasePath = System.AppDomain.CurrentDomain.BaseDirectory;
            string typePath = strBasePath + "syslog_devicetype.txt";
            string deviceType = string.Empty;
            if (osType == OSType.Unix)
            {
                // The result file is read right after RunShellFile returns. If the script has not
                // written the file by then, deviceType stays empty.
                OSHandle.RunShellFile(strBasePath + "syslog_get_device.sh");
                if (System.IO.File.Exists(typePath))
                {
                    // Encoding.Default reads the file in the system's default code page. Deleting
                    // the file afterwards keeps a later call from picking up this answer.
                    deviceType = System.IO.File.ReadAllText(typePath,Encoding.Default).Trim();
                    System.IO.File.Delete(typePath);
                }
            }
            else if (osType == OSType.Windows)
            {
                OSHandle.RunBatFile(strBasePath + "syslog_get_device.bat", null);
                if (System.IO.File.Exists(typePath))
                {
                    deviceType = System.IO.File.ReadAllText(typePath,Encoding.Default).Trim();
                    // The Windows branch also removes syslog_info.txt. File.Delete does nothing
                    // when that file is absent.
                    System.IO.File.Delete(strBasePath + "syslog_info.txt");
                    System.IO.File.Delete(typePath);
                }
            }
            // Empty when the OS type is neither value or the script left no result file.
            return deviceType;
        }

        //异常记录
        private static void ExceptionWrite(string stacktrace, string errmessage)
        {
            // "../Exception.log" is resolved against the process's current directory, not
            // m_ProgramPath, and FileMode.Append creates the file when it is missing. The extra
            // "\n" leaves a blank line after each entry.
            string content = string.Format("{0}:{1}", stacktrace, errmessage);
            FileStream fs = File.Open("../Exception.log", FileMode.Append);
            StreamWriter sw = new StreamWriter(fs);
            sw.WriteLine(content + "\n");
            sw.Close();
            fs.Close();
        }

        /// <summary>
        /// Single-message form used by the static constructor and LoadConfig. It appends the text
        /// as one line to the same relative file.
        /// </summary>
        private static void ExceptionWrite(string errmessage)
        {
            FileStream fs = File.Open("../Exception.log", FileMode.Append);
            StreamWriter sw = new StreamWriter(fs);
            sw.WriteLine(errmessage);
            sw.Close();
            fs.Close();
        }
    }
}
