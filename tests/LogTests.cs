/*
 * Tests of Log: the line format in the daily log, the exception log, behaviour when the log folder
 * is gone and age-based cleanup of old files. Both tests use the real log folder under
 * TestFiles.Root, so they see lines from other tests and mark their start by length.
 */
using System;
using System.IO;
using Xunit;

namespace eventlogsrv_common.Tests
{
    public class LogTests
    {
        [Fact]
        public void LinesLandInTodaysFileWithTimeAndLevel()
        {
            int start = TestFiles.LogLength();
            Log.WriteLog("info {0} {1}", 1, "two");
            Log.WriteErr("error {0}", "three");
            Log.ExceptionWrite("at Somewhere()", "went wrong");

            string log = TestFiles.LogSince(start);
            // (?m) makes ^ and $ match at each line, and \r? allows Windows line endings. Lines
            // take the form "[yyyy-MM-dd HH:mm:ss | LEVEL] : text", with the {0}-style arguments
            // filled in.
            Assert.Matches(@"(?m)^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \| INFO\] : info 1 two\r?$", log);
            Assert.Matches(@"(?m)^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \| ERROR\] : error three\r?$", log);
            // ExceptionWrite joins its two arguments with ':' in the separate exception log.
            Assert.Contains("at Somewhere():went wrong", TestFiles.ReadShared(Path.Combine(TestFiles.Root, "log", "eventlog_win_Exception.log")));

            // 日志目录不在时，日志写不下，但不会把异常抛给写日志的代码
            string dir = Path.Combine(TestFiles.Root, "log");
            // No assertion follows, so the test passes only if these writes throw nothing.
            Directory.Move(dir, dir + ".moved");
            try
            {
                Log.WriteLog("lost {0}", 1);
                Log.WriteErr("lost");
            }
            finally
            {
                // The folder is restored in finally so that later tests still find it.
                Directory.Move(dir + ".moved", dir);
            }
        }

        [Fact]
        public void FilesOlderThanTheDelayAreDeletedAndForeignFilesKept()
        {
            string old = Path.Combine(TestFiles.Root, "log", "eventlog_win_20000101.log");
            string foreign = Path.Combine(TestFiles.Root, "log", "other_20000101.log");
            string recent = Path.Combine(TestFiles.Root, "log", "eventlog_win_20000102.log");
            // 在新检出中 Log 可能还没建过日志目录
            Directory.CreateDirectory(Path.Combine(TestFiles.Root, "log"));
            foreach (string path in new[] { old, foreign, recent })
            {
                File.WriteAllText(path, "x");
            }
            // The ages straddle the delay: one day past it for old and foreign, one day inside it
            // for recent. With a 7-day delay, for example, that is 8 days against 6.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-Config.log_delete_delay - 1));
            File.SetLastWriteTime(foreign, DateTime.Now.AddDays(-Config.log_delete_delay - 1));
            File.SetLastWriteTime(recent, DateTime.Now.AddDays(-Config.log_delete_delay + 1));
            try
            {
                // Writing any line runs the cleanup; the file without the eventlog_win_ prefix
                // must survive despite its age.
                Log.WriteLog("clean up");

                Assert.False(File.Exists(old));
                Assert.True(File.Exists(foreign));
                Assert.True(File.Exists(recent));
            }
            finally
            {
                // old is already gone, so only the other two are removed.
                File.Delete(foreign);
                File.Delete(recent);
            }
        }
    }
}
