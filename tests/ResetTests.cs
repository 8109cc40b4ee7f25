using Xunit;

namespace WarrantyObjectChecker.Tests
{
    /// <summary>
    /// The reset rules of ApplyCommonPatches, through the built program on the eligible HP machine.
    /// </summary>
    public class ResetTests
    {
        const string Device = Machine.PC + @"\PRN555";

        [Fact]
        public void UserHitAltF4TerminationKeepsItsCode()
        {
            using (Machine m = Machine.EligibleHP())
            {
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
    }
}
