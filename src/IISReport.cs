/*
 * Reports the warranty checker's state to a web endpoint as URL query strings, sending one GET
 * request per product. PostIISLog builds a shared prefix: checker version, executable version,
 * session id, opt-in flag, machine UUID and country code. For the PC and for each qualifying
 * device subkey it appends a device-specific tail from GetQueryByDevice and hands the full query
 * to PingWebServer. GetQueryByDevice reads warranty dates from the support registry through
 * GetWarrantyData and the other fields from the device's own key. UUID reads a registry value and
 * falls back to WMI through wmiCall. PostIISLog catches any exception, so a failure ends the
 * report quietly instead of reaching its caller.
 */
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.SupportUtils;
using System;
using System.Linq;
using System.Text;
using System.Management;
using System.Net;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32;
using System.Web;
using IXVEVO.SupportFramework.Common;

namespace WarrantyObjectChecker
{
    class IISReport
    {
        /// <summary>
        /// Sends one request for the PC when the machine flag in CommonVariable is set, and one for
        /// each qualifying device under DevicesRegKey. The requests run one after another on the
        /// calling thread, and each can wait up to the PingWebServer timeout.
        /// </summary>
        internal static void PostIISLog()
        {
            try
            {
                // After this fixed UTC cutoff the method returns at once and nothing is reported.
                if (DateTime.UtcNow > new DateTime(2020, 12, 31, 23, 59, 59, DateTimeKind.Utc))
                    return;

                // The prefix starts with ? and every later field with &, so the endpoint path plus
                // this text forms a query. After the prefix is built, sb is only read through
                // ToString, so each device tail is added to a fresh copy and tails never pile up
                // across devices.
                StringBuilder sb = new StringBuilder("?");
                sb.Append("Version=" + RegUtil.GetValueAsString(CommonVariable.WarrantyCheckerRegKey, "Version", ""));
                // Wc is the file version of the checker executable, or empty when GetFileVersion
                // fails. Both Version and Wc are appended without URL encoding.
                sb.Append("&Wc=" + GetFileVersion(CommonVariable.WarrantyCheckerPath + "\\HPWarrantyChecker.exe"));

                // get IXVEVO Active Support SessionId
                string SessionId = GetSessionID();
                // When no session id is found, the SessionId field is left out entirely rather
                // than sent empty.
                if (!string.IsNullOrEmpty(SessionId))
                    sb.Append("&SessionId=" + HttpUtility.UrlEncode(SessionId));

                // get opt in status from registry.
                string optIn = RegUtil.GetValueAsString(CommonVariable.WarrantyCheckerRegKey, "R6OptedIn", null);
                if (!string.IsNullOrEmpty(optIn))
                {
                    // The compare ignores case: a stored true or TRUE gives R6=1, and any other
                    // non-empty text, such as False, gives R6=0.
                    optIn = (string.Compare("True", optIn, true) == 0) ? "1" : "0";
                    sb.Append("&R6=" + optIn);
                }

                // get uuid
                sb.Append("&uuid=" + HttpUtility.UrlEncode(UUID));

                // get country code
                sb.Append("&cc=" + HttpUtility.UrlEncode(CommonVariable.countryCode));

                // report pc warranty
                if (CommonVariable.IsHPMachine)
                    PingWebServer(sb.ToString() + GetQueryByDevice(CommonVariable.PCRegKey));

                // report periphal warranty
                if (CommonVariable.DevicesRegKey != null)
                {
                    // enumrate registry values
                    foreach (string subSn in CommonVariable.DevicesRegKey.GetSubKeyNames())
                    {
                        // The subkey is opened read-only. A subkey removed after GetSubKeyNames
                        // returns null here and is skipped by the next check.
                        RegistryKey subrKey = CommonVariable.DevicesRegKey.OpenSubKey(subSn, false);

                        // Only devices with a non-empty NickName value are reported.
                        if (subrKey != null && !string.IsNullOrEmpty(subrKey.GetValue("NickName", "").ToString()))
                        {
                            string productType = subrKey.GetValue("ProductType", "").ToString();
                            // A missing ProductType is treated like 1, and any other type is not
                            // reported. The subkey name is passed as sn so that warranty dates
                            // come from the matching Warranty subkey.
                            if (string.IsNullOrEmpty(productType) || productType == "1")
                                PingWebServer(sb.ToString() + GetQueryByDevice(subrKey, subSn));
                        }
                        // Runs for every subkey, reported or not; the null-conditional call covers
                        // a subkey that could not be opened.
                        subrKey?.Close();
                    }
                }

                return;
            }
            catch (Exception ex)
            {
                // An exception inside the loop also stops it, so devices after the failing one are
                // not reported. The exception text is logged only in debug mode.
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exeception in PostIISLog: " + ex.ToString());
                return;
            }
        }

