/*
 * Holds process-wide state in static fields that initializeVariables fills from the registry, file
 * versions, WMI and the OS version, and that other classes read afterwards, such as DevicesRegKey
 * and PCRegKey in the device end-of-service check. A full call opens the support key and reads its
 * version first, because that version decides whether device and PC values come from its Devices
 * subkey or from the checker's own key. A partial call re-reads only the checker key and the
 * device and PC values, relying on flags and keys left by an earlier full call. Manufacturer and
 * machine-type lookups are cached after first use.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Management;
using IXVEVO.SupportFramework.Common.Utilities;

namespace WarrantyObjectChecker
{
    static class CommonVariable
    {
        #region ---- RegKey Variables ----

        /// <summary>
        /// Opened writable under HKLM; stays null before initialization and when the key does not
        /// exist, in which case the whole registry block is skipped.
        /// </summary>
        internal static RegistryKey WarrantyCheckerRegKey = null;
        internal static RegistryKey HPActiveSupportRegKey = null;

        /// <summary>
        /// Not a separate handle: initializeVariables points it at DevicesRegKey or
        /// WarrantyCheckerRegKey itself, so it shares their lifetime.
        /// </summary>
        internal static RegistryKey PCRegKey = null;
        internal static RegistryKey DevicesRegKey = null;

        #endregion
        /// <summary>
        /// commonly used items -- not all though
        /// </summary>
        internal static string WarrantyCheckerPath = "";
        /// <summary>
        /// Set only by a full initialization from the Version value; a partial call reuses it to
        /// pick where devices live.
        /// </summary>
        internal static bool IsHPSA80OrHigher = false;
        internal static bool isWeeklyScanEnabled = false;
        internal static string scheduledTask = "";
        internal static bool isOSApplicable = true;
        internal static string resurrectionCode = "";
        internal static Int32 NotifyServiceOffers = 1;
        internal static string pl = "";
        internal static string HPSAVersion = "";
        internal static string countryCode = "";
        internal static string userCountryCode = "";
        internal static bool isValidCountryCode = false;
        internal static Version currentWarrantyCheckerVersion;
        internal static Version installedWarrantyCheckerVersion;
        /// <summary>
        /// Stays null if the file version cannot be read, unlike the two versions above.
        /// </summary>
        internal static Version currentHPWSDVersion;

        internal static bool isWarrantyCheckerInstalled = false;

        internal static string terminationReasonValue = "";
        /// <summary>
        /// Each device's non-empty reason followed by a semicolon, so reasons A and B give "A;B;".
        /// </summary>
        internal static string terminationReasonsInDevices = "";
        internal static bool terminatedValue = false;
        internal static bool anyDeviceTerminated = false;
        internal static bool isUserOptedOutGlobally = false;
        internal static Int32 lastCampaign = 0;
        internal static DateTime terminationDate = DateTime.MinValue;
        /// <summary>
        /// true if user opts in for a warranty
        /// </summary>
        internal static bool IsWarrantyOptedIn = false;//setting it false as default, setting it to true as default, will cause warranty to be run everywhere even where optin never happened

        /// <summary>
        /// Chooses the registry redirection prefix from the file-based 64-bit test; any exception
        /// yields an empty string.
        /// </summary>
        public static string set64BitPath()
        {
            try
            {
                return Common.Is64BitSystem ? @"Wow6432Node\" : string.Empty;
            }
            catch (Exception e)
            {
            }
            return ("");
        }

        /// <summary>
        /// sets these values
        //WarrantyCheckerRegKey
        //PCRegKey
        //WarrantyCheckerPath
        //currentWarrantyCheckerVersion
        //installedWarrantyCheckerVersion
        //currentHPWSDVersion
        //pl
        //isWarrantyCheckerInstalled
        //NotifyServiceOffers
        //scheduledTask
        //isWeeklyScanEnabled
        //resurrectionCode
        //lastCampaign
        //isUserOptedOutGlobally
        //IsWarrantyOptedIn
        //countryCode
        //userCountryCode
        //isValidCountryCode
        //terminatedValue
        //terminationDate
        //terminationReasonValue
        //anyDeviceTerminated
        //terminationReasonsInDevices
        /// </summary>
        /// <param name="partial"></param>
        /// <returns></returns>
        public static bool initializeVariables(bool partial=false)
        {
            set64BitPath();
            string logMsg;
            // Steps only a full call performs: starting the debug log, opening the support key,
            // reading its version and getting the country codes.
            if (!partial)
            {
                #region init debuglog
                DebugLog.Init(Application.ProductName);
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage(@"============Begin  v" + Application.ProductVersion + @"============");

                #endregion

                #region get RegKeys

                //get the reg key values
                //read info from HPSA registry
                try
                {
                    // A missing key yields null rather than an exception, and the Version read
                    // below then throws, so initialization returns false.
                    HPActiveSupportRegKey = Registry.LocalMachine.OpenSubKey(RegPaths.Local_HPActiveSupport, true);
                    WarrantyCheckerPath = Common.HPSAPath + @"Resources\HPWarrantyCheck";

                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exception in initializeVariables getting HPActiveSupportRegKey: " + ex.Message);
                    return false;
                }

                //check the HPActiveSupport version
                try
                {

                    HPSAVersion = Convert.ToString(HPActiveSupportRegKey.GetValue("Version", "8.0.0.0"));
                    IsHPSA80OrHigher = new System.Version(HPSAVersion) >= new System.Version("8.0.0.0");

                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exception in initializeVariables getting HPSA version: " + ex.Message);
                    return false;
                }

                //get the country code
                try
                {
                    // Failures here are only logged, leaving both codes as they were, empty on
                    // first run.
                    LangCountry country = new LangCountry();
                    countryCode = country.GetCountryCode();
                    userCountryCode = country.GetCountryCodeForCurrentUser();
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exception in initializeVariables getting country code: " + ex.Message);
                }

                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("countryCode=" + countryCode + "; userCountryCode=" + userCountryCode);

                #endregion
            }

            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage(@"Starting *** initializeVariables **** ");
            #region  data from registry

            try
            {
                // A missing key gives null, not an exception; the registry block below is then
                // skipped and installedWarrantyCheckerVersion stays 1.0.0.0.
                WarrantyCheckerRegKey = Registry.LocalMachine.OpenSubKey(RegPaths.Local_WarrantyChecker, true);
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in initializeVariables getting WarrantyCheckerRegKey: " + ex.Message);
                return false;
            }

            installedWarrantyCheckerVersion = new System.Version("1.0.0.0");
            if (WarrantyCheckerRegKey != null)
            {
                // Convert.ToBoolean accepts true or false in any case; other text throws out of
                // this method because no try surrounds it.
                isWarrantyCheckerInstalled = Convert.ToBoolean(WarrantyCheckerRegKey.GetValue("install", "false"));
                // Reset before the device loop so a repeated call does not carry reasons or flags
                // over from the last run.
                terminationReasonsInDevices = string.Empty;
                anyDeviceTerminated = false;

                try
                {
                    // The parent key follows the version check: the support key for 8.0 or later,
                    // otherwise the checker key. Any failure is swallowed and leaves DevicesRegKey
                    // as it was.
                    DevicesRegKey = (IsHPSA80OrHigher ? HPActiveSupportRegKey : WarrantyCheckerRegKey).OpenSubKey("Devices", true);
                }
                catch { }
                
                if (DevicesRegKey != null)
                {
                    try
                    {
                        // One pass over every device subkey: a true terminated value in any of
                        // them sets anyDeviceTerminated. An exception on one device stops the
                        // loop, keeping what earlier devices added.
                        foreach (string subkeyName in DevicesRegKey.GetSubKeyNames())
                        {
                            RegistryKey subkey = DevicesRegKey.OpenSubKey(subkeyName);
                            // The cast expects a string value; another registry type throws and
                            // ends the loop.
                            string terminationReason = (string)subkey.GetValue("terminationReason", string.Empty);
                            if (Convert.ToBoolean(subkey.GetValue("terminated", "false")))
                                anyDeviceTerminated = true;
                            if (terminationReason != string.Empty)
                            {
                                terminationReasonsInDevices = terminationReasonsInDevices + terminationReason + ";";                               
                            }
                            // Each device subkey is closed right after use; the parent Devices key
                            // stays open for later checks.
                            subkey.Close();
                        }
                    }
                    catch(Exception ex)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Exception in initializeVariables getting terminationReason for devices: " + ex.Message);
                    }

                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("terminationReasonsInDevices: " + terminationReasonsInDevices + "; anyDeviceTerminated: " + anyDeviceTerminated.ToString());
                }

                // For HPSA 8 or later the PC values are read from the Devices key itself, so
                // PCRegKey can be null when that key is absent, and the PC values below then keep
                // the values they had.
                PCRegKey = (IsHPSA80OrHigher ? DevicesRegKey : WarrantyCheckerRegKey);
                
                #region read info from WarrantyChecker registry

                isWeeklyScanEnabled = Convert.ToBoolean(WarrantyCheckerRegKey.GetValue("IsWeeklyScanEnabled", "false"));

                // Inverted: a missing ShowWarrantyOffers value counts as true, so the user is not
                // opted out unless it is set to false.
                isUserOptedOutGlobally = !Convert.ToBoolean(WarrantyCheckerRegKey.GetValue("ShowWarrantyOffers", "true"));

                // A null PCRegKey or a bad value throws and is swallowed; fields are set in order,
                // so a failure partway leaves the earlier ones updated and the rest as they were.
                try
                {
                    //it is different for HPSA >= 8 here as PCRegKey points to HPSA
                    terminatedValue = Convert.ToBoolean(PCRegKey.GetValue("terminated", "false"));
                    terminationReasonValue = (string)PCRegKey.GetValue("terminationReason", string.Empty);
                    string termDate = (string)PCRegKey.GetValue("terminationDate", string.Empty);
                    if(termDate != string.Empty)
                        terminationDate = Convert.ToDateTime(termDate);
                }
                catch(Exception)
                {
                }

                // Guarded because PCRegKey is null when the Devices key is absent on 8.0 or later.
                if (PCRegKey != null)
                {
                    scheduledTask = (string)PCRegKey.GetValue("ScheduledTask", string.Empty);
                    resurrectionCode = (string)PCRegKey.GetValue("resurrectionCode", string.Empty);
                    // Stored as text or number, converted to Int16 and widened into the Int32
                    // field; the default "0" gives 0.
                    lastCampaign = Convert.ToInt16(PCRegKey.GetValue("lastCampaign", "0"));
                }

                try
                {
                    installedWarrantyCheckerVersion = new System.Version((string)WarrantyCheckerRegKey.GetValue("Version", "1.0.0.0"));
                }
                catch (Exception)
                {
                }

                

                #endregion


            }

            #endregion

            // Full-call work that depends on PCRegKey and the paths set above, so it must follow
            // the registry block.
            if (!partial)
            {
                #region ---- get WC app version ----

                currentWarrantyCheckerVersion = new System.Version("1.0.0.0");

                if (WarrantyCheckerPath != "")
                {
                    try
                    {
                        // A missing file, or a FileVersion that is not a version string, throws
                        // and is logged, leaving 1.0.0.0.
                        currentWarrantyCheckerVersion = new System.Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(WarrantyCheckerPath + @"\HPWarrantyChecker.exe").FileVersion);
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("WarrantyChecker version: " + currentWarrantyCheckerVersion.ToString());

                    }
                    catch (Exception ex)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Exception in initializeVariables getting WarrantyChecker version: " + ex.Message);
                    }

                    try
                    {
                        // The executable is looked for under HPSAPath itself, not under
                        // WarrantyCheckerPath.
                        currentHPWSDVersion = new System.Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(Common.HPSAPath + @"Warranty\HPWSD.exe").FileVersion);
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("HPWSD version: " + currentHPWSDVersion.ToString());
                    }
                    catch (Exception ex)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Exception in initializeVariables getting HPWSD version: " + ex.Message);
                    }

                }

                #endregion

                #region ---- Product Line code ----

                // Needs PCRegKey from the registry block, since the stored ProductLineCode is
                // tried before WMI.
                pl = getProductLine();

                #endregion

                #region ---- isOSApplicable ----

                isOSApplicable = isWindows7orHigher();

                #endregion

                #region registry subkeys

                RegistryKey HPSAKey = null;
                try
                {
                    // If HPSF is missing, HPSAKey is null, GetValue throws and NotifyServiceOffers
                    // keeps its value; the opt-in read below then fails the same way and is
                    // logged.
                    HPSAKey = HPActiveSupportRegKey.OpenSubKey("HPSF");
                    NotifyServiceOffers = Convert.ToInt16(HPSAKey.GetValue("NotifyServiceOffers", "1"));
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exception getting NotifyServiceOffers: " + ex.Message);
                }

                try
                {
                    RegistryKey WarrantySubKey = HPSAKey.OpenSubKey("Warranty");
                    if (WarrantySubKey != null)
                        IsWarrantyOptedIn = ((string)WarrantySubKey.GetValue("Optin", "0") == "1");
                    WarrantySubKey?.Close();
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("IsWarrantyOptedIn: " + IsWarrantyOptedIn.ToString());
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exception in initializeVariables getting warranty optin: " + ex.Message);
                }
                HPSAKey?.Close();
                #endregion

                #region ---- country ----

                // Uses the machine-wide country code, not the user one, together with the
                // executable version read above.
                isValidCountryCode = HPWCUtil.IsCountryApplicable(countryCode, currentWarrantyCheckerVersion);

                #endregion
            }
            #region debuglog
            logMsg = "isValidCountryCode = " + isValidCountryCode + " expected True \r\n\t\t\t " +
                     "isOSApplicable= " + isOSApplicable + " expected True \r\n\t\t\t " +
                     "pl = " + pl + "\r\n\t\t\t";
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage(logMsg);
            #endregion

            // True even when optional reads failed; false comes only from the early failures
            // opening keys or reading the support version.
            return true;
        }


        /// <summary>
        /// returns the product line for the local system.
        /// </summary>
        /// <returns></returns>
        private static string getProductLine()
        {

            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage(@"Starting *** getProductLine **** ");

            // Machines that fail IsHPMachine get an empty string.
            string productLine = "";
            if (IsHPMachine)
            {
                
                if (PCRegKey != null)
                {
                    // A registry ProductLineCode wins and is returned as stored apart from
                    // upper-casing; the two-character cut below applies only to the WMI value.
                    productLine = PCRegKey.GetValue("ProductLineCode", string.Empty).ToString();
                }
                if (productLine == string.Empty)
                {
                    //get WMI information
                    try
                    {
                        string sQuery = "Select SystemFamily from MS_SystemInformation";

                        ManagementObjectSearcher search = new ManagementObjectSearcher(@"root\wmi", sQuery);

                        // Only the first returned object is used; both breaks exit after it
                        // whether or not debug logging is on. A null SystemFamily throws in
                        // ToString and is logged, leaving the result empty.
                        foreach (ManagementObject managementObject in search.Get())
                        {
                            productLine = managementObject[@"SystemFamily"].ToString();
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage(@"Product Line for local system is : " + productLine);
                                break;
                            }
                            break;
                        }

                    }
                    catch (Exception ex)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage(@"Exception in getProductLine: " + ex.Message);
                    }
                    if (!string.IsNullOrEmpty(productLine))
                    {
                        // Keeps two characters starting at index 9 when there are at least 11; a
                        // family string ABCDEFGHIJK gives JK, and shorter strings are kept whole.
                        if (productLine.Length >=11 )
                        productLine = productLine.Substring(9, 2);
                    }
                }
            }
            // Upper-cased with the invariant culture, so jk becomes JK whatever the current
            // culture.
            return productLine.ToUpperInvariant();
        }


        /// <summary>
        /// Caches the result as null, "true" or "false" so the registry and WMI lookups run once
        /// per process.
        /// </summary>
        static string _isHPMachine = null;
        public static bool IsHPMachine
        {
            get
            {
                if (_isHPMachine == null)
                {

                    RegistryKey isHpPCTestKey = Registry.LocalMachine.OpenSubKey(RegPaths.Local_TestKey);

                    // An IsHPPC test value equal to false in any case forces false and skips WMI;
                    // any other value, including true, falls through to the manufacturer test.
                    if (isHpPCTestKey != null && isHpPCTestKey.GetValue("IsHPPC") != null && string.Compare(isHpPCTestKey.GetValue("IsHPPC").ToString(), "false", true) == 0)
                    {
                        _isHPMachine = "false";
                    }
                    if (_isHPMachine == null)
                    {
                        string manufacturer = GetManufacturer();
                        if (!string.IsNullOrEmpty(manufacturer))
                        {
                            manufacturer = manufacturer.ToLower();
                            // Matched on the lower-cased manufacturer: " hp " must start after the
                            // first character, since a leading hp is caught by StartsWith, which
                            // also matches any name beginning with those letters. For example
                            // "acme hp ltd" matches at index 4.
                            if (manufacturer.IndexOf(" hp ", 0, manufacturer.Length) > 0
                                || manufacturer.IndexOf("velvito-packard") > -1 || manufacturer.IndexOf("velvito packard") > -1
                                || manufacturer.StartsWith("hp") || manufacturer.IndexOf("compaq") > -1)
                            {
                                _isHPMachine = "true";
                            }
                        }
                    }
                    // No match, or an empty manufacturer, settles on false.
                    if (_isHPMachine == null) _isHPMachine = "false";
                }
                return Convert.ToBoolean(_isHPMachine);
            }
        }
        static string _mfg = null;
        internal static string GetManufacturer()
        {
            // An empty result is not cached, so a failed or empty query is retried on the next
            // call.
            if (!string.IsNullOrEmpty(_mfg)) return _mfg;
            ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("Select Manufacturer from Win32_ComputerSystem");
            string mfg = string.Empty;

            try
            {

                foreach (ManagementObject item in searcher.Get())
                {
                    mfg = (string)item[@"Manufacturer"];
                    break;
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("exception trying to get GetManufacturer: " + ex.Message);
            }
            finally
            {
                searcher.Dispose();
            }
            _mfg = mfg;
            return mfg;
        }

        /// <summary>
        /// This is used to look for osApplicableModules, check if this is Win 7 or higher
        /// </summary>
        /// <returns></returns>
        private static bool isWindows7orHigher()
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage(@"Starting *** isWindows7orHigher **** ");
            // Starts true so an exception leaves the OS treated as applicable; version 6.1 and
            // above passes.
            bool isThisWin7 = true;
            try
            {
                // get OS specific information
                isThisWin7 = (Environment.OSVersion.Version >= new System.Version("6.1"));//No need to get fancy
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in isWindows7orHigher: " + ex.Message);
                return isThisWin7;//return early here  to avoid second exception
            }

            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("windows7 = " + isThisWin7);


            return isThisWin7;
        }

    }
}
