/*
 * Starts the syslog collector: it exits early when Config.m_is_run_syslog is 0, logs the detected
 * IP and the settings, sets up UDP, then returns if OSHandle.ProgramExsit reports the executable
 * name. Otherwise it runs the Unix or the Windows collector; with an Unknown OS nothing more runs,
 * and any exception goes to the exception file.
 */
using System;
using System.Threading;

namespace eventlogsrv_common
{
    public enum OSType { Unknown = 0, Unix = 1, Windows = 2 }

    public class Program
    {
        static void Main(string[] args)
        {
            try
            {
                Console.WriteLine("Main runing");
                if (Config.m_is_run_syslog == 0)
                {
                    Console.WriteLine("is_run_syslog is 0, do not run enentlogsrv !!!");
                    Log.WriteLog("is_run_syslog is 0, do not run enentlogsrv !!!");
                    return;
                }
                // The detected address is only logged; UDP setup uses Config.m_local_ip instead.
                string ip = Config.getLocalIp();

                Log.WriteLog("local_ip_auto:[{0}]", ip);

                CollectSyslogInfo.UdpInit(Config.m_local_ip, Config.m_local_port);

                Log.WriteLog("Current System OS: {0}", Config.m_osType);
                Log.WriteLog("AgentID: {0}  Businessid: {1}", Config.m_AgentID, Config.m_businessid);
                Log.WriteLog("frequence: {0}  difftime: {1}  syslog_max_count: {2}", Config.m_nFrequence, Config.m_nTimespan, Config.m_syslog_max_count);
                Log.WriteLog("is_run_syslog: {0}", Config.m_is_run_syslog);
                Log.WriteLog("log_delete_delay: {0}", Config.log_delete_delay);
                string name = "eventlog_win.exe";
                if (OSHandle.ProgramExsit(name))
                {
                    Log.WriteErr("{0} already start !!!", name);
                    return;
                }
                if (Config.m_osType == OSType.Unix)
                {
                    CollectSyslogInfo.CollectSyslogInfo_Linux(Config.m_udp_svr_ip, Config.m_nServicePort);
                }
                else if (Config.m_osType == OSType.Windows)
                {
                    // Start runs on a pool thread, which is a background thread, so the process
                    // can end and stop it once Main returns after the call below.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(CollectSyslogInfo.Start));
                    CollectSyslogInfo.CollectSyslogInfo_Windows(Config.m_udp_svr_ip, Config.m_nServicePort);
                }
            }
            catch (Exception ex)
            {
                Log.ExceptionWrite(ex.StackTrace, ex.Message);
            }
        }

    }
}
