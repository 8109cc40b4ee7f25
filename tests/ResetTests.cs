/*
 * Drives the reset rules through install runs on Machine.EligibleHP. Each test sets termination or
 * postpone values on the PC key and sometimes on the device subkey PRN555, which has its own
 * warranty and task keys. Afterwards it reads the resurrectionCode written, checks whether the
 * Version value and task keys survive, and looks at which checker starts were logged. A null
 * expected code means the product was left alone.
 */
using System.Linq;
using Xunit;

namespace WarrantyObjectChecker.Tests
{
    /// <summary>
    /// The reset rules of ApplyCommonPatches, through the built program on the eligible HP machine.
    /// </summary>
    public class ResetTests
    {
        /// <summary>
        /// A device under the PC key. DeviceTask is its key in the task-cache tree that
        /// TaskScheduleManager.RemoveTask deletes.
        /// </summary>
        const string Device = Machine.PC + @"\PRN555";
        const string DeviceTask = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache\Tree\WarrantyChecker_PRN555";

        /// <summary>
        /// Columns are: reason, Optin, ESCount, ResurrectionCount, days to the termination date,
        /// and expected code. For example, HPWSD failure gives Wsd only with Optin 1. Too many
        /// HPWSD calls gives twc at ESCount 21 but not at 5. Unknown category stays untouched at a
        /// count of 10, or when terminated only three days ago.
        /// </summary>
        [Theory]
        [InlineData("Country: JP", null, null, null, -10, "Usp")]
        [InlineData("Country: CN", null, null, null, -10, null)]
        [InlineData("Product line not eligible: ZZ", null, null, null, -10, "Plp")]
        [InlineData("HPWSD failure", "1", null, null, -10, "Wsd")]
        [InlineData("HPWSD failure", "0", null, null, -10, null)]
        [InlineData("Region Code Mismatch", null, null, null, -10, "rgc")]
        [InlineData("Too many HPWSD calls", "1", "21", null, -10, "twc")]
        [InlineData("Too many HPWSD calls", "1", "5", null, -10, null)]
        [InlineData("Unknown category", null, null, "10", -10, null)]
        [InlineData("Unknown category", null, null, null, -3, null)]
        public void TerminatedPC(string reason, string optin, string esCount, string resurrectionCount, int terminationDays, string code)
        {
            using (Machine m = Machine.EligibleHP())
            {
                // Null arguments remove those values, so each row carries only its own fields.
                m.Set(Machine.PC, "terminated", "true", "terminationReason", reason, "terminationDate", Machine.Date(terminationDays), "ESCount", esCount, "ResurrectionCount", resurrectionCount);
                m.Set(Machine.Warranty, "Optin", optin);
                m.Run("install");
                Assert.Equal(code, m.Get(Machine.PC, "resurrectionCode"));
                Assert.Equal(code == null ? "6.22.0.0" : null, m.Get(Machine.WarrantyChecker, "Version"));
            }
        }

        [Fact]
        public void ServiceOffersOptedInResetsThePCAndItsDevice()
        {
            using (Machine m = Machine.EligibleHP())
            {
                m.Set(Machine.PC, "terminated", "true", "terminationReason", "Opt out of service offers", "terminationDate", Machine.Date(-1));
                // The device stores its reason under TerminationReason. The test expects that
                // value removed and Sfn set on both keys.
                m.Set(Device, "terminated", "true", "TerminationReason", "Opt out of service offers");
                m.Run("install");
                Assert.Equal("Sfn", m.Get(Machine.PC, "resurrectionCode"));
                Assert.Equal("Sfn", m.Get(Device, "resurrectionCode"));
                Assert.Null(m.Get(Device, "TerminationReason"));
            }
        }

