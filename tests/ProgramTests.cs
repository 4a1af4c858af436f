/*
 * Tests of Program's startup guards: the run switch and the single-instance check.
 * RunMainCapturingConsole swaps Console.Out around TestFiles.RunMain and restores it even if Main
 * throws, so later output still reaches the real console.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace eventlogsrv_common.Tests
{
    public class ProgramTests
    {
        private static string RunMainCapturingConsole()
        {
            StringWriter console = new StringWriter();
            TextWriter original = Console.Out;
            Console.SetOut(console);
            try
            {
                TestFiles.RunMain();
            }
            finally
            {
                Console.SetOut(original);
            }
            return console.ToString();
        }

        [Fact]
        public void OffSwitchExitsBeforeAnySocket()
        {
            int start = TestFiles.LogLength();
            // m_is_run_syslog is static and shared by all tests, so finally sets it back to 1.
            Config.m_is_run_syslog = 0;
            try
            {
                string output = RunMainCapturingConsole();
                Assert.Contains("is_run_syslog is 0, do not run enentlogsrv !!!", output);
                string log = TestFiles.LogSince(start);
                Assert.Contains("is_run_syslog is 0, do not run enentlogsrv !!!", log);
                // The missing UdpInit line shows Main returned before any socket setup.
                Assert.DoesNotContain("UdpInit", log);
            }
            finally
            {
                Config.m_is_run_syslog = 1;
            }
        }

        [Fact]
        public void SecondInstanceIsRefused()
        {
            // 第一个实例在有 logmerge.sh 的目录里运行，采集前要等 30 秒
            string dir = TestFiles.NewTempDir();
            File.Copy("logmerge.sh", Path.Combine(dir, "logmerge.sh"));
            Environment.SetEnvironmentVariable("LOG_DIR", dir);
            int start = TestFiles.LogLength();
            Process running = TestFiles.StartProgram(dir);
            try
            {
                // This polls for up to 100 × 100 ms = 10 s for the "log_delete_delay" line, which
                // marks the child as started, and then requires the child to be still running.
                for (int i = 0; i < 100 && !TestFiles.LogSince(start).Contains("log_delete_delay"); i++)
                {
                    Thread.Sleep(100);
                }
                Assert.False(running.HasExited);
                start = TestFiles.LogLength();
                // The in-process Main must get as far as UdpInit and then refuse on the instance
                // check before it sends anything.
                RunMainCapturingConsole();
                string log = TestFiles.LogSince(start);
                Assert.Contains("UdpInit Local IP: 127.0.0.1", log);
                Assert.Contains("ERROR] : eventlog_win.exe already start !!!", log);
                Assert.DoesNotContain("start send system log", log);
            }
            finally
            {
                // Killing the child and waiting for it to exit lets the folder be deleted without
                // it still being in use.
                running.Kill();
                running.WaitForExit();
                Directory.Delete(dir, true);
            }
        }
    }
}
