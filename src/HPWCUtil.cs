/*
 * Maps two-letter country codes to regions and decides, by country and by warranty checker
 * version, whether features apply. IsCountryForR6 reads
 * CommonVariable.currentWarrantyCheckerVersion, so it only gives meaningful answers after a full
 * initializeVariables call, while IsCountryApplicable takes the version as an argument and is what
 * that call uses to set isValidCountryCode. Codes are compared case-sensitively, so lower-case
 * input falls to the default cases.
 */
using System;

namespace WarrantyObjectChecker
{
    internal static class HPWCUtil
    {
        public static bool IsCountryForR6(String country)
        {
            Version myVersion = CommonVariable.currentWarrantyCheckerVersion;
            //Use CW R6 screens for Enabled countries
            if ( country == "US")
            {
                return true;
            }
            else if ((myVersion >= new System.Version(5, 16, 0, 0)) && (country == "CA"))
            {
                return true;
            }
            else if ((myVersion >= new System.Version(3,1,0,0)) && (GetRegion(country) == "EMEA") && (country != "TR"))
            {
                return true;
            }
            else if ((myVersion >= new System.Version(6, 1, 1, 0)) && ((country == "MX") || (country == "CO")))
            {
                return true;
            }
            else if ((myVersion >= new System.Version(6, 2, 1, 0)) && (country == "PE"))
            {
                return true;
            }
            else if ((myVersion >= new System.Version(6, 22, 0, 0)) && (country == "CL"))
            {
                return true;
            }
            else
            { // * Enabled Countries
                return (Predicates.CWEnabledCountry() && (myVersion >= new System.Version(6, 22, 0, 0)));
            }
        }

        /// <summary>
        /// Unknown codes, an empty string and null all fall to the default and give "WW".
        /// </summary>
        public static string GetRegion(string country)
        {
            string region = null;

            switch (country)
            {
                case "US":
                case "CA":
                    // North America
                    region = "NA";
                    break;

                case "AR":
                case "BR":
                case "CL":
                case "CO":
                case "EC":
                case "MX":
                case "PE":
                    region = "LA";
                    break;

                case "CH":
                case "FR":
                case "GB":
                case "ZA":
                case "NO":
                case "IE":
                case "AT":
                case "BE":
                case "DE":
                case "DK":
                case "ES":
                case "FI":
                case "IT":
                case "NL":
                case "PL":
                case "PT":
                case "SE":
                case "TR":
                    region = "EMEA";
                    break;

                case "AU":
                case "SG":
                case "MY":
                case "HK":
                case "CN":
                case "JP":
                case "KR":
                case "IN":
                case "TH":
                case "ID":
                    region = "APJ";
                    break;

                default:
                    region = "WW";
                    break;
            }

            return region;
        }

        internal static bool IsCountryApplicable(string inCountryCode, Version currentWarrantyCheckerVersion)
        {
            switch (inCountryCode)
            {
                case "CL":
                    {
                        return currentWarrantyCheckerVersion >= new System.Version(6, 20, 0, 0);
                    }
                case "CO":
                    {
                        return currentWarrantyCheckerVersion >= new System.Version(6, 1, 1, 0);
                    }
                case "MX":
                    {
                        return currentWarrantyCheckerVersion >= new System.Version(6, 1, 1, 0);
                    }
                case "PE":
                    {
                        return currentWarrantyCheckerVersion >= new System.Version(6, 2, 1, 0);
                    }
                case "US":
                case "CA":
                case "AT":
                case "BE":
                case "DE":
                case "DK":
                case "ES":
                case "FI":
                case "FR":
                case "GB":
                case "ZA":
                case "NO":
                case "IE":
                case "IT":
                case "NL":
                case "PL":
                case "PT":
                case "SE":

                    {
                        return true;
                    }
                case "CH":
                    {
                        return currentWarrantyCheckerVersion >= new System.Version(5, 5, 0, 0);
                    }
                // TR is always rejected here, in line with its exclusion from the EMEA branch of
                // IsCountryForR6.
                case "TR":
                    {
                        return false;
                    }
                case "SG":
                    {
                        return currentWarrantyCheckerVersion >= new System.Version(6, 22, 0, 0);

                    }
                case "MY":
                    {
                        return currentWarrantyCheckerVersion >= new System.Version(6, 22, 0, 0);

                    }
                case "HK":
                case "ID":
                    {
                        //giving warranty version min 6.22, because warranty account opt-in seems not in ASWSD R4 release
                        return currentWarrantyCheckerVersion >= new System.Version(6, 22, 0, 0);

                    }
                case "IN":
                    {
                        return currentWarrantyCheckerVersion >= new System.Version(6, 19, 0, 0);

                    }
                case "CN":
                    {
                        return false;
                    }
                case "JP":
                    {
                        return currentWarrantyCheckerVersion >= new System.Version(2, 3, 0, 0);

                    }
                case "KR":
                    {
                        //giving warranty version min 6.22, because warranty account opt-in seems not in ASWSD R4 release
                        return currentWarrantyCheckerVersion >= new System.Version(6, 22, 0, 0);

                    }
                case "TH":
                    {
                        return currentWarrantyCheckerVersion >= new System.Version(6, 22, 0, 0);

                    }
                case "AU":
                    {
                        return currentWarrantyCheckerVersion >= new System.Version(5, 15, 0, 0);

                    }
                default:
                    {
                        return false;
                    }
            }
        }
    }
}
