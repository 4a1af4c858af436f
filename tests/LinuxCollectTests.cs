using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace eventlogsrv_common.Tests
{
    public class LinuxCollectTests
    {
        private static List<string> RecordedLines(out string firstRecord)
        {
            List<string> lines = new List<string>();
            firstRecord = null;
            foreach (string record in File.ReadAllLines(Config.m_file_name_system_log))
            {
                firstRecord = firstRecord ?? record;
                string info = Regex.Match(record, "<info>(.*?)</info>").Groups[1].Value;
                lines.Add(Encryption.AESEncryption.AESDecrypt(Convert.FromBase64String(info), AgentData.Common_key).TrimEnd('\0'));
            }
            return lines;
        }

        private static string WriteSystemLogs(string syslog, string authLog)
        {
            string dir = TestFiles.NewTempDir();
            File.WriteAllText(Path.Combine(dir, "syslog"), syslog);
            if (authLog != null)
            {
                File.WriteAllText(Path.Combine(dir, "auth.log"), authLog);
            }
            Environment.SetEnvironmentVariable("LOG_DIR", dir);
            File.Delete(Config.m_file_name_system_log);
            return dir;
        }

        [Fact]
        public void StartCollectsEveryLineWithoutStarAsEncryptedRecord()
        {
            string dir = WriteSystemLogs("Dec 13 10:00:00 host kernel: first\nDec 13 10:00:01 host cron: * skipped\n"
                + "\0\0Dec 13 10:00:02 host kernel: after a crash\nDec 13 10:00:03 host sshd: last\n", "Dec 13 10:00:04 host sshd: auth");
            try
            {
                int start = TestFiles.LogLength();
                TestFiles.RunMain();

                string firstRecord;
                Assert.Equal(new[] { "Dec 13 10:00:00 host kernel: first", "\0\0Dec 13 10:00:02 host kernel: after a crash",
                    "Dec 13 10:00:03 host sshd: last", "Dec 13 10:00:04 host sshd: auth" }, RecordedLines(out firstRecord));
                Assert.Matches(@" message: <asset_discover><asset_syslog><info>[^<]+</info><ip></ip><agentid>"
                    + Config.m_AgentID + "</agentid><device_type>Linux</device_type><businessid>" + Config.m_businessid
                    + "</businessid></asset_syslog></asset_discover>$", firstRecord);
                Assert.Contains("total post 4 syslog", TestFiles.LogSince(start));
                Assert.False(File.Exists("data.txt"));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void CapCountsOnlyRecordsWritten()
        {
            string dir = WriteSystemLogs("a * line\n\0b\nc\nd\n", null);
            string confPath = Path.Combine(TestFiles.Root, "config", "syslog_conf.xml");
            string shipped = File.ReadAllText(confPath);
            File.WriteAllText(confPath, shipped.Replace("<syslog_max_count>0</syslog_max_count>", "<syslog_max_count>2</syslog_max_count>"));
            try
            {
                Config.LoadConfig();
                int start = TestFiles.LogLength();
                CollectSyslogInfo.CollectSyslogInfo_Linux(Config.m_udp_svr_ip, Config.m_nServicePort);

                string firstRecord;
                Assert.Equal(new[] { "\0b", "c" }, RecordedLines(out firstRecord));
                Assert.Contains("total post 2 syslog", TestFiles.LogSince(start));
            }
            finally
            {
                File.WriteAllText(confPath, shipped);
                Config.LoadConfig();
                Directory.Delete(dir, true);
            }
        }
    }
}
