/*
 * Runs the built program's install job through Machine on an eligible HP machine whose checker is
 * marked as not installed, and expects the checker to be started with /Install unless the product
 * line and country rule it out.
 */
using Xunit;

namespace WarrantyObjectChecker.Tests
{
    public class InstallTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void EligibleMachineWithoutTheCheckerInstallsIt(bool pcKey)
        {
            using (Machine m = Machine.EligibleHP())
            {
                m.Set(Machine.WarrantyChecker, "install", null);
                // With the Devices key gone, the same KV code is given only through the WMI
                // SystemFamily value.
                if (!pcKey)
                {
                    m.Remove(Machine.PC);
                    m.Set(@"SOFTWARE\WMI\MS_SystemInformation", "SystemFamily", "KV");
                }
                m.Run("install");
                Assert.Contains("/Install", m.CheckerLog);
            }
        }

        [Fact]
        public void IneligibleProductLineAndCountryInstallNothing()
        {
            using (Machine m = Machine.EligibleHP())
            {
                m.Set(Machine.WarrantyChecker, "install", null);
                m.Set(Machine.PC, "ProductLineCode", "ZZ");
                m.Lang = "zh_CN.UTF-8";
                m.Run("install");
                // CheckerLog is null when the checker never started, hence the empty string.
                Assert.DoesNotContain("/Install", m.CheckerLog ?? "");
            }
        }
    }
}