        /// <summary>
        /// Builds the device-specific tail of the query. It always starts with &amp;Install= and
        /// &amp;PL=, followed by optional fields that appear only when their registry value is
        /// non-empty. An empty sn marks the PC, whose PL comes from CommonVariable.pl; for a
        /// device, PL comes from registryKey, and sn selects the Warranty subkey for the dates.
        /// </summary>
        private static string GetQueryByDevice(RegistryKey registryKey, string sn = "")
        {
            StringBuilder sb = new StringBuilder();

            string Install;
            if (string.IsNullOrEmpty(sn))
            {
                // get Install value
                Install = RegUtil.GetValueAsString(CommonVariable.WarrantyCheckerRegKey, "Install", "");
                // Install is read from the checker key in both branches, never from registryKey.
                // True in any case gives 1 and other text gives 0. A missing value stays empty, so
                // &Install= is still sent with no value.
                if (Install != "")
                    Install = (string.Compare("True", Install, true) == 0) ? "1" : "0";
                sb.Append("&Install=" + Install);

                // get PL
                sb.Append("&PL=" + HttpUtility.UrlEncode(CommonVariable.pl));
            }
            else
            {
                // get Install value
                Install = RegUtil.GetValueAsString(CommonVariable.WarrantyCheckerRegKey, "Install", "");
                if (Install != "")
                    Install = (string.Compare("True", Install, true) == 0) ? "1" : "0";
                sb.Append("&Install=" + Install);

                // get PL
                sb.Append("&PL=" + RegUtil.GetValueAsString(registryKey, "ProductLineCode", null));
            }

            // Warranty Status Date
            string WSD = GetWarrantyData("WSD", sn);
            // The three warranty dates come from the support registry rather than registryKey and
            // are appended without encoding. GetWarrantyData gives null or empty when the key or
            // value is absent, and the field is then left out.
            if (!string.IsNullOrEmpty(WSD))
                sb.Append("&wsd=" + WSD);

            // Warranty End Date
            string WED = GetWarrantyData("WED", sn);
            if (!string.IsNullOrEmpty(WED))
                sb.Append("&Wed=" + WED);

            // Carepack End Date
            string CED = GetWarrantyData("CED", sn);
            if (!string.IsNullOrEmpty(CED))
                sb.Append("&Ced=" + CED);

            # region value in registry

            // EOSDate
            string EOSDate = RegUtil.GetValueAsString(registryKey, "EOSDate2", null);
            // EOSDate2 takes precedence; EOSDate is read only when EOSDate2 is missing or empty.
            if (string.IsNullOrEmpty(EOSDate))
                EOSDate = RegUtil.GetValueAsString(registryKey, "EOSDate", null);
            if (!string.IsNullOrEmpty(EOSDate))
                sb.Append("&Eos=" + HttpUtility.UrlEncode(EOSDate));

            // Notification raised count
            string ReportTimes = RegUtil.GetValueAsString(registryKey, "ESCount", null);
            // ESCount, LastCampaign, LastDialog and ReminderCount are appended as stored, without
            // URL encoding, while the date and free-text values in this region are encoded.
            if (!string.IsNullOrEmpty(ReportTimes))
                sb.Append("&Ec=" + ReportTimes);

            // Is Product Obsolete
            string Obsolete = RegUtil.GetValueAsString(registryKey, "IsObsolete", null);
            if (!string.IsNullOrEmpty(Obsolete))
            {
                // Follows the same rule as the opt-in flag: True in any case gives Obs=1, and
                // other text gives Obs=0.
                Obsolete = (string.Compare("True", Obsolete, true) == 0) ? "1" : "0";
                sb.Append("&Obs=" + Obsolete);
            }

            // Last Campaign
            string LastCampaign = RegUtil.GetValueAsString(registryKey, "LastCampaign", null);
            if (!string.IsNullOrEmpty(LastCampaign))
                sb.Append("&Lc=" + LastCampaign);

            // Last Dialog
            string LastDialog = RegUtil.GetValueAsString(registryKey, "LastDialog", null);
            if (!string.IsNullOrEmpty(LastDialog))
                sb.Append("&Ld=" + LastDialog);

            // Last Dialog Date
            string LastDialogDate = RegUtil.GetValueAsString(registryKey, "LastDialogDate", null);
            if (!string.IsNullOrEmpty(LastDialogDate))
                sb.Append("&Ldd=" + HttpUtility.UrlEncode(LastDialogDate));

            // Postpone Date
            string PostponeDate = RegUtil.GetValueAsString(registryKey, "PostponeDate", null);
            if (!string.IsNullOrEmpty(PostponeDate))
                sb.Append("&Pd=" + HttpUtility.UrlEncode(PostponeDate));

            // Carepack Postpone Date
            string CarepackPostponeDate = RegUtil.GetValueAsString(registryKey, "CarepackPostponeDate", null);
            if (!string.IsNullOrEmpty(CarepackPostponeDate))
                sb.Append("&cpd=" + HttpUtility.UrlEncode(CarepackPostponeDate));

            // Postpone Reason
            string PostponeReason = RegUtil.GetValueAsString(registryKey, "PostponeReason", null);
            if (!string.IsNullOrEmpty(PostponeReason))
                sb.Append("&Pr=" + HttpUtility.UrlEncode(PostponeReason));

            // Reminder Count
            string ReminderCount = RegUtil.GetValueAsString(registryKey, "ReminderCount", null);
            if (!string.IsNullOrEmpty(ReminderCount))
                sb.Append("&Rc=" + ReminderCount);

            // Resurrection Code
            string ResurrectionCode = RegUtil.GetValueAsString(registryKey, "ResurrectionCode", null);
            if (!string.IsNullOrEmpty(ResurrectionCode))
                sb.Append("&Rcode=" + HttpUtility.UrlEncode(ResurrectionCode));

            // Scheduled Task
            string ScheduledTask = RegUtil.GetValueAsString(registryKey, "ScheduledTask", null);
            if (!string.IsNullOrEmpty(ScheduledTask))
                sb.Append("&Sc=" + HttpUtility.UrlEncode(ScheduledTask));

            // Termination Date
            string TerminationDate = RegUtil.GetValueAsString(registryKey, "TerminationDate", null);
            if (!string.IsNullOrEmpty(TerminationDate))
                sb.Append("&Td=" + HttpUtility.UrlEncode(TerminationDate));

            // Termination Reason
            string TerminationReason = RegUtil.GetValueAsString(registryKey, "TerminationReason", null);
            if (!string.IsNullOrEmpty(TerminationReason))
                sb.Append("&Tr=" + HttpUtility.UrlEncode(TerminationReason));

            // Last Action
            string LastAction = RegUtil.GetValueAsString(registryKey, "LastAction", null);
            if (!string.IsNullOrEmpty(LastAction))
                sb.Append("&La=" + HttpUtility.UrlEncode(LastAction));

            // MFGDate
            string MFGDate = RegUtil.GetValueAsString(registryKey, "MFGDate", null);
            if (!string.IsNullOrEmpty(MFGDate))
                sb.Append("&mfg=" + HttpUtility.UrlEncode(MFGDate));

            # endregion value in registry

            // The returned text starts with & and carries no ?, so it only forms a query when
            // appended to PostIISLog's prefix.
            return sb.ToString();
        }

