/*
 * Tests the Linux collection path end to end against a local HttpListener that records each
 * request as method, path and body. The constructor picks a free port and stores it in
 * Config.HttpServerPort before any collection runs. Dispose closes the listener and reloads
 * dynamic config to restore the port. WriteSystemLogs points LOG_DIR at a temp folder and deletes
 * the old record file. PostedLines decrypts each post's <info> with the shared key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace eventlogsrv_common.Tests
{
    public class LinuxCollectTests : IDisposable
    {
        private readonly HttpListener m_web = new HttpListener();
        private readonly List<string> m_posted = new List<string>();

        // 本机的 HTTP 服务器：收下每条上报，地址为 udp_server_ip:Http_Port
        public LinuxCollectTests()
        {
            // Port 0 lets the OS pick a free port, which is read back and released so HttpListener
            // can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Config.HttpServerPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            m_web.Prefixes.Add("http://127.0.0.1:" + Config.HttpServerPort + "/");
            m_web.Start();
            // A background thread keeps a GetContext call that is still blocked from holding the
            // test process open.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    // GetContext blocks until a request arrives. Closing the listener in Dispose
                    // makes it throw, and the catch ends the loop.
                    HttpListenerContext context = m_web.GetContext();
                    using (StreamReader reader = new StreamReader(context.Request.InputStream))
                    {
                        // Each request is stored as "METHOD /path body", the form PostedLines
                        // checks.
                        m_posted.Add(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + reader.ReadToEnd());
                    }
                    // Closing the response with no body sends the default 200 status.
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // 测试结束时关闭监听
            }
        }

        public void Dispose()
        {
            m_web.Close();
            string error;
            Config.LoadDynamicConfig(out error);
        }

        // 上报的各条记录，<info> 解密后的原行
        private List<string> PostedLines()
        {
            List<string> lines = new List<string>();
            foreach (string post in m_posted)
            {
                // Any post to another path, or without an <asset_discover> body, fails the test.
                Assert.StartsWith("POST /socketClient/forwardSyslog <asset_discover>", post);
                string info = Regex.Match(post, "<info>(.*?)</info>").Groups[1].Value;
                // The non-greedy match takes the first <info>. Its Base64 is decoded and decrypted
                // with AgentData.Common_key, reversing AgentData.Encrypt.
                lines.Add(Encryption.AESEncryption.AESDecrypt(Convert.FromBase64String(info), AgentData.Common_key));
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
            // LOG_DIR names the temp folder for the code under test and stays set after the test
            // returns.
            Environment.SetEnvironmentVariable("LOG_DIR", dir);
            // Deleting the record file means every line read from it later comes from this run.
            File.Delete(Config.m_file_name_system_log);
            return dir;
        }

        [Fact]
        public void StartCollectsEveryLineWithoutStarAsEncryptedRecord()
        {
            // This gives four syslog lines and one auth.log line. The line holding '*' must be
            // dropped and the NUL-prefixed line kept as is, giving four posts in file order with
            // syslog first.
            string dir = WriteSystemLogs("Dec 13 10:00:00 host kernel: first\nDec 13 10:00:01 host cron: * skipped\n"
                + "\0\0Dec 13 10:00:02 host kernel: after a crash\nDec 13 10:00:03 host sshd: last\n", "Dec 13 10:00:04 host sshd: auth");
            try
            {
                int start = TestFiles.LogLength();
                TestFiles.RunMain();

                Assert.Equal(new[] { "Dec 13 10:00:00 host kernel: first", "\0\0Dec 13 10:00:02 host kernel: after a crash",
                    "Dec 13 10:00:03 host sshd: last", "Dec 13 10:00:04 host sshd: auth" }, PostedLines());
                // The body after method and path must be exactly this XML: an empty <ip>, then
                // this process's agent id, device type Linux and businessid.
                string xml = m_posted[0].Substring("POST /socketClient/forwardSyslog ".Length);
                Assert.Matches(@"^<asset_discover><asset_syslog><info>[^<]+</info><ip></ip><agentid>"
                    + Config.m_AgentID + "</agentid><device_type>Linux</device_type><businessid>" + Config.m_businessid
                    + "</businessid></asset_syslog></asset_discover>$", xml);
                // Every post also becomes one line of the record file, ending in " message: " plus
                // the XML.
                string[] records = File.ReadAllLines(Config.m_file_name_system_log);
                Assert.Equal(4, records.Length);
                Assert.EndsWith(" message: " + xml, records[0]);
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
            // This raises syslog_max_count from 0 to 2. The starred line is skipped without
            // counting, so "\0b" and "c" are posted and "d" is never sent.
            File.WriteAllText(confPath, shipped.Replace("<syslog_max_count>0</syslog_max_count>", "<syslog_max_count>2</syslog_max_count>"));
            try
            {
                // The edited file takes effect only through LoadConfig, and the finally block
                // reloads again after restoring it.
                Config.LoadConfig();
                int start = TestFiles.LogLength();
                CollectSyslogInfo.CollectSyslogInfo_Linux(Config.m_udp_svr_ip, Config.m_nServicePort);

                Assert.Equal(new[] { "\0b", "c" }, PostedLines());
                Assert.Contains("total post 2 syslog", TestFiles.LogSince(start));
            }
            finally
            {
                File.WriteAllText(confPath, shipped);
                Config.LoadConfig();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void MissingDataFileIsLoggedAndNothingSent()
        {
            string dir = TestFiles.NewTempDir();
            // With this logmerge.sh (exit status 1) in the working directory and no data.txt
            // there, the collector must log the missing file and post nothing.
            File.WriteAllText(Path.Combine(dir, "logmerge.sh"), "exit 1\n");
            string workDir = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;
            try
            {
                int start = TestFiles.LogLength();
                CollectSyslogInfo.CollectSyslogInfo_Linux(Config.m_udp_svr_ip, Config.m_nServicePort);

                Assert.Contains("file: data.txt can not find !!!", TestFiles.LogSince(start));
                Assert.Empty(m_posted);
            }
            finally
            {
                // The working directory is process-wide, so it is restored before the folder is
                // deleted.
                Environment.CurrentDirectory = workDir;
                Directory.Delete(dir, true);
            }
        }
    }
}
