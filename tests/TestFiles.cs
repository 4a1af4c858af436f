/*
 * Shared test helpers: paths under the folder above the test output directory, reading files the
 * program may still hold open, and starting the program as a mono process or by calling its Main
 * directly. LogLength and LogSince work as a pair: take today's log length before an action, then
 * read only what was appended after it. Parallel test runs are turned off because the tests share
 * files and static configuration.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace eventlogsrv_common.Tests
{
    // 测试用的文件位置：程序目录即测试输出目录，其上一级放 config、log、eventlog
    static class TestFiles
    {
        public static string Root
        {
            // One level above the base directory, e.g. ".../bin/Debug/" resolves to ".../bin".
            get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..")); }
        }

        public static string TodayLog
        {
            get { return Path.Combine(Root, "log", "eventlog_win_" + DateTime.Now.ToString("yyyyMMdd") + ".log"); }
        }

        public static string ReadShared(string path)
        {
            if (!File.Exists(path))
            {
                return "";
            }
            // Sharing ReadWrite and Delete lets the read succeed while the program keeps the log
            // open for writing.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public static string NewTempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // 像用户那样用 mono 启动程序；workDir 是当前目录
        public static Process StartProgram(string workDir)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eventlog_win.exe") + "\"");
            info.WorkingDirectory = workDir;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        // 像程序启动那样调用 Program.Main
        public static void RunMain()
        {
            // Main is non-public and static, so it is found through reflection and called with an
            // empty argument array.
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
        }

        // 今天日志现有的长度，作为 LogSince 的起点
        public static int LogLength()
        {
            return ReadShared(TodayLog).Length;
        }

        // 从 start 起写入今天日志的内容
        public static string LogSince(int start)
        {
            string text = ReadShared(TodayLog);
            // A start at or past the current length, e.g. after the day's file changed, gives an
            // empty string rather than an exception.
            return text.Length > start ? text.Substring(start) : "";
        }
    }
}