        /// <summary>
        /// Returns the FileVersion resource string of the file, or empty text when the file is
        /// missing, unreadable or has no version. Any exception is caught, including one from
        /// calling ToString on a null version.
        /// </summary>
        private static string GetFileVersion(String filePath)
        {
            try
            {
                return FileVersionInfo.GetVersionInfo(filePath).FileVersion.ToString();
            }
            catch(Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetFileVersion: " + ex.Message);
            }

            return "";
        }

        /// <summary>
        /// Reads SessionId from the Targeting subkey of the support key and returns null on any
        /// exception. A missing subkey hands null to using, which C# allows; the result then
        /// depends on how RegUtil handles a null key.
        /// </summary>
        private static string GetSessionID()
        {
            try
            {
                using (RegistryKey reg = CommonVariable.HPActiveSupportRegKey.OpenSubKey("HPSF\\Targeting"))
                {
                    return RegUtil.GetValueAsString(reg, "SessionId", null);
                }
            }
            catch
            { }

            return null;
        }

        /// <summary>
        /// Returns the machine UUID as text, looked up anew on every get: the registry value first,
        /// then WMI when that is empty. Returns empty text when both fail; PostIISLog URL-encodes
        /// whatever comes back.
        /// </summary>
        public static string UUID
        {
            get
            {
                string uuid = "";
                // the uuid is stored in the HKLM path after HP7, do not distinguish Notebook or Desktop
                try
                {
                    // A version flag on Common chooses which System Properties key under
                    // HKEY_LOCAL_MACHINE holds the value.
                    string path = Common.IsHPSA9OrHigher ? @"Software\IXVEVO\System Properties" : @"Software\Velvito-Calmelix\System Properties";
                    RegistryKey uuidRegKey = Registry.LocalMachine.OpenSubKey(path);
                    if (uuidRegKey != null)
                    {
                        // A missing UUID value gives empty text, which triggers the WMI fallback
                        // below.
                        uuid = uuidRegKey.GetValue("UUID", "").ToString();
                        uuidRegKey.Close();
                    }
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("exception when trying to get UUID: " + ex.Message);
                }

                // Empty or null text from the registry step, including after an exception, leads
                // to the WMI lookup.
                if (string.IsNullOrEmpty(uuid))
                {
                    try
                    {
                        // If the query returns several products, the UUID of the last one wins. A
                        // null collection from wmiCall makes foreach throw; the empty catch
                        // absorbs it, and uuid keeps its earlier value.
                        foreach (ManagementObject wmiObj in wmiCall("cimv2", "Select * from Win32_ComputerSystemProduct"))
                        {
                            uuid = wmiObj["UUID"]?.ToString();
                        }
                    }
                    catch
                    { }
                }

                return uuid;
            }
        }