        /// <summary>
        /// Columns are: postpone reason, days since PostponeDate, Optin, EOSDate2 offset, and
        /// expected code. Region Code Mismatch resets at 13 days but not at 3. Campaign expired
        /// resets with EOSDate2 30 days past.
        /// </summary>
        [Theory]
        [InlineData("Region Code Mismatch", -13, null, null, "rgc")]
        [InlineData("Region Code Mismatch", -3, null, null, null)]
        [InlineData("Campaign expired", -1, null, -30, "dxd")]
        [InlineData("User hit Alt+F4", -10, null, null, "Uha")]
        [InlineData("ES errors after 3 rechecks", -1, "1", null, "ea3")]
        public void PostponedPC(string reason, int postponeDays, string optin, int? eosDays, string code)
        {
            using (Machine m = Machine.EligibleHP())
            {
                m.Set(Machine.PC, "PostponeReason", reason, "PostponeDate", Machine.Date(postponeDays), "EOSDate2", eosDays == null ? null : Machine.Date(eosDays.Value));
                m.Set(Machine.Warranty, "Optin", optin);
                m.Run("install");
                Assert.Equal(code, m.Get(Machine.PC, "resurrectionCode"));
                // Each reset is expected to delete the PC task key. Otherwise the key made by
                // EligibleHP stays.
                Assert.Equal(code == null, m.HasKey(Machine.PCTask));
            }
        }

        [Fact]
        public void EWCampaignResetsThePC()
        {
            using (Machine m = Machine.EligibleHP())
            {
                m.Set(Machine.PC, "LastDialogVersion", "6.13.0.0", "lastCampaign", "1", "LastDialogDate", Machine.Date(-90));
                m.Set(Machine.Warranty, "WED", Machine.WarrantyDate(30));
                m.Run("install");
                Assert.Equal("ewr", m.Get(Machine.PC, "resurrectionCode"));
                Assert.False(m.HasKey(Machine.PCTask));
            }
        }

        [Fact]
        public void CarePackDetectedResetsThePCAndItsPrinter()
        {
            using (Machine m = Machine.EligibleHP())
            {
                // CED is five days past on both the PC and PRN555's own warranty key. Both are
                // expected to get cwr and lose their task keys.
                m.Lang = "en_SG.UTF-8";
                m.Set(Machine.PC, "PostponeReason", "Care pack detected");
                m.Set(Machine.Warranty, "CED", Machine.WarrantyDate(-5));
                m.Set(Device, "ProductLineCode", "2N", "PostponeReason", "Care pack detected", "ScheduledTask", "FutureCampaignTask");
                m.Set(Machine.Warranty + @"\PRN555", "CED", Machine.WarrantyDate(-5));
                m.Set(DeviceTask);
                m.Run("install");
                Assert.Equal("cwr", m.Get(Machine.PC, "resurrectionCode"));
                Assert.Equal("cwr", m.Get(Device, "resurrectionCode"));
                Assert.False(m.HasKey(Machine.PCTask));
                Assert.False(m.HasKey(DeviceTask));
            }
        }

        [Theory]
        [InlineData(null, "msc")]
        [InlineData("false", null)]
        public void MissingScheduledTaskOnAnHPPC(string isHPPC, string code)
        {
            using (Machine m = Machine.EligibleHP())
            {
                // With ScheduledTask removed, a missing IsHPPC value leads to msc and an /Install
                // start. IsHPPC set to false changes nothing.
                m.Set(Machine.PC, "ScheduledTask", null);
                m.Set(Machine.HPActiveSupport + @"\Test", "IsHPPC", isHPPC);
                m.Run("install");
                Assert.Equal(code, m.Get(Machine.PC, "resurrectionCode"));
                Assert.Equal(code != null, (m.CheckerLog ?? "").Contains("/Install"));
            }
        }

