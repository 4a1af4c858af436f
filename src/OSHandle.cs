/*
 * Wraps operating-system queries for the agent: it maps Environment.OSVersion.Platform to OSType,
 * detects another running instance of a program, lists adapter MAC addresses and runs scripts
 * synchronously. ProgramExsit calls GetOSVersion to decide whether to also scan /proc for
 * Mono-hosted processes. Both script runners go through RunAndWait, which blocks the caller until
 * the child exits. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;

namespace eventlogsrv_common
{
    /// <summary>
    /// 操作系统相关操作：系统类型、进程检查、网卡 MAC、运行脚本
    /// </summary>
    public static class OSHandle
    {
        /// <summary>
        /// 获取操作系统类型
        /// </summary>
        public static OSType GetOSVersion()
        {
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Unix:
                case PlatformID.MacOSX:
                    return OSType.Unix;
                case PlatformID.Win32NT:
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                case PlatformID.WinCE:
                    return OSType.Windows;
                // Any other PlatformID, such as Xbox, gives Unknown, so ProgramExsit then skips
                // the /proc scan.
                default:
                    return OSType.Unknown;
            }
        }

        /// <summary>
        /// 除本进程外，是否已有同名进程在运行
        /// </summary>
        /// <param name="name">程序名，可带 .exe</param>
        public static bool ProgramExsit(string name)
        {
            // GetProcessesByName matches names without the extension, so ".exe" is stripped in any
            // letter case. For example, "eventlog_win.exe" becomes "eventlog_win", and the /proc
            // check appends ".exe" again when it compares arguments.
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - 4);
            }
            // The current id lets a lone running instance avoid counting itself.
            int nCurrentId = Process.GetCurrentProcess().Id;
            foreach (Process process in Process.GetProcessesByName(name))
            {
                if (process.Id != nCurrentId)
                {
                    return true;
                }
            }
            if (GetOSVersion() == OSType.Unix)
            {
                // Mono 下其它进程的进程名是 mono-sgen，程序名只在命令行里
                foreach (string strProcDir in Directory.GetDirectories("/proc"))
                {
                    int nId;
                    // Only numeric /proc entries are processes; entries such as "self" or
                    // "cpuinfo" fail TryParse and are skipped, as is this process's own directory.
                    if (!int.TryParse(Path.GetFileName(strProcDir), out nId) || nId == nCurrentId)
                    {
                        continue;
                    }
                    try
                    {
                        // cmdline holds arguments separated by NUL. A trailing NUL only adds an
                        // empty last element, and an empty cmdline gives an empty args[0], which
                        // cannot start with "mono".
                        string[] args = File.ReadAllText(Path.Combine(strProcDir, "cmdline")).Split('\0');
                        // Both tests must hold: the interpreter's file name starts with "mono" and
                        // some argument's file name equals name + ".exe", compared
                        // case-sensitively. For example,
                        // "/usr/bin/mono-sgen\0/opt/app/eventlog_win.exe\0" matches the name
                        // "eventlog_win".
                        if (Path.GetFileName(args[0]).StartsWith("mono") && Array.Exists(args, arg => Path.GetFileName(arg) == name + ".exe"))
                        {
                            return true;
                        }
                    }
                    catch (IOException)
                    {
                        // 进程已退出
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 获取网卡名与 MAC 地址（不含回环网卡；开关打开时也不含虚拟网卡）
        /// </summary>
        /// <param name="strErrorOutput">错误信息</param>
        /// <param name="bSwitchVituralFilter">是否过滤虚拟网卡</param>
        public static Dictionary<string, string> GetNoVirtualMac(out string strErrorOutput, bool bSwitchVituralFilter)
        {
            strErrorOutput = string.Empty;
            Dictionary<string, string> dctMac = new Dictionary<string, string>();
            // These lowercase substrings are tested against the lowercased name plus description,
            // and any single hit marks the adapter as virtual, for example "docker0" or "VMware
            // Virtual Ethernet Adapter".
            string[] virtualMarks = { "virtual", "vmware", "vbox", "hyper-v", "docker", "veth", "virbr" };
            try
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        continue;
                    }
                    // PhysicalAddress.ToString gives uppercase hex with no separators. Adapters
                    // that have no hardware address give an empty string and are left out.
                    string strMac = adapter.GetPhysicalAddress().ToString();
                    if (string.IsNullOrEmpty(strMac))
                    {
                        continue;
                    }
                    if (bSwitchVituralFilter)
                    {
                        string strName = (adapter.Name + " " + adapter.Description).ToLower();
                        if (Array.Exists(virtualMarks, mark => strName.Contains(mark)))
                        {
                            continue;
                        }
                    }
                    // Entries are keyed by adapter name, so a repeated name keeps the last MAC.
                    dctMac[adapter.Name] = strMac;
                }
            }
            catch (Exception e)
            {
                // On an exception, the adapters gathered so far are still returned alongside the
                // error text, so an empty strErrorOutput is the only sign that the scan finished.
                strErrorOutput = "Message:" + e.Message + "\nStack:" + e.StackTrace;
            }
            return dctMac;
        }

        /// <summary>
        /// 用 bash 运行脚本并等待结束
        /// </summary>
        public static void RunShellFile(string path)
        {
            // The quotes let a path with spaces reach bash as one argument.
            RunAndWait("bash", "\"" + path + "\"");
        }

        /// <summary>
        /// 用 cmd.exe 运行批处理并等待结束
        /// </summary>
        public static void RunBatFile(string path, string args)
        {
            // cmd /c strips one outer pair of quotes, so the whole command is wrapped once more.
            // For example, path C:\a b\x.bat with args "1" gives /c ""C:\a b\x.bat" 1", and cmd
            // runs "C:\a b\x.bat" 1.
            RunAndWait("cmd.exe", "/c \"\"" + path + "\" " + args + "\"");
        }

        private static void RunAndWait(string fileName, string arguments)
        {
            Process proc = new Process();
            proc.StartInfo.FileName = fileName;
            proc.StartInfo.Arguments = arguments;
            // The file is started directly rather than through the shell, and CreateNoWindow hides
            // any console window. Output is not redirected, so the child writes to this process's
            // console.
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.CreateNoWindow = true;
            proc.Start();
            // This waits with no timeout until the script ends, and Close then frees the Process
            // resources; the exit code is not read here.
            proc.WaitForExit();
            proc.Close();
        }
    }
}
