/*
 * Writes timestamped lines to a daily file in a log folder beside the application folder, and
 * records its own failures in a separate exception file. The static constructor sets the folder,
 * the "eventlog_win" prefix and the retention days from Config, and it deletes the exception file
 * left by the previous run. Every write call first switches to a new file name when the calendar
 * date has changed, then deletes old prefixed files, then formats the line and appends it under a
 * shared lock. An error in any of these steps is caught and appended to the exception file instead
 * of reaching the caller.
 */
using System;
using System.IO;

namespace eventlogsrv_common
{
    public static class Log
    {
        /// <summary>
        /// Member names go into each line through ToString, as in "[yyyy-MM-dd HH:mm:ss | ERROR] :
        /// text", so renaming a member changes the log text.
        /// </summary>
        public enum LogLevel
        {
            INFO = 0,
            WARN,
            ERROR
        }

        #region member
        private static string m_strAppName { get; set; }
        private static int m_nLogDeleteDays { get; set; }
        private static string m_strLogName { get; set; }
        /// <summary>
        /// Only the date part of this value is compared, so the file name changes once per calendar
        /// day, not once every 24 hours.
        /// </summary>
        private static DateTime m_dtLastTime { get; set; }
        private static string m_strLogPath { get; set; }
        /// <summary>
        /// One lock serves both the daily log and the exception file, so writes to either from
        /// different threads are serialized; rotation and cleanup run outside it.
        /// </summary>
        static object g_WriteLock = new object();
        private static string m_exceptionFile { get; set; }
        #endregion

        #region public methods
        /// <summary>
        /// Runs once, on the first use of Log, so its folder check happens before any write.
        /// </summary>
        static Log()
        {
            string strBaseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Built by concatenation, so it relies on BaseDirectory ending in a directory
            // separator; the result points to a log folder beside the application folder.
            m_exceptionFile = strBaseDir + "../log/eventlog_win_Exception.log";
            // Deleting it here means the exception file holds only failures from the current
            // process.
            if (File.Exists(m_exceptionFile))
                File.Delete(m_exceptionFile);
            string logPath = strBaseDir + "../log";
            if (!System.IO.Directory.Exists(logPath))
            {
                System.IO.Directory.CreateDirectory(logPath);
                // If the folder still cannot be found, the path, prefix and retention stay unset;
                // each later write then throws inside its try blocks, and those errors go to the
                // exception file, whose folder is also missing, so they are dropped as
                // IOExceptions.
                if (!System.IO.Directory.Exists(logPath))
                    return;
            }
            m_strLogPath = logPath;
            m_strAppName = "eventlog_win";
            // Retention in days for DeleteLogFile is read once, so a later change to
            // Config.log_delete_delay has no effect.
            m_nLogDeleteDays = Config.log_delete_delay;
        }

