/*
 * Calls the country, region and date rules of HPWCUtil, LangCountry and Common directly, with no
 * program run. Where a rule takes the checker version from CommonVariable, the test writes it
 * there before the call.
 */
using System;
using Xunit;

namespace WarrantyObjectChecker.Tests
{
    /// <summary>
    /// The country, region and date rules, called in-process with CommonVariable set directly.
    /// </summary>
    public class RuleTests
    {
        [Theory]
        [InlineData("US", "1.0.0.0", true)]
        [InlineData("TR", "9.0.0.0", false)]
        [InlineData("CH", "5.4.9.0", false)]
        [InlineData("CH", "5.5.0.0", true)]
        [InlineData("XX", "9.0.0.0", false)]
        [InlineData("us", "9.0.0.0", false)]
        public void IsCountryApplicable(string country, string version, bool expected)
        {
            Assert.Equal(expected, HPWCUtil.IsCountryApplicable(country, new Version(version)));
        }

        [Theory]
        [InlineData("US", "1.0.0.0", true)]
        [InlineData("CA", "5.15.0.0", false)]
        [InlineData("CA", "5.16.0.0", true)]
        [InlineData("DE", "3.0.0.0", false)]
        [InlineData("DE", "3.1.0.0", true)]
        [InlineData("TR", "6.22.0.0", false)]
        [InlineData("SG", "6.21.0.0", false)]
        [InlineData("SG", "6.22.0.0", true)]
        public void IsCountryForR6(string country, string version, bool expected)
        {
            // The rule is given only the country, so the checker version reaches it through
            // CommonVariable.
            CommonVariable.currentWarrantyCheckerVersion = new Version(version);
            CommonVariable.countryCode = country;
            Assert.Equal(expected, HPWCUtil.IsCountryForR6(country));
        }

        /// <summary>
        /// An unknown country falls into WW.
        /// </summary>
        [Theory]
        [InlineData("US", "NA")]
        [InlineData("BR", "LA")]
        [InlineData("DE", "EMEA")]
        [InlineData("JP", "APJ")]
        [InlineData("XX", "WW")]
        public void GetRegion(string country, string region)
        {
            Assert.Equal(region, HPWCUtil.GetRegion(country));
        }

        [Fact]
        public void ProductRegionCodesOfACountry()
        {
            // ProductRegionCodes starts with a comma, for example ",US,CA" for CA, which belongs
            // to NA.
            LangCountry.RegionInfo info = LangCountry.GetProductRegionCodesForCountry("BR");
            Assert.Equal("LA", info.CountryRegion);
            Assert.Equal(",AR,BR,CL,CO,EC,MX,PE", info.ProductRegionCodes);
            info = LangCountry.GetProductRegionCodesForCountry("CA");
            Assert.Equal("NA", info.CountryRegion);
            Assert.Equal(",US,CA", info.ProductRegionCodes);
        }

        [Fact]
        public void GetDateFromESString()
        {
            Assert.Equal(new DateTime(2024, 3, 15), Common.GetDateFromESString("20240315"));
            // Text that is not a yyyyMMdd date gives DateTime.MinValue rather than throwing.
            Assert.Equal(DateTime.MinValue, Common.GetDateFromESString("bad text"));
        }
    }
}
