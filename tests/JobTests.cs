/*
 * Each test builds the eligible HP machine, changes a few registry values, runs the program
 * through start.sh and then reads what the checker stub logged, the program's debug log or the
 * registry. The usage report query is the one case called in-process, on registry keys made under
 * the current user.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace WarrantyObjectChecker.Tests
{
    /// <summary>
    /// One test a job of the program (the install job's are in InstallTests).
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void WithoutAnInstallArgumentNothingHappens()
        {
            using (Machine m = Machine.EligibleHP())
            {
                m.Set(Machine.HPActiveSupport, "DebugLog", "1");
                // The snapshot holds every key's values file, so any key or value written by the
                // two runs below makes the final comparison fail.
                string before = m.Snapshot();
                m.Run();
                m.Run("update");
                // Neither a run without arguments nor one with "update" may start the checker or
                // write a debug log, even though DebugLog is switched on.
                Assert.Null(m.CheckerLog);
                Assert.Null(m.DebugLog);
                Assert.Equal(before, m.Snapshot());
            }
        }

        [Fact]
        public void TerminatedPCIsResurrectedAndReinstalled()
        {
            using (Machine m = Machine.EligibleHP())
            {
                // Ten days after termination, the install run is expected to set resurrectionCode
                // and ResurrectionCount, drop the checker's Version value and start the checker
                // with /Install.
                m.Set(Machine.PC, "terminated", "true", "terminationReason", "Unknown category", "terminationDate", Machine.Date(-10));
                m.Run("install");
                Assert.Equal("Un2", m.Get(Machine.PC, "resurrectionCode"));
                Assert.Equal("1", m.Get(Machine.PC, "ResurrectionCount"));
                Assert.Null(m.Get(Machine.WarrantyChecker, "Version"));
                Assert.Contains("/Install", m.CheckerLog);
            }
        }

        [Theory]
        [InlineData(365, true)]
        [InlineData(30, false)]
        public void CheckerIsReactivatedInsideItsWindow(int wedDays, bool started)
        {
            using (Machine m = Machine.EligibleHP())
            {
                m.Lang = "ja_JP.UTF-8";
                m.Set(Machine.PC, "ScheduledTask", "Reminder60BeforeEDTask", "LastDialogVersion", "6.2.0.11");
                // The warranty started a year ago; with WED 365 days ahead the checker must be
                // started, with WED 30 days ahead it must not.
                m.Set(Machine.Warranty, "WSD", Machine.WarrantyDate(-365), "WED", Machine.WarrantyDate(wedDays));
                m.Run("install");
                // A start without arguments logs a bare newline, which CheckerRuns turns into one
                // empty string; no start leaves no log and an empty array.
                Assert.Equal(started ? new[] { "" } : new string[0], m.CheckerRuns);
            }
        }

        [Fact]
        public void DeviceScanIsStarted()
        {
            using (Machine m = Machine.EligibleHP())
            {
                m.Run("install");
                // The checker is already marked installed here, so the device scan is the only
                // start expected.
                Assert.Equal(new[] { "/DeviceScanR6" }, m.CheckerRuns);
            }
        }

        [Fact]
        public void UsageReportQueryOfThePC()
        {
            // A fresh GUID keeps each run's keys apart, and the finally block removes the whole
            // tree.
            string root = @"Software\WarrantyObjectChecker.Tests\" + Guid.NewGuid().ToString("N");
            try
            {
                CommonVariable.WarrantyCheckerRegKey = Registry.CurrentUser.CreateSubKey(root + @"\WarrantyChecker");
                CommonVariable.WarrantyCheckerRegKey.SetValue("Install", "True");
                CommonVariable.HPActiveSupportRegKey = Registry.CurrentUser.CreateSubKey(root + @"\HPActiveSupport");
                using (RegistryKey warranty = CommonVariable.HPActiveSupportRegKey.CreateSubKey(@"HPSF\Warranty"))
                {
                    warranty.SetValue("WSD", "20260101");
                    warranty.SetValue("WED", "20290101");
                }
                RegistryKey pc = CommonVariable.HPActiveSupportRegKey.CreateSubKey("Devices");
                pc.SetValue("EOSDate2", "2030-01-01");
                pc.SetValue("TerminationReason", "Unknown category");
                pc.SetValue("ScheduledTask", "FutureCampaignTask");
                CommonVariable.pl = "KV";

                // GetQueryByDevice is private and static, so it is reached by reflection with the
                // device key and an empty string.
                string query = (string)typeof(IISReport).GetMethod("GetQueryByDevice", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { pc, "" });

                // Install "True" becomes Install=1, and the space in the termination reason is
                // encoded as a plus sign.
                Assert.Equal("&Install=1&PL=KV&wsd=20260101&Wed=20290101&Eos=2030-01-01&Sc=FutureCampaignTask&Tr=Unknown+category", query);
            }
            finally
            {
                // Passing false means a missing tree throws nothing.
                Registry.CurrentUser.DeleteSubKeyTree(root, false);
            }
        }

        [Theory]
        [InlineData("1")]
        [InlineData(null)]
        public void DebugLogCoversTheSessionWhenSwitchedOn(string debugLog)
        {
            using (Machine m = Machine.EligibleHP())
            {
                m.Set(Machine.HPActiveSupport, "DebugLog", debugLog);
                m.Run("install");
                if (debugLog == null)
                {
                    Assert.Null(m.DebugLog);
                    return;
                }
                // Empty entries are dropped so that First and Last are the session's begin and end
                // lines.
                string[] lines = m.DebugLog.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Contains("============Begin  v", lines.First());
                Assert.Contains("============End Session============", lines.Last());
            }
        }

        [Fact]
        public void LocaleWithoutACountryStartsNothing()
        {
            using (Machine m = Machine.EligibleHP())
            {
                // The "C" locale has no country part, so both country codes fall back to WW and
                // the checker is not installed.
                m.Lang = "C";
                m.Set(Machine.WarrantyChecker, "install", "False");
                m.Set(Machine.HPActiveSupport, "DebugLog", "1");
                m.Run("install");
                Assert.Null(m.CheckerLog);
                Assert.Contains("countryCode=WW; userCountryCode=WW", m.DebugLog);
            }
        }
    }
}