        #region WriteError
        public static void WriteErr(string format, params string[] args)
        {
            // Rotation check must come first so the entry lands in today's file; on the first call
            // m_dtLastTime is DateTime.MinValue, so a name is always set.
            CheckLogFileInfo();
            DeleteLogFile();
            try
            {
                // A format string that references more arguments than were given throws
                // FormatException here; the entry is lost and the error goes to the exception
                // file.
                string strInfo = string.Format(format, args);
                string content = string.Format("[{0} | {1}] : {2}",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), LogLevel.ERROR.ToString(), strInfo);
                lock (g_WriteLock)
                {
                    // Append creates the file when it is missing, which is how each day's file
                    // comes into being; FileShare.Read lets other processes read the log while it
                    // is open.
                    using (FileStream stream = new FileStream(m_strLogName, FileMode.Append, FileAccess.Write, FileShare.Read))
                    {
                        using (StreamWriter writer = new StreamWriter(stream))
                        {
                            writer.WriteLine(content);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionWrite(ex.StackTrace, ex.Message);
            }
        }
        #endregion

        #region WriteLog
        public static void WriteLog(string format, params string[] args)
        {
            CheckLogFileInfo();
            DeleteLogFile();
            try
            {
                string strInfo = string.Format(format, args);
                string content = string.Format("[{0} | {1}] : {2}",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), LogLevel.INFO.ToString(), strInfo);
                lock (g_WriteLock)
                {
                    // writer.Close flushes the line and also closes the underlying stream.
                    FileStream stream = new FileStream(m_strLogName, FileMode.Append);
                    StreamWriter writer = new StreamWriter(stream);
                    writer.WriteLine(content);
                    writer.Close();
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                ExceptionWrite(ex.StackTrace, ex.Message);
            }
        }
        /// <summary>
        /// Takes the same steps as the params overload; non-string arguments, such as an int count,
        /// bind to these fixed-arity overloads because the params overload accepts only strings.
        /// </summary>
        public static void WriteLog(string format, object obj1)
        {
            CheckLogFileInfo();
            DeleteLogFile();
            try
            {
                string strInfo = string.Format(format, obj1);
                string content = string.Format("[{0} | {1}] : {2}",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), LogLevel.INFO.ToString(), strInfo);
                lock (g_WriteLock)
                {
                    FileStream stream = new FileStream(m_strLogName, FileMode.Append);
                    StreamWriter writer = new StreamWriter(stream);
                    writer.WriteLine(content);
                    writer.Close();
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                ExceptionWrite(ex.StackTrace, ex.Message);
            }
        }
        public static void WriteLog(string format, object obj1, object obj2)
        {
            CheckLogFileInfo();
            DeleteLogFile();
            try
            {
                string strInfo = string.Format(format, obj1, obj2);
                string content = string.Format("[{0} | {1}] : {2}",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), LogLevel.INFO.ToString(), strInfo);
                lock (g_WriteLock)
                {
                    FileStream stream = new FileStream(m_strLogName, FileMode.Append);
                    StreamWriter writer = new StreamWriter(stream);
                    writer.WriteLine(content);
                    writer.Close();
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                ExceptionWrite(ex.StackTrace, ex.Message);
            }
        }
        public static void WriteLog(string format, object obj1, object obj2, object obj3)
        {
            CheckLogFileInfo();
            DeleteLogFile();
            try
            {
                string strInfo = string.Format(format, obj1, obj2, obj3);
                string content = string.Format("[{0} | {1}] : {2}",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), LogLevel.INFO.ToString(), strInfo);
                lock (g_WriteLock)
                {
                    FileStream stream = new FileStream(m_strLogName, FileMode.Append);
                    StreamWriter writer = new StreamWriter(stream);
                    writer.WriteLine(content);
                    writer.Close();
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                ExceptionWrite(ex.StackTrace, ex.Message);
            }
        }
        public static void WriteLog(string format, object obj1, object obj2, object obj3, object obj4)
        {
            CheckLogFileInfo();
            DeleteLogFile();
            try
            {
                string strInfo = string.Format(format, obj1, obj2, obj3, obj4);
                string content = string.Format("[{0} | {1}] : {2}",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), LogLevel.INFO.ToString(), strInfo);
                lock (g_WriteLock)
                {
                    FileStream stream = new FileStream(m_strLogName, FileMode.Append);
                    StreamWriter writer = new StreamWriter(stream);
                    writer.WriteLine(content);
                    writer.Close();
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                ExceptionWrite(ex.StackTrace, ex.Message);
            }
        }
        public static void WriteLog(string format, object obj1, object obj2, object obj3, object obj4, object obj5)
        {
            CheckLogFileInfo();
            DeleteLogFile();
            try
            {
                string strInfo = string.Format(format, obj1, obj2, obj3, obj4, obj5);
                string content = string.Format("[{0} | {1}] : {2}",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), LogLevel.INFO.ToString(), strInfo);
                lock (g_WriteLock)
                {
                    FileStream stream = new FileStream(m_strLogName, FileMode.Append);
                    StreamWriter writer = new StreamWriter(stream);
                    writer.WriteLine(content);
                    writer.Close();
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                ExceptionWrite(ex.StackTrace, ex.Message);
            }
        }
        public static void WriteLog(string format, object obj1, object obj2, object obj3, object obj4, object obj5, object obj6)
        {
            CheckLogFileInfo();
            DeleteLogFile();
            try
            {
                string strInfo = string.Format(format, obj1, obj2, obj3, obj4, obj5, obj6);
                string content = string.Format("[{0} | {1}] : {2}",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), LogLevel.INFO.ToString(), strInfo);
                lock (g_WriteLock)
                {
                    FileStream stream = new FileStream(m_strLogName, FileMode.Append);
                    StreamWriter writer = new StreamWriter(stream);
                    writer.WriteLine(content);
                    writer.Close();
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                ExceptionWrite(ex.StackTrace, ex.Message);
            }
        }
        #endregion
        #endregion

        #region private methods

        /// <summary>
        /// Runs before every write, so the log folder is listed once per logged line. Matching uses
        /// the "eventlog_win_" prefix, which the exception file's name shares, so that file is
        /// removed too once it is old enough.
        /// </summary>
        private static void DeleteLogFile()
        {
            try
            {
                DirectoryInfo info = new DirectoryInfo(m_strLogPath);
                DateTime now = DateTime.Now;
                foreach (FileInfo file in info.GetFiles())
                {
                    // Days counts whole days of age by creation time. With a retention of 7, a
                    // file created 7 days 2 hours ago gives 7 and is deleted, while one created 6
                    // days 23 hours ago gives 6 and stays. A retention of 0 or less matches every
                    // prefixed file, including the current one.
                    if ((((now - file.CreationTime).Days >= m_nLogDeleteDays) && file.Name.StartsWith(m_strAppName + "_")))
                    {
                        File.Delete(Path.Combine(m_strLogPath, file.ToString()));
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionWrite(ex.StackTrace, ex.Message);
            }
        }

        /// <summary>
        /// The file name is taken from the clock at call time, not from newTime; the two come from
        /// the same DateTime.Now in practice. The name is set before the date, so a thread that
        /// sees the new date also finds the new name.
        /// </summary>
        private static void SetLogFileInfo(DateTime newTime)
        {
            string today = DateTime.Now.ToString("yyyyMMdd");
            m_strLogName = Path.Combine(m_strLogPath, m_strAppName + "_" + today + ".log");
            m_dtLastTime = newTime;
        }

        /// <summary>
        /// Returns true when it switched to a new file name.
        /// </summary>
        private static bool CheckLogFileInfo()
        {
            try
            {
                DateTime now = DateTime.Now;
                // For example, a last change at 23:59 on one day and a call at 00:01 the next give
                // an interval of 1 and a new file; a clock set back to an earlier date gives a
                // negative interval and keeps the current name.
                int intervalDays = (now.Date - m_dtLastTime.Date).Days;
                if (intervalDays > 0)
                {
                    SetLogFileInfo(now);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                ExceptionWrite(ex.StackTrace, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Guarded by the write lock; an IO error here (the log folder gone, say) drops the entry
        /// and does not reach whoever logged.
        /// </summary>
        public static void ExceptionWrite(string stacktrace, string errmessage)
        {
            // The text is "stack:message" plus a newline, and WriteLine adds another, so entries
            // are separated by a blank line; a null stack trace formats as empty.
            string exceptionmessage = string.Format("{0}:{1}", stacktrace, errmessage);
            ExceptionWrite(exceptionmessage + "\n");
        }

        /// <summary>
        /// Only IOException is swallowed; other failures from File.Open, such as
        /// UnauthorizedAccessException, propagate to the caller, which is often a catch block in a
        /// write method.
        /// </summary>
        public static void ExceptionWrite(string errmessage)
        {
            lock (g_WriteLock)
            {
                try
                {
                    FileStream stream = File.Open(m_exceptionFile, FileMode.Append);
                    StreamWriter writer = new StreamWriter(stream);
                    writer.WriteLine(errmessage);
                    writer.Close();
                    stream.Close();
                }
                catch (IOException)
                {
                }
            }
        }

        #endregion
    }

}
