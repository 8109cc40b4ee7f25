using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace WarrantyObjectChecker.Tests
{
    /// <summary>
    /// A registry folder (MONO_REGISTRY_PATH) and a temp folder (TMPDIR) of a test's own, and runs of
    /// the built program through start.sh, as the README starts it.
    /// </summary>
    sealed class Machine : IDisposable
    {
        internal const string HPActiveSupport = @"SOFTWARE\IXVEVO\HPActiveSupport";
        internal const string PC = HPActiveSupport + @"\Devices";
        internal const string HPSF = HPActiveSupport + @"\HPSF";
        internal const string Warranty = HPSF + @"\Warranty";
        internal const string WarrantyChecker = @"SOFTWARE\IXVEVO\WarrantyChecker";
        internal const string PCTask = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache\Tree\WarrantyChecker_CND1234";

        readonly string root = Path.Combine(Path.GetTempPath(), "woc-" + Guid.NewGuid().ToString("N"));
        string RegistryPath => Path.Combine(root, "registry");
        internal string TempPath => Path.Combine(root, "tmp");
        internal string Lang = "en_US.UTF-8";

        internal Machine()
        {
            Directory.CreateDirectory(TempPath);
            Directory.CreateDirectory(RegistryPath);
        }

        /// <summary>
        /// The eligible HP machine that the job tests start from.
        /// </summary>
        internal static Machine EligibleHP()
        {
            Machine m = new Machine();
            m.Set(HPActiveSupport, "Version", "9.1.0.0");
            m.Set(PC, "ProductLineCode", "KV", "SerialNumber", "CND1234", "ScheduledTask", "FutureCampaignTask");
            m.Set(HPSF, "NotifyServiceOffers", "1");
            m.Set(WarrantyChecker, "Version", "6.22.0.0", "install", "True");
            m.Set(@"SOFTWARE\WMI\Win32_ComputerSystem", "Manufacturer", "HP");
            m.Set(PCTask);
            return m;
        }

        /// <summary>
        /// Today plus days, as the registry's ISO dates and as the warranty key's yyyyMMdd dates.
        /// </summary>
        internal static string Date(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");
        internal static string WarrantyDate(int days) => DateTime.Today.AddDays(days).ToString("yyyyMMdd");

        string ValuesFile(string key) => Path.Combine(RegistryPath, "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");

        /// <summary>
        /// Makes the key under HKLM and sets string values, given as name, value pairs; a null value
        /// removes the name.
        /// </summary>
        internal void Set(string key, params string[] namesAndValues)
        {
            string file = ValuesFile(key);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            XElement values = File.Exists(file) ? XElement.Load(file) : new XElement("values");
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                values.Elements("value").Where(v => (string)v.Attribute("name") == namesAndValues[i]).Remove();
                if (namesAndValues[i + 1] != null)
                    values.Add(new XElement("value", new XAttribute("name", namesAndValues[i]), new XAttribute("type", "string"), namesAndValues[i + 1]));
            }
            values.Save(file);
        }

        /// <summary>
        /// A value under HKLM as text; null when the key or the value is missing.
        /// </summary>
        internal string Get(string key, string name)
        {
            string file = ValuesFile(key);
            if (!File.Exists(file))
                return null;
            return XElement.Load(file).Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
        }

        /// <summary>
        /// Every key's values, to tell whether a run changed the registry.
        /// </summary>
        internal string Snapshot() => string.Join("\n", Directory.GetFiles(RegistryPath, "*", SearchOption.AllDirectories).OrderBy(f => f).Select(f => f + File.ReadAllText(f)));

        internal bool HasKey(string key) => Directory.Exists(Path.GetDirectoryName(ValuesFile(key)));
        internal void Remove(string key) => Directory.Delete(Path.GetDirectoryName(ValuesFile(key)), true);

        internal string CheckerLog => ReadTemp("HPWarrantyChecker.log");
        /// <summary>
        /// The arguments of each checker start, in the order of the log.
        /// </summary>
        internal string[] CheckerRuns => (CheckerLog ?? "").Split('\n').Reverse().Skip(1).Reverse().ToArray();
        internal string DebugLog => ReadTemp("WarrantyObjectChecker.log");

        string ReadTemp(string name) => File.Exists(Path.Combine(TempPath, name)) ? File.ReadAllText(Path.Combine(TempPath, name)) : null;

        /// <summary>
        /// Runs start.sh with the arguments and returns when the program and every checker run that
        /// it started (each of them keeps this TMPDIR) have ended.
        /// </summary>
        internal void Run(params string[] args)
        {
            string start = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "start.sh"));
            ProcessStartInfo info = new ProcessStartInfo("bash", "\"" + start + "\" " + string.Join(" ", args)) { UseShellExecute = false };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryPath;
            info.EnvironmentVariables["TMPDIR"] = TempPath;
            info.EnvironmentVariables["LANG"] = Lang;
            info.EnvironmentVariables.Remove("LC_ALL");
            using (Process program = Process.Start(info))
                program.WaitForExit(60000);
            for (int i = 0; i < 100 && Running(); i++)
                Thread.Sleep(100);
        }

        /// <summary>
        /// Whether a process with this TMPDIR is left; grep reads the environments, as Mono warns on
        /// every one that vanishes while it is read.
        /// </summary>
        bool Running()
        {
            ProcessStartInfo info = new ProcessStartInfo("bash", "-c \"grep -qsxzF $0 /proc/[0-9]*/environ\" TMPDIR=" + TempPath) { UseShellExecute = false };
            using (Process grep = Process.Start(info))
            {
                grep.WaitForExit();
                return grep.ExitCode == 0;
            }
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }
    }
}
