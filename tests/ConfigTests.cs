/*
 * Tests of Config that rewrite shared files under TestFiles.Root (agentid.key and config.ini) and
 * restore them in finally blocks, since other tests read the same files and static fields.
 * StartAndReadAgentId runs the program as a child process and pulls the AgentID out of the log
 * lines written during that run.
 */
using System;
using System.IO;
using Xunit;

namespace eventlogsrv_common.Tests
{
    public class ConfigTests
    {
        private static string StartAndReadAgentId(string dir)
        {
            // The log length is taken before the start so that only this run's lines are searched.
            int start = TestFiles.LogLength();
            using (var program = TestFiles.StartProgram(dir))
            {
                // Reading stdout to the end before WaitForExit keeps the child from blocking on a
                // full output pipe.
                program.StandardOutput.ReadToEnd();
                program.WaitForExit();
            }
            string log = TestFiles.LogSince(start);
            // The result is an empty string when no such line was logged.
            return System.Text.RegularExpressions.Regex.Match(log, @"AgentID: (\S*)  Businessid: 1001").Groups[1].Value;
        }

        [Fact]
        public void AgentIdIsMadeKeptAndReused()
        {
            // 没有 logmerge.sh 的目录：程序启动、写出设置后即退出
            string dir = TestFiles.NewTempDir();
            string keyPath = Path.Combine(TestFiles.Root, "config", "agentid.key");
            string ownId = Config.m_AgentID;
            try
            {
                // The key file must already hold the id this process loaded. Deleting it makes the
                // child create a new 32-character lowercase hex id and write it, and the next
                // start must reuse that id.
                Assert.Equal(ownId, File.ReadAllText(keyPath));
                File.Delete(keyPath);
                string firstId = StartAndReadAgentId(dir);
                Assert.Matches("^[0-9a-f]{32}$", firstId);
                Assert.Equal(firstId, File.ReadAllText(keyPath));
                Assert.Equal(firstId, StartAndReadAgentId(dir));
            }
            finally
            {
                File.WriteAllText(keyPath, ownId);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void DynamicConfigReadsPortAndSwitchAndReportsMissingFile()
        {
            string iniPath = Path.Combine(TestFiles.Root, "config", "config.ini");
            string shipped = File.ReadAllText(iniPath);
            try
            {
                string error;
                // Vitural_Filter_Switch=0 must map to false. Once the file is deleted, the error
                // must end in "config.ini is Missing".
                File.WriteAllText(iniPath, "[Port]\nHttp_Port=9090\n[Switch]\nVitural_Filter_Switch=0\n");
                Config.LoadDynamicConfig(out error);
                Assert.Equal("", error);
                Assert.Equal(9090, Config.HttpServerPort);
                Assert.False(Config.m_bSwitchVituralFilter);

                File.Delete(iniPath);
                Config.LoadDynamicConfig(out error);
                Assert.EndsWith("config.ini is Missing", error);
            }
            finally
            {
                File.WriteAllText(iniPath, shipped);
                string error;
                // Reloading after the restore puts the shipped port and switch back into the
                // static Config fields.
                Config.LoadDynamicConfig(out error);
            }
        }
    }
}