        /// <summary>
        ///  Make WMI call
        /// </summary>
        /// <param name="nSpace">Namespace</param>
        /// <param name="query">WMI Query</param>
        /// <returns>Null for failing to make call, Otherwise return a collection</returns>
        private static ManagementObjectCollection wmiCall(string nSpace, string query)
        {
            // Queries WMI on the local machine in the namespace root\nSpace; for example, cimv2
            // gives \\localhost\root\cimv2.
            try
            {
                // default server name is localhost from ManagementScope
                ManagementScope wmiScope = new ManagementScope(@"\\localhost\root\" + nSpace );
                ObjectQuery wmiQuery = new ObjectQuery(query);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(wmiScope, wmiQuery);
                // An exception while building the scope or calling Get makes the method return
                // null, so callers must cope with a null collection.
                return searcher.Get();
            }
            catch
            { }

            return null;
        }

        /// <summary>
        /// Reads one named value from the Warranty subkey named sn under the support key. Any
        /// exception gives empty text, and a missing value gives null through the default passed
        /// here; callers treat both alike with IsNullOrEmpty.
        /// </summary>
        internal static string GetWarrantyData(string name, string sn = "")
        {
            try
            {
                using (RegistryKey reg = CommonVariable.HPActiveSupportRegKey.OpenSubKey("HPSF\\Warranty\\" + sn))
                {
                    return RegUtil.GetValueAsString(reg, name, null);
                }
            }
            catch
            { return string.Empty; }
        }

        /// <summary>
        /// Sends one HTTPS GET to the fixed endpoint with the query appended, then discards the
        /// result. The body is never read, and any error from GetResponse, including timeouts and
        /// error status codes, is ignored.
        /// </summary>
        private static void PingWebServer(Object urlObj)
        {
            // Runs on every ping, before the request is created.
            SslProtocolUtil.SetSecurityProtocol();

            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage(urlObj.ToString());
            // The argument should be the query string; the as cast yields null for any other type,
            // and concatenating null adds nothing to the URL.
            string strUrl = urlObj as string;

            HttpWebRequest request;
            request = (HttpWebRequest)WebRequest.Create("https://support.example/helpandsupport/wcData.html" + strUrl);
            request.Proxy = System.Net.WebRequest.DefaultWebProxy;
            // 10000 ms gives each request ten seconds before GetResponse gives up.
            request.Timeout = 10000;
            WebResponse res = null;
            try
            {
                res = request.GetResponse();
            }
            catch (Exception)
            { }
            finally
            {
                // Closing the response releases its connection. The response is null when
                // GetResponse threw, so nothing is closed then.
                if (res != null)
                    res.Close();
            }
        }
    }
}
