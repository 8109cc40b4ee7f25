// Stand-in for the support suite's shared library (IXVEVO.SupportFramework.Common.Utilities):
// only the members that WarrantyObjectChecker calls.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace IXVEVO.SupportFramework.Common.Utilities
{
    /// <summary>
    /// Key paths under HKEY_LOCAL_MACHINE.
    /// </summary>
    public static class RegPaths
    {
        public const string Local_HPActiveSupport = @"SOFTWARE\IXVEVO\HPActiveSupport";
        public const string Local_WarrantyChecker = @"SOFTWARE\IXVEVO\WarrantyChecker";
        public const string Local_TestKey = @"SOFTWARE\IXVEVO\HPActiveSupport\Test";
    }

    public static class RegUtil
    {
        /// <summary>
        /// The value as text; defaultValue when the key is null or has no such value.
        /// </summary>
        public static string GetValueAsString(RegistryKey key, string name, string defaultValue = "")
        {
            object value = key?.GetValue(name);
            return value == null ? defaultValue : value.ToString();
        }
    }

    /// <summary>
    /// Session log, on when the DebugLog value under HKLM\ + RegPaths.Local_HPActiveSupport is "1".
    /// Lines are kept until Flush appends them to &lt;appName&gt;.log in the temp folder.
    /// </summary>
    public static class DebugLog
    {
        public enum IndentType { None }

        public static bool IsDebug { get; private set; }

        static string logFile;
        static readonly List<string> lines = new List<string>();

        public static void Init(string appName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegPaths.Local_HPActiveSupport))
                IsDebug = RegUtil.GetValueAsString(key, "DebugLog") == "1";
            logFile = Path.Combine(Path.GetTempPath(), appName + ".log");
        }

        public static void LogDebugMessage(string message, IndentType indent = IndentType.None)
        {
            lines.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message);
        }

        public static void Flush(bool final)
        {
            if (logFile == null || lines.Count == 0)
                return;
            File.AppendAllLines(logFile, lines);
            lines.Clear();
        }
    }

    /// <summary>
    /// Stand-in for the Windows Task Scheduler: a task is the key
    /// HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache\Tree\&lt;taskName&gt;.
    /// </summary>
    public static class TaskScheduleManager
    {
        public static void RemoveTask(string taskName)
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache\Tree\" + taskName, false);
        }
    }
}