        [Theory]
        [InlineData(-90, true)]
        [InlineData(-730, false)]
        public void ObsoleteProductsWithinAYearOfWSDAreReactivated(int wsdDays, bool reactivated)
        {
            using (Machine m = Machine.EligibleHP())
            {
                // A reset is expected to remove IsObsolete, PostponeReason and PostponeDate and
                // add a start with no arguments. A WSD 730 days past keeps them. Runs are sorted,
                // so their order is not checked.
                m.Set(Machine.PC, "PostponeReason", "Product Obsolete", "IsObsolete", "true", "PostponeDate", Machine.Date(-10));
                m.Set(Machine.Warranty, "WSD", Machine.WarrantyDate(wsdDays));
                m.Set(Device, "PostponeReason", "Product Obsolete", "ScheduledTask", "FutureCampaignTask");
                m.Set(Machine.Warranty + @"\PRN555", "WSD", Machine.WarrantyDate(wsdDays));
                m.Set(DeviceTask);
                m.Run("install");
                Assert.Equal(reactivated ? "Obs" : null, m.Get(Machine.PC, "resurrectionCode"));
                Assert.Equal(reactivated ? null : "true", m.Get(Machine.PC, "IsObsolete"));
                Assert.Equal(reactivated ? null : "Product Obsolete", m.Get(Machine.PC, "PostponeReason"));
                Assert.Equal(reactivated ? null : Machine.Date(-10), m.Get(Machine.PC, "PostponeDate"));
                Assert.Equal(reactivated ? new[] { "", "/DeviceScanR6" } : new[] { "/DeviceScanR6" }, m.CheckerRuns.OrderBy(r => r));
                Assert.Equal(reactivated ? "Obs" : null, m.Get(Device, "resurrectionCode"));
                Assert.Equal(reactivated, !m.HasKey(DeviceTask));
            }
        }

        [Fact]
        public void UserHitAltF4TerminationKeepsItsCode()
        {
            using (Machine m = Machine.EligibleHP())
            {
                // Terminated 13 days ago. The test expects Uha and a new /Install start.
                m.Set(Machine.PC, "terminated", "true", "terminationReason", "User hit Alt+F4", "terminationDate", Machine.Date(-13));
                m.Run("install");
                Assert.Equal("Uha", m.Get(Machine.PC, "resurrectionCode"));
                Assert.Contains("/Install", m.CheckerLog);
            }
        }

        [Fact]
        public void ServiceOffersOffResetsEachProductPastItsOwnEOS()
        {
            using (Machine m = Machine.EligibleHP())
            {
                // NotifyServiceOffers is 0, with the PC's EOSDate2 four years ahead and the
                // device's a year past. Only the device is expected to get Nso and a count of 1.
                m.Set(Machine.HPSF, "NotifyServiceOffers", "0");
                m.Set(Machine.PC, "terminated", "true", "terminationReason", "Opt out of service offers", "EOSDate2", Machine.Date(4 * 365));
                m.Set(Device, "terminated", "true", "terminationReason", "Opt out of service offers", "TerminationReason", "Opt out of service offers", "EOSDate2", Machine.Date(-365));
                m.Run("install");
                Assert.Equal("Nso", m.Get(Device, "resurrectionCode"));
                Assert.Equal("1", m.Get(Device, "ResurrectionCount"));
                Assert.Null(m.Get(Machine.PC, "resurrectionCode"));
                Assert.Equal("6.22.0.0", m.Get(Machine.WarrantyChecker, "Version"));
            }
        }

        /// <summary>
        /// Columns are: ShowWarrantyOffers, NotifyServiceOffers, the device's EOSDate2 offset (null
        /// creates no device key), and whether /DeviceScanR6 is expected.
        /// </summary>
        [Theory]
        [InlineData("false", "1", null, false)]
        [InlineData(null, "0", -30, true)]
        [InlineData(null, "0", 365, false)]
        public void DeviceScanConditions(string showWarrantyOffers, string notifyServiceOffers, int? deviceEOSDays, bool scanned)
        {
            using (Machine m = Machine.EligibleHP())
            {
                m.Set(Machine.WarrantyChecker, "ShowWarrantyOffers", showWarrantyOffers);
                m.Set(Machine.HPSF, "NotifyServiceOffers", notifyServiceOffers);
                if (deviceEOSDays != null)
                    m.Set(Device, "EOSDate2", Machine.Date(deviceEOSDays.Value));
                m.Run("install");
                Assert.Equal(scanned, m.CheckerRuns.Contains("/DeviceScanR6"));
            }
        }
    }
}
