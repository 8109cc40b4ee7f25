/*
 * Fixed membership tests that check whether the global country code, the global product line, or a
 * given product line code is in a hard-coded list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WarrantyObjectChecker
{
    public static class Predicates
    {
         /// <summary>
         /// Exact, case-sensitive comparison; lower-case codes or a null country return false.
         /// </summary>
         public static bool CWEnabledCountry()
        {
            string country = CommonVariable.countryCode;
            return (country == "MY" || country == "ID" || country == "AU" || country == "SG" || country == "IN" || country == "TH" || country == "HK");
        }

        public static bool CWEnabledConsumerPC()
        {
            List<string> plList = new List<string>(new string[] { "1M", "6J", "KV" });
            return (plList.Contains(CommonVariable.pl));
        }

        public static bool CWEnabledCommercialPC()
        {
            List<string> plList = new List<string>(new string[] { "AN", "7F" });
            return (plList.Contains(CommonVariable.pl));
        }

        /// <summary>
        /// True when either list contains the global product line.
        /// </summary>
        public static bool CWEnabledPC()
        {
            return (CWEnabledConsumerPC() || CWEnabledCommercialPC());
        }

        /// <summary>
        /// Unlike the PC checks, this tests its argument rather than the global product line.
        /// </summary>
        public static bool CWEnabledPrinter(string plCode)
        {
            List<string> plList = new List<string>(new string[] { "2N", "5M", "7T", "2Q", "GC", "4H", "8A", "DU", "2B", "C5" });
            return (plList.Contains(plCode));            
        }
    }
}
