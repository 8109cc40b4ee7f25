/*
 * Decides at install time whether to install, reinstall, re-register or reactivate the warranty
 * checker executable, and resets per-PC and per-device registry values so that terminated or
 * postponed products are picked up again. Main runs only with an install argument and loads shared
 * state through CommonVariable. For eligible product lines and countries it calls
 * ApplyCommonPatches, which runs a fixed sequence of resurrection patches. Each patch clears
 * termination values through deleteWarrantyCheckerRegistryKey, or postpone values through
 * deletePostponeRegistryKey, DeletePC and DeleteDevice; these stop at ten resets per product via
 * ResurrectionCount. The static warrantyCheckerWasDeleted flag lets later patches skip a PC that
 * an earlier patch already reset, and needsToBeInstalled makes Main rerun the installer
 * afterwards.
 */
using IXVEVO.SupportFramework.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;
using System.Linq;

namespace WarrantyObjectChecker
{
    /// <summary>
    /// All state lives in static fields and in CommonVariable. Every method here assumes that Main
    /// has already run initializeVariables and copied pl and countryCode.
    /// </summary>
    class Program
    {
        /// <summary>
        /// ApplyCommonPatches sets this to true when any patch reports a reset. Main then runs the
        /// installer with /Install even though the checker is already installed, so that the
        /// cleared registry state is rebuilt.
        /// </summary>
        private static bool needsToBeInstalled = false;
        /// <summary>
        /// This is true once some patch has reset the PC in this run.
        /// deleteWarrantyCheckerRegistryKey, deletePostponeRegistryKey and EWCampaignPatch skip the
        /// PC while it is set, so a later patch neither resets it again nor increments its
        /// ResurrectionCount a second time. Device resets ignore this flag.
        /// </summary>
        private static bool warrantyCheckerWasDeleted = false;
        /// <summary>
        /// When true, deleteWarrantyCheckerRegistryKey and deletePostponeRegistryKey return false
        /// at once unless CommonVariable.IsWarrantyOptedIn holds. Only OSFailureResurrectionPatch
        /// sets it, and only around its own call.
        /// </summary>
        private static bool CheckOptin = false;
        /// <summary>
        /// Product line code copied from CommonVariable in Main. It stays empty until then, so the
        /// commercial-PC checks, ResurrectCampaignExpired and the reactivation check find no match
        /// before that copy.
        /// </summary>
        private static string pl = "";
        /// <summary>
        /// Country code copied from CommonVariable in Main. IsUSCACommercialPC, IsEMEACommercialPC
        /// and IsAPJCommercialPCIWPW read this field rather than CommonVariable, so they depend on
        /// the copy having been made.
        /// </summary>
        internal static string countryCode = "";

        /// <summary>
        /// Entry point. When the first argument lacks install, or initialization fails, it returns
        /// from inside the try block, so neither the IIS log post nor the debug flush at the end
        /// runs.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                // The args.Length test comes first so that args[0] cannot throw on an empty array.
                // Contains is a case-sensitive substring test, so /install passes but /Install
                // does not.
                if (args.Length == 0 || (!(args[0].Contains("install"))))
                {
                    return;
                }

                // Loads the shared state that every later step reads: registry keys, versions,
                // termination values, opt-in flags and country. The false form is used here; the
                // true form is called again after an installation to refresh the values.
                if(!CommonVariable.initializeVariables(false))
                {
                    return;
                }

                // Records that ApplyCommonPatches has already run, so the IsCountryForR6 branch
                // below does not run the patches a second time in the same session.
                bool fullIISReport = false;

                // With an invalid country or an inapplicable OS, nothing is installed or patched.
                // The IIS log is still posted after this block.
                if (CommonVariable.isValidCountryCode && CommonVariable.isOSApplicable)
                {
                    // Copied before the eligibility test because the commercial-PC helpers called
                    // inside that test read these static fields.
                    pl = CommonVariable.pl;
                    countryCode = CommonVariable.countryCode;

                    if (pl == "6J"
                        || pl == "KV" || pl == "6V" || pl == "7S" || pl == "4T"
                        || (CommonVariable.currentWarrantyCheckerVersion >= new Version("5.16.1.0") && pl == "1M")
                        || (CommonVariable.currentWarrantyCheckerVersion >= new Version("5.12.0.0") && countryCode == "JP" && (pl == "7F" || pl == "AN" || pl == "5U" || pl == "6U"))
                        || (CommonVariable.currentWarrantyCheckerVersion >= new Version("5.15.0.0") && countryCode == "AU" && (pl == "7F" || pl == "AN" || pl == "5U" || pl == "6U"))
                        || (CommonVariable.currentWarrantyCheckerVersion >= new Version("6.1.2.6") && IsUSCACommercialPC())
                        || (CommonVariable.currentWarrantyCheckerVersion >= new Version("6.12.0.10") && IsUSCACommercialPC())
                        || (CommonVariable.currentWarrantyCheckerVersion >= new Version("6.2.0.0") && IsEMEACommercialPC())
                        || (CommonVariable.currentWarrantyCheckerVersion >= new Version("6.22.0.0") && IsAPJCommercialPCIWPW(pl))
                        )
                    {
                        // Patches run only against an existing installation, because they rewrite
                        // its registry values. Any patch that reports a reset sets
                        // needsToBeInstalled.
                        if (CommonVariable.isWarrantyCheckerInstalled)
                        {
                            ApplyCommonPatches();
                            fullIISReport = true;
                        }

                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("isWarrantyCheckerInstalled= " + CommonVariable.isWarrantyCheckerInstalled.ToString() + "; needsToBeInstalled=" + needsToBeInstalled.ToString(), DebugLog.IndentType.None);

                        // Installs when the checker is missing, or reinstalls when a patch cleared
                        // its state. The call waits for the process to exit because
                        // initializeVariables(true) must then read what the installer has just
                        // written.
                        if (!CommonVariable.isWarrantyCheckerInstalled || needsToBeInstalled)
                        {
                            //install hpwarrantychecker
                            RunWarrantyChecker("/Install", true);

                            //refresh variables
                            CommonVariable.initializeVariables(true);
                        }
                        else // check based on HPWC if this machine is qualified  
                        {
                            // No reinstall was requested, so only the reminder-based reactivation
                            // check runs.
                            ReactivateHPWC();
                        }

                    }

                    //Log for R6
                    if (!fullIISReport && HPWCUtil.IsCountryForR6(countryCode))
                    {
                        ApplyCommonPatches();
                        fullIISReport = true;
                    }

                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("isWarrantyCheckerInstalled: " + CommonVariable.isWarrantyCheckerInstalled.ToString() + "; countryCode: " + countryCode + "; CommonVariable.userCountryCode: " + CommonVariable.userCountryCode + "; CommonVariable.isWeeklyScanEnabled: " + CommonVariable.isWeeklyScanEnabled.ToString() + "; isUserOptedOutGlobally: " + CommonVariable.isUserOptedOutGlobally.ToString(), DebugLog.IndentType.None);

                    // Filter for Country R6
                    if (HPWCUtil.IsCountryForR6(countryCode))
                    {
                        // The device scan is considered only when the weekly scan is off and the
                        // user has not opted out globally. Because || short-circuits,
                        // AttachedDevicesPassEOSDate is checked only when NotifyServiceOffers is
                        // not 1.
                        if (!CommonVariable.isWeeklyScanEnabled && !CommonVariable.isUserOptedOutGlobally)
                        {
                            // Check if User had opted in service offers or if attached devices are past their EOS date
                            if (CommonVariable.NotifyServiceOffers == 1 || new AttachedDevicesPassEOSDate().Check())
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("Country code is " + countryCode + ". Proceeding to check if DeviceScanR6", DebugLog.IndentType.None);

                                // Verify that IXVEVO instaled
                                if (CommonVariable.currentHPWSDVersion >= new Version("4.0.0.0") && CommonVariable.IsHPSA80OrHigher)
                                {
                                    if (!(CommonVariable.currentWarrantyCheckerVersion < new Version("6.2.0.0") && IsUSCACommercialPC()))
                                    {
                                        if (DebugLog.IsDebug)
                                            DebugLog.LogDebugMessage("activating device scan", DebugLog.IndentType.None);
                                        // Call Warranty Checker App.
                                        RunWarrantyChecker("/DeviceScanR6", false);
                                    }
                                }
                            }
                        }
                    }
                }

                // Posted here on success and again from the catch block, so a failure in the flow
                // above is still reported. The early returns at the top skip both calls.
                IISReport.PostIISLog();
            }
            catch (Exception ex)
            {
                // Only the message is logged. The exception is swallowed so that the IIS post and
                // the flush below still run.
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("exception in main: " + ex.Message, DebugLog.IndentType.None);

                IISReport.PostIISLog();
            }

            // This end marker and the flush run after both the normal path and the exception path.
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("============End Session============\n", DebugLog.IndentType.None);

            DebugLog.Flush(true);
        }



        /// <summary>
        /// True only for country US or CA with a product line among ten codes. It reads the static
        /// countryCode and pl, so the result is meaningful only after Main has copied them.
        /// </summary>
        public static bool IsUSCACommercialPC()
        {
            if (countryCode == "US" || countryCode == "CA")
            {
                List<string> plCodes = new List<string>(new string[] { "AN", "7F", "6U", "5U", "TA", "8J", "5X", "DG", "EZ", "GA" });
                return plCodes.Contains(pl);
            }

            return false;
        }

        /// <summary>
        /// Uses the same ten product line codes as IsUSCACommercialPC, for nine listed country
        /// codes. Other countries always give false.
        /// </summary>
        public static bool IsEMEACommercialPC()
        {
            if (countryCode == "GB" || countryCode == "DE" || countryCode == "NL" || countryCode == "SE" || countryCode == "FR" || countryCode == "ES" || countryCode == "IT" || countryCode == "CH" || countryCode == "ZA")
            {
                List<string> plCodes = new List<string>(new string[] { "AN", "7F", "6U", "5U", "TA", "8J", "5X", "DG", "EZ", "GA" });
                return plCodes.Contains(pl);
            }

            return false;
        }

        /// <summary>
        /// A shorter list than the regional checks use: TA and 8J are included, but 5X, DG, EZ and
        /// GA are not.
        /// </summary>
        public static bool IsCommercialPC(string plCode)
        {
            List<string> plCodes = new List<string>(new string[] { "AN", "7F", "6U", "5U", "TA", "8J" });
            return plCodes.Contains(plCode);
        }

        /// <summary>
        /// The product line comes from the argument, but the country still comes from the static
        /// countryCode, and both must match. For example, pl TA with country SG gives true, while
        /// TA with country NZ gives false.
        /// </summary>
        public static bool IsAPJCommercialPCIWPW(string plCode)
        {
            return IsCommercialPC(plCode) && (countryCode == "JP" || countryCode == "AU" || countryCode == "MY" || countryCode == "ID" || countryCode == "SG" || countryCode == "IN" || countryCode == "TH" || countryCode == "HK");
        }
        /// <summary>
        /// Starts the checker executable from CommonVariable.WarrantyCheckerPath with arg, hidden
        /// and with output redirected. An empty arg starts it with no command-line arguments. Any
        /// failure, such as a missing file, is logged and swallowed, so callers carry on as if it
        /// had started.
        /// </summary>
        private static void RunWarrantyChecker(string arg, bool waitForExit = false)
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Starting *** RunWarrantyChecker with arg=" + arg + " **** ", DebugLog.IndentType.None);

            try
            {
                // Environment variables inside the configured path are expanded before the
                // executable name is appended.
                string filename = Environment.ExpandEnvironmentVariables(CommonVariable.WarrantyCheckerPath + "\\HPWarrantyChecker.exe");

                // Changes the working directory of this whole process, not only the child's. Later
                // relative paths in this run resolve against the checker folder, and the child
                // starts there because no WorkingDirectory is set.
                Directory.SetCurrentDirectory(Environment.ExpandEnvironmentVariables(CommonVariable.WarrantyCheckerPath));

                Process p = Process.Start(new ProcessStartInfo(filename)
                {
                    Arguments = arg,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                });

                // Only the install call waits. Other calls return at once and leave the Process
                // object undisposed.
                if (waitForExit)
                {
                    p.WaitForExit();
                    p.Close();
                    p.Dispose();
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in InstallWarrantyChecker: " + ex.Message, DebugLog.IndentType.None);
            }
        }

        /// <summary>
        /// Deletes WarrantyChecker registry keys for the PC product and for the Devices
        /// </summary>
        private static bool deleteWarrantyCheckerRegistryKey(int minDaysAfterTermination = 7, bool recurseDevices = false, string deviceReason = "", string resCode = "Sfn", DateTime[] terminationDates = null)
        {
            // The return value reports the PC reset only. Device resets below never change it.
            bool needToDeleteWhileEnabled = false;
            // Keeps the caller's reason so that each device can start from it again. The PC check
            // below may overwrite deviceReason with Not match.
            string callerReason = deviceReason;

            try
            {
                bool datematch = false;

                // A null list accepts any termination date. Otherwise the PC's date must equal one
                // of the listed dates on the calendar day: both are compared as short date strings
                // in the current culture, so the time of day is ignored.
                if (terminationDates == null)
                    datematch = true;
                else
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Comparing termination date for PC with list of dates", DebugLog.IndentType.None);

                    foreach (DateTime d in terminationDates)
                    {
                        if (CommonVariable.terminationDate.ToShortDateString() == d.ToShortDateString())
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Match found: " + d.ToShortDateString(), DebugLog.IndentType.None);

                            datematch = true;
                            break;
                        }
                    }
                }

                // With CheckOptin set and the user not opted in, this returns false before
                // touching the PC or any device.
                if (CheckOptin && !CommonVariable.IsWarrantyOptedIn)
                    return needToDeleteWhileEnabled;

                // The PC is skipped when another patch has already reset it in this run. Devices
                // are still handled below when requested.
                if (datematch && !warrantyCheckerWasDeleted)
                {
                    // TimeSpan.Days truncates. A termination 6 days and 23 hours ago gives 6,
                    // which fails a minimum of 7. A minimum of 0 accepts any termination date
                    // already past.
                    int daysFromLastTermination = (DateTime.Now - CommonVariable.terminationDate).Days;

                    if (daysFromLastTermination >= minDaysAfterTermination)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("daysFromLastTermination = " + daysFromLastTermination.ToString() + " proceeding to check ResurrectionCount", DebugLog.IndentType.None);

                        // The count is stored as a string, and a missing value counts as 0. Text
                        // that is not a 16-bit integer throws into the outer catch, which ends the
                        // call with no reset. Counts 0 to 9 allow a reset, so the tenth reset
                        // writes 10 and blocks any later one.
                        int resCount = Convert.ToInt16(CommonVariable.PCRegKey.GetValue("ResurrectionCount", "0"));
                        if (resCount < 10)
                        {
                            // The name is read in lowercase, but Windows registry value names are
                            // case-insensitive, so this is the same value deleted below as
                            // TerminationReason. A non-string value makes the cast throw into the
                            // outer catch.
                            string terminationReason = (string)CommonVariable.PCRegKey.GetValue("terminationReason", string.Empty);

                            if (terminationReason == "Too many HPWSD calls")
                            {
                                // The stored reason counts only when ESCount reads exactly 21 as
                                // text. Otherwise the reason is blanked, so a caller passing this
                                // reason gets no match, while a caller passing an empty reason
                                // still matches.
                                if (CommonVariable.PCRegKey.GetValue("ESCount", string.Empty).ToString() != "21")
                                    terminationReason = string.Empty;
                            }
                            else if (terminationReason == "Opt out of service offers" && CommonVariable.NotifyServiceOffers == 0)
                            {
                                string dateEOS = RegUtil.GetValueAsString(CommonVariable.PCRegKey, "EOSDate2", null);
                                if (string.IsNullOrEmpty(dateEOS))
                                    dateEOS = RegUtil.GetValueAsString(CommonVariable.PCRegKey, "EOSDate", null);

                                DateTime dateEOSParsed = DateTime.MinValue;

                                try
                                {
                                    // Convert.ToDateTime returns DateTime.MinValue for a null
                                    // string and throws on text it cannot parse. In both cases
                                    // dateEOSParsed stays at MinValue.
                                    dateEOSParsed = Convert.ToDateTime(dateEOS);
                                }
                                catch { }

                                // Applies only when the reason is "Opt out of service offers" and
                                // the user still has service offers off. The PC is cleared only
                                // when its EOS date, read from EOSDate2 first and then EOSDate,
                                // parses and is already in the past. A missing, unparsable or
                                // future date sets deviceReason to "Not match", so the PC's reason
                                // check below fails.
                                if (dateEOSParsed == DateTime.MinValue || (DateTime.Now < dateEOSParsed))
                                {
                                    // Only the PC fails; each device below starts again from the
                                    // caller's reason.
                                    deviceReason = "Not match";
                                }
                            }

                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Comparing termination reason with '" + deviceReason + "' for PC", DebugLog.IndentType.None);

                            // An empty deviceReason accepts any stored reason. Otherwise the
                            // stored reason must equal it exactly, including case. For example,
                            // ServiceOfferOptInResurrectionPatch passes Opt out of service offers,
                            // so a PC terminated as Unknown category is left alone.
                            if (deviceReason == "" || terminationReason == deviceReason)
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("Proceeding with deleting registry keys for PC", DebugLog.IndentType.None);


                                // Clean up Install registry
                                CommonVariable.WarrantyCheckerRegKey.DeleteValue("Install", false);

                                // Clears the termination and dialog values. Unlike DeletePC, it
                                // leaves PostponeReason and PostponeDate in place and does not
                                // remove the scheduled task. The false argument means a value that
                                // is already missing raises no error.
                                CommonVariable.PCRegKey.DeleteValue("Terminated", false);
                                CommonVariable.PCRegKey.DeleteValue("TerminationReason", false);
                                CommonVariable.PCRegKey.DeleteValue("TerminationDate", false);
                                CommonVariable.PCRegKey.DeleteValue("ESCount", false);
                                CommonVariable.PCRegKey.DeleteValue("ReminderCount", false);
                                CommonVariable.PCRegKey.DeleteValue("LastCampaign",false);
                                CommonVariable.PCRegKey.DeleteValue("LastDialog", false);
                                CommonVariable.PCRegKey.DeleteValue("LastDialogDate", false);
                                CommonVariable.PCRegKey.DeleteValue("ScheduledTask", false);

                                // adding this so patches don't keep resurrecting this PC
                                CommonVariable.WarrantyCheckerRegKey.DeleteValue("Version", false);
                                // Records which reset was applied, with Sfn as the default. Some
                                // callers overwrite it right afterwards through
                                // setResurrectionCode.
                                CommonVariable.PCRegKey.SetValue("resurrectionCode", resCode);

                                resCount++;

                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("Setting ResurrectionCount to " + resCount.ToString(), DebugLog.IndentType.None);

                                // Written back as text, which is the form the Convert.ToInt16 read
                                // above expects.
                                CommonVariable.PCRegKey.SetValue("ResurrectionCount", resCount.ToString());

                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("deleteWarrantyCheckerRegistryKey - registry values are deleted for PC", DebugLog.IndentType.None);

                                // Most callers store this result in warrantyCheckerWasDeleted,
                                // which blocks further PC resets in this run.
                                needToDeleteWhileEnabled = true;
                            }
                            else
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("Termination reason did not match", DebugLog.IndentType.None);
                            }
                        }
                        else
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Number of resurrections reached or exceeded limit of 10, not resurrecting anymore", DebugLog.IndentType.None);
                        }
                    }
                    else
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("daysFromLastTermination = " + daysFromLastTermination.ToString() + ". Not resurrecting.", DebugLog.IndentType.None);
                    }
                }
                else
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("termination date for PC doesn't match any in the list", DebugLog.IndentType.None);
                }

                // Devices are visited only on request, whether the PC step above matched, failed
                // or was skipped.
                if (recurseDevices)
                {
                    if (CheckOptin && !CommonVariable.IsWarrantyOptedIn)
                        return needToDeleteWhileEnabled;

                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Looking to resurrect devices", DebugLog.IndentType.None);

                    //clean up registry for cleared devices

                    try
                    {
                        // Without a devices key there is nothing to do. An exception on any device
                        // ends the loop for the remaining devices, but the PC result already
                        // computed is still returned.
                        if (CommonVariable.DevicesRegKey != null)
                        {
                            string[] devices = CommonVariable.DevicesRegKey.GetSubKeyNames();

                            foreach (string d in devices)
                            {
                                // Opened writable because values are deleted and set below.
                                RegistryKey tempDevKey = CommonVariable.DevicesRegKey.OpenSubKey(d, true);

                                DateTime devTerminationDate = DateTime.MinValue;
                                int resCount = Convert.ToInt16(tempDevKey.GetValue("ResurrectionCount", "0"));
                                // A missing TerminationDate, or one Convert.ToDateTime cannot
                                // parse, leaves DateTime.MinValue. With a null date list, such a
                                // device counts as terminated thousands of years ago and passes
                                // any minimum, so the reason check alone decides.
                                string terminationDateStr = (string)tempDevKey.GetValue("TerminationDate", string.Empty);
                                if (terminationDateStr != string.Empty)
                                {
                                    try
                                    {
                                        devTerminationDate = Convert.ToDateTime(terminationDateStr);
                                    }
                                    catch { }
                                }

                                // Reset for each device, because the variable still holds the PC's
                                // result or the previous device's.
                                datematch = false;

                                if (terminationDates == null)
                                    datematch = true;
                                else
                                {
                                    if (DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage("Comparing termination date for " + d + " with list of dates", DebugLog.IndentType.None);

                                    foreach (DateTime dd in terminationDates)
                                    {
                                        // Uses the same calendar-day comparison as for the PC, but
                                        // against this device's own termination date.
                                        if (devTerminationDate.ToShortDateString() == dd.ToShortDateString())
                                        {
                                            if (DebugLog.IsDebug)
                                                DebugLog.LogDebugMessage("Match found: " + dd.ToShortDateString(), DebugLog.IndentType.None);

                                            datematch = true;
                                            break;
                                        }
                                    }
                                }

                                if (datematch)
                                {
                                    int daysFromLastTermination = (DateTime.Now - devTerminationDate).Days;

                                    if (daysFromLastTermination >= minDaysAfterTermination)
                                    {
                                        if (DebugLog.IsDebug)
                                            DebugLog.LogDebugMessage("daysFromLastTermination = " + daysFromLastTermination.ToString() + " proceeding to check ResurrectionCount", DebugLog.IndentType.None);

                                        // The same cap of 10 as for the PC, counted from the
                                        // device's own ResurrectionCount.
                                        if (resCount < 10)
                                        {
                                            // Restores the caller's reason, undoing a Not match
                                            // set for the PC or for an earlier device.
                                            deviceReason = callerReason;
                                            if (DebugLog.IsDebug)
                                                DebugLog.LogDebugMessage("Comparing termination reason with '" + deviceReason + "' for " + d, DebugLog.IndentType.None);

                                            string terminationReason = tempDevKey.GetValue("TerminationReason", string.Empty).ToString();

                                            // The same ESCount rule as for the PC, read from the
                                            // device's own key.
                                            if (terminationReason == "Too many HPWSD calls")
                                            {
                                                if (tempDevKey.GetValue("ESCount", string.Empty).ToString() != "21")
                                                    terminationReason = string.Empty;
                                            }
                                            else if (terminationReason == "Opt out of service offers" && CommonVariable.NotifyServiceOffers == 0)
                                            {
                                                string dateEOS = RegUtil.GetValueAsString(tempDevKey, "EOSDate2", null);
                                                if (string.IsNullOrEmpty(dateEOS))
                                                    dateEOS = RegUtil.GetValueAsString(CommonVariable.PCRegKey, "EOSDate", null);

                                                DateTime dateEOSParsed = DateTime.MinValue;

                                                try
                                                {
                                                    dateEOSParsed = Convert.ToDateTime(dateEOS);
                                                }
                                                catch { }

                                                // Same EOS rule as for the PC. The fallback reads
                                                // EOSDate from the PC key, not the device key. Only
                                                // this device fails; the next one starts again
                                                // from the caller's reason.
                                                if (dateEOSParsed == DateTime.MinValue || (DateTime.Now < dateEOSParsed))
                                                {
                                                    deviceReason = "Not match";
                                                }
                                            }

                                            if (deviceReason == "" || terminationReason == deviceReason)
                                            {
                                                if (DebugLog.IsDebug)
                                                    DebugLog.LogDebugMessage("Proceeding with deleting registry keys for " + d, DebugLog.IndentType.None);

                                                // Unlike DeleteDevice, this leaves the device's
                                                // PostponeReason, PostponeDate and scheduled task in
                                                // place.
                                                tempDevKey.DeleteValue("Terminated", false);
                                                tempDevKey.DeleteValue("TerminationReason", false);
                                                tempDevKey.DeleteValue("TerminationDate", false);
                                                tempDevKey.DeleteValue("ESCount", false);
                                                tempDevKey.DeleteValue("ReminderCount", false);
                                                tempDevKey.DeleteValue("LastCampaign",false);
                                                tempDevKey.DeleteValue("LastDialog", false);
                                                tempDevKey.DeleteValue("LastDialogDate", false);
                                                tempDevKey.DeleteValue("ScheduledTask", false);
                                                tempDevKey.SetValue("resurrectionCode", resCode);

                                                resCount++;
                                                tempDevKey.SetValue("ResurrectionCount", resCount.ToString());
                                            }
                                            else
                                            {
                                                if (DebugLog.IsDebug)
                                                    DebugLog.LogDebugMessage("Termination reason did not match", DebugLog.IndentType.None);
                                            }


                                        }
                                        else
                                        {
                                            if (DebugLog.IsDebug)
                                                DebugLog.LogDebugMessage("Number of resurrections reached or exceeded limit of 10 for " + d + ", not resurrecting anymore", DebugLog.IndentType.None);
                                        }
                                    }
                                    else
                                    {
                                        if (DebugLog.IsDebug)
                                            DebugLog.LogDebugMessage("daysFromLastTermination = " + daysFromLastTermination.ToString() + " for " + d + ". Not resurrecting.", DebugLog.IndentType.None);
                                    }
                                }
                                else
                                {
                                    if (DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage("termination date for " + d + " doesn't match any in the list", DebugLog.IndentType.None);
                                }

                                tempDevKey.Close();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Exception in deleteWarrantyCheckerRegistryKey deleting device keys: " + ex.Message, DebugLog.IndentType.None);
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in deleteWarrantyCheckerRegistryKey: " + ex.Message, DebugLog.IndentType.None);
            }

            return needToDeleteWhileEnabled;
        }

        /// <summary>
        /// Clears a PC or devices that were postponed rather than terminated. Both the
        /// PostponeReason and the scheduled task must match, compared case-insensitively. minDays
        /// above 0 requires that many whole days since PostponeDate. This minimum applies to the PC
        /// only, not to devices.
        /// </summary>
        private static bool deletePostponeRegistryKey(string postponeReason, string postponeTask, string resCode, bool recurseDevices = false, int minDays = 0)
        {
            // As in deleteWarrantyCheckerRegistryKey, the result reflects the PC only. Device
            // resets through DeleteDevice do not change it.
            bool needToDeleteWhileEnabled = false;

            try
            {
                if (CheckOptin && !CommonVariable.IsWarrantyOptedIn)
                    return needToDeleteWhileEnabled;

                // The PC must meet three conditions: no earlier PC reset in this run, a
                // PostponeReason equal to postponeReason ignoring case, and the shared
                // CommonVariable.scheduledTask (not a fresh registry read) equal to postponeTask.
                // A missing PostponeReason reads as null, which never compares equal to a non-null
                // reason.
                if (!warrantyCheckerWasDeleted && string.Compare(postponeReason, RegUtil.GetValueAsString(CommonVariable.PCRegKey, "PostponeReason", null), true) == 0 &&  string.Compare(CommonVariable.scheduledTask, postponeTask, true) == 0)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("postpone reason matches", DebugLog.IndentType.None);

                    bool condition = true;
                    // If a minimum of days is requested, enforce that at least minDays have passed since the postpone date
                    if (minDays > 0)
                    {
                        try
                        {
                            string postponeDateStr = (string)CommonVariable.PCRegKey.GetValue("PostponeDate", string.Empty);

                            // With no PostponeDate, no wait is enforced. A date that fails to
                            // parse throws into the empty catch, which also leaves condition true.
                            // Example: with minDays 7, a postponement 3 days ago gives 3 days and
                            // clears condition.
                            if (postponeDateStr != string.Empty)
                            {
                                DateTime postponeDate = Convert.ToDateTime(postponeDateStr);
                                int daysFromLastPostpone = (DateTime.Now - postponeDate).Days;

                                if (daysFromLastPostpone < minDays)
                                {
                                    condition = false;
                                }
                            }
                        }
                        catch { }
                    }

                    if (condition)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Proceeding with deleting registry keys for PC", DebugLog.IndentType.None);

                        // DeletePC applies the 10-reset cap, so this can still be false after
                        // every condition above has passed.
                        needToDeleteWhileEnabled = DeletePC(resCode);
                    }
                }

                if (recurseDevices)
                {
                    // The opt-in check is repeated here because the PC branch above returns
                    // without reaching it only when it already failed; when CheckOptin is set and
                    // the user is opted out, devices are skipped too.
                    if (CheckOptin && !CommonVariable.IsWarrantyOptedIn)
                        return needToDeleteWhileEnabled;

                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Looking to resurrect devices", DebugLog.IndentType.None);

                    //clean up registry for cleared devices
                    try
                    {
                        if (CommonVariable.DevicesRegKey != null)
                        {
                            string[] devices = CommonVariable.DevicesRegKey.GetSubKeyNames();

                            foreach (string d in devices)
                            {
                                RegistryKey tempDevKey = CommonVariable.DevicesRegKey.OpenSubKey(d, true);

                                // Each device must match both its own PostponeReason and its own
                                // ScheduledTask, ignoring case.
                                if (string.Compare(postponeReason, RegUtil.GetValueAsString(tempDevKey, "PostponeReason", null), true) == 0 && string.Compare(RegUtil.GetValueAsString(tempDevKey, "ScheduledTask", null), postponeTask, true) == 0)
                                {
                                    // DeleteDevice returns false at the cap; that result is
                                    // ignored here.
                                    DeleteDevice(tempDevKey, resCode);
                                }

                                tempDevKey.Close();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Exception in deleteWarrantyCheckerRegistryKey deleting device keys: " + ex.Message, DebugLog.IndentType.None);
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in deleteWarrantyCheckerRegistryKey: " + ex.Message, DebugLog.IndentType.None);
            }

            return needToDeleteWhileEnabled;
        }

        /// <summary>
        /// sets ResurrectionCode registry
        /// </summary>
        /// <param name="resurrectionCode"></param>
        private static bool setResurrectionCode(string resurrectionCode = "")
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Starting *** setResurrectionCode **** ", DebugLog.IndentType.None);

            try
            {
                //setting ResurrectionCode registry so that WC can log acquisition
                if (resurrectionCode == "")
                {
                    // When no code is given, one is derived from
                    // CommonVariable.terminationReasonValue. Exact matches are tested first, then
                    // substrings in order, so a reason containing both Too close to expiry and
                    // past expiry gets Tce. The substring tests are case-sensitive, and a reason
                    // that fits none leaves the code empty.
                    if (CommonVariable.terminationReasonValue == "US: > 60 days from expiry" || CommonVariable.terminationReasonValue == "US: Past expiry60")
                    {
                        resurrectionCode = "X60";
                    }
                    else if (CommonVariable.terminationReasonValue == "No internet connectivity")
                    {
                        resurrectionCode = "Int";
                    }
                    else if (CommonVariable.terminationReasonValue == "Unknown category")
                    {
                        resurrectionCode = "Un2";
                    }
                    else if (CommonVariable.terminationReasonValue.Contains("Too close to expiry"))
                    {
                        resurrectionCode = "Tce";
                    }
                    else if (CommonVariable.terminationReasonValue.Contains("past expiry"))
                    {
                        resurrectionCode = "Pxy";
                    }
                }

                // Written even when empty, so an empty code replaces a code set earlier, such as
                // the Sfn written by deleteWarrantyCheckerRegistryKey.
                CommonVariable.PCRegKey.SetValue("resurrectionCode", resurrectionCode);

                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("setResurrectionCode - CommonVariable.terminationReasonValue = " + CommonVariable.terminationReasonValue, DebugLog.IndentType.None);

                // Callers use true as their success result. In the derive path, a null
                // terminationReasonValue makes Contains throw, and the catch then returns false
                // without writing.
                return true;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in setResurrectionCodes: " + ex.Message, DebugLog.IndentType.None);

                return false;
            }

        }

        /// <summary>
        /// Resurrect Machines that hit the unsupported Country 
        /// </summary>
        private static bool UnSupportedCountryResurrectionPatch()
        {

            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Starting *** Un-supported Country Resurrection Patch #3 **** ", DebugLog.IndentType.None);

            // set up the variables
            bool needToDeleteWhileEnabled = false;

            // Starts false, so a reason whose country cannot be read leads to no reset.
            bool countryCodeFound = false;
            string unsupportedCountryCode = "";

            // Applies only while the PC is marked terminated and its reason contains Country:.
            // Every other case returns false.
            if (CommonVariable.terminatedValue)
            {
                if (CommonVariable.terminationReasonValue.Contains("Country:"))
                {
                    try
                    {
                        // break down the terminationReasonValue value from IIS into two strings of text, "Country:" is 
                        // what we are break the value down into, example "Country: CD" would become
                        // index[0] = Country and index[1] = CD
                        char[] delimiter = { ':' };
                        string[] parts = CommonVariable.terminationReasonValue.Split(delimiter);
                        // Text after a second colon is dropped. A reason ending in Country: gives
                        // an empty code, which the else branch below handles as not found.
                        unsupportedCountryCode = parts[1].Trim(); // this is the CD unsupported country code

                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("*** Un-supported Country = " + unsupportedCountryCode, DebugLog.IndentType.None);

                        // take the country code from parts[1] and evaluate it
                        if (unsupportedCountryCode.Length > 0)
                        {
                            // Resets only when IsCountryApplicable accepts the country named in
                            // the reason for the installed checker version. A country still
                            // rejected leaves the PC terminated.
                            countryCodeFound = HPWCUtil.IsCountryApplicable(unsupportedCountryCode, CommonVariable.currentWarrantyCheckerVersion);
                        }
                        else
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Resurrection Patch #3 - No country code value was in the CommonVariable.terminationReasonValue  " + CommonVariable.terminationReasonValue, DebugLog.IndentType.None);

                            countryCodeFound = false;
                        }

                    }
                    catch (Exception)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Resurrection Patch #3 - No country code value was in the CommonVariable.terminationReasonValue  " + CommonVariable.terminationReasonValue, DebugLog.IndentType.None);
                    }

                    if (countryCodeFound)
                    {
                        try
                        {
                            // Skips the reset when an earlier patch already reset the PC. The next
                            // check then still writes the Usp code.
                            if (!warrantyCheckerWasDeleted)
                                warrantyCheckerWasDeleted = deleteWarrantyCheckerRegistryKey(minDaysAfterTermination: 7);

                            // Replaces the code written during the reset. This returns true only
                            // if that write succeeds.
                            if (warrantyCheckerWasDeleted)
                                needToDeleteWhileEnabled = setResurrectionCode("Usp");

                            if (needToDeleteWhileEnabled && DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Resurrection Patch #3 - Un-supported Country Resurrection Patch #3 ran successfully", DebugLog.IndentType.None);
                        }
                        catch (Exception ex)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Resurrection Patch #3 - Exception: " + ex.Message, DebugLog.IndentType.None);
                        }
                    }
                    else
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Resurrection Patch #3 - This country is unsupported:  " + unsupportedCountryCode, DebugLog.IndentType.None);
                    }

                    return needToDeleteWhileEnabled;
                }
                else // there is no country code in the value passed from IIS
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Resurrection Patch #3 - TerminationReasonValue did not contain Country: " + CommonVariable.terminationReasonValue, DebugLog.IndentType.None);

                    return needToDeleteWhileEnabled;
                }
            }

            //No terminated devices
            return needToDeleteWhileEnabled;
        }


           
        /// <summary>
        /// Resurrect Machines that hit the unsupported product line
        /// </summary>
        private static bool PLNotEligibleResurrectionPatch()
        {

            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Starting *** Un-supported Productline Resurrection Patch #3 **** ", DebugLog.IndentType.None);

            // set up the variables
            bool needToDeleteWhileEnabled = false;

            // Holds the parsed code for logging only; the reset below does not depend on it.
            string productLineCodeFound = "";

            if (CommonVariable.terminatedValue)
            {
                // Unlike the country patch, any reason containing Product line not eligible:
                // qualifies, and a failed parse is logged without stopping the reset. Only the
                // 7-day wait and the reset cap inside deleteWarrantyCheckerRegistryKey can hold it
                // back.
                if (CommonVariable.terminationReasonValue.Contains("Product line not eligible:"))
                {
                    try
                    {
                        // break down the terminationReasonValue value into the label and the product line code
                        char[] delimiter = { ':' };
                        string[] parts = CommonVariable.terminationReasonValue.Split(delimiter);
                        productLineCodeFound = parts[1].Trim(); // this is the unsupported product line code

                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("*** Un-supported Productline = " + productLineCodeFound, DebugLog.IndentType.None);
                    }
                    catch (Exception)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Resurrection Patch #3 - No country code value was in the CommonVariable.terminationReasonValue  " + CommonVariable.terminationReasonValue, DebugLog.IndentType.None);
                    }

                    try
                    {
                        if (!warrantyCheckerWasDeleted)
                        {
                            warrantyCheckerWasDeleted = deleteWarrantyCheckerRegistryKey(minDaysAfterTermination: 7);
                        }

                        if (warrantyCheckerWasDeleted)
                        {
                        // Writes Plp once the PC has been reset, including a reset made by an
                        // earlier patch in this run.
                        needToDeleteWhileEnabled = setResurrectionCode("Plp");
                        }

                        if (needToDeleteWhileEnabled && DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Resurrection Patch #3 - Un-supported Country Resurrection Patch #3 ran successfully", DebugLog.IndentType.None);
                    }
                    catch (Exception ex)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Resurrection Patch #3 - Exception: " + ex.Message, DebugLog.IndentType.None);
                    }
                    

                    return needToDeleteWhileEnabled;
                }
                else
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Resurrection Patch #3 - This country is unsupported:  " + productLineCodeFound, DebugLog.IndentType.None);

                    return needToDeleteWhileEnabled;
                }
            }

            //No terminated devices
            return needToDeleteWhileEnabled;
        }


        /// <summary>
        /// Patch for the UNKNOWN termination reason (AKA RecoverLostDevice).  
        /// 
        /// Resurrects if currently terminated with unknown category, last terminated at least 7 days ago, and HPWC version 2.0.0.8 or higher.
        /// </summary>
        private static bool UnknownCategoryResurrectionPatch()
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Starting *** UnknownCategoryResurrectionPatch - Patch #5 **** ", DebugLog.IndentType.None);


            bool needToDeleteWhileEnabled = false; 

            //We only want to send machine's currently terminated with 'Unknown Category'
            if (CommonVariable.terminatedValue)
            {
                // The patch runs on about one call in four until the hard-coded end date has
                // passed. After that, ThrottledEnable returns true on every call.
                string endPatchDate = "Apr 1 2013";
                bool throttledEnabled = ThrottledEnable(4, endPatchDate);

                if (throttledEnabled)
                {
                    //we will resurrect only if the machine was UNKNOWN and we are not waiting for the soft reboot to delete reg keys 
                    if (CommonVariable.terminationReasonValue == "Unknown category"
                        && CommonVariable.currentWarrantyCheckerVersion >= new Version("2.0.0.8"))
                    {
                        try
                        {
                            if (!warrantyCheckerWasDeleted)
                                warrantyCheckerWasDeleted = deleteWarrantyCheckerRegistryKey(minDaysAfterTermination: 7);

                            if (warrantyCheckerWasDeleted)
                                needToDeleteWhileEnabled = setResurrectionCode("");

                            if (needToDeleteWhileEnabled && DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("UnknownCategoryResurrectionPatch Patch ran successfully", DebugLog.IndentType.None);
                        }
                        catch (Exception ex)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Exception in UnknownCategoryResurrectionPatch Patch: " + ex.Message, DebugLog.IndentType.None);
                        }
                    }
                    else
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("termination Reason Value does not require resurrection ", DebugLog.IndentType.None);
                    }
                }
            }

            return needToDeleteWhileEnabled;
        }


        private static bool ServiceOfferOptInResurrectionPatch()
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Starting *** ServiceOfferOptInResurrectionPatch - Patch #8 **** ", DebugLog.IndentType.None);


            bool needToDeleteWhileEnabled = false;

            // Either the PC's own reason or the combined device reasons must contain the opt-out
            // text. Either one is enough to start the reset of the PC and devices.
            if (CommonVariable.terminatedValue || CommonVariable.anyDeviceTerminated)
            {
                if (CommonVariable.currentWarrantyCheckerVersion >= new Version("2.4.0.1"))
                {
                    string termReason = "Opt out of service offers";

                    if (CommonVariable.terminationReasonValue.Contains(termReason) || CommonVariable.terminationReasonsInDevices.Contains(termReason))
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("termination Reason Value matched", DebugLog.IndentType.None);

                        if (CommonVariable.NotifyServiceOffers == 1)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("CommonVariable.NotifyServiceOffers is 1, resurrection qualified", DebugLog.IndentType.None);

                            try
                            {
                                // Uses the default code Sfn. There is no flag check before the
                                // call, because deleteWarrantyCheckerRegistryKey skips an already
                                // reset PC itself, and |= keeps an earlier true.
                                needToDeleteWhileEnabled = deleteWarrantyCheckerRegistryKey(minDaysAfterTermination: 0, recurseDevices: true, deviceReason: termReason);
                                warrantyCheckerWasDeleted |= needToDeleteWhileEnabled;
                            }
                            catch (Exception ex)
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("Exception in ServiceOfferOptInResurrectionPatch Patch: " + ex.Message, DebugLog.IndentType.None);
                            }
                        }
                        else if (CommonVariable.currentWarrantyCheckerVersion >= new Version("6.16.0.0"))
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("CommonVariable.NotifyServiceOffers is still 0, resurrecting clients past EOSDate", DebugLog.IndentType.None);

                            try
                            {

                                needToDeleteWhileEnabled = deleteWarrantyCheckerRegistryKey(minDaysAfterTermination: 0, recurseDevices: true, deviceReason: termReason, resCode: "Nso");
                                warrantyCheckerWasDeleted |= needToDeleteWhileEnabled;

                            }
                            catch (Exception ex)
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("Exception in ServiceOfferOptInResurrectionPatch Patch: " + ex.Message, DebugLog.IndentType.None);
                            }
                        }

                    }
                    else
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("termination Reason Value does not require resurrection ", DebugLog.IndentType.None);
                    }
                }
                else
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Version is not equal or higher than 2.4.0.1", DebugLog.IndentType.None);
                }
            }

            return needToDeleteWhileEnabled;
        }

        /// <summary>
        /// Clears the Product Obsolete postponement on each device and then on the PC. Only the
        /// PC's result is returned; ApplyCommonPatches uses it to decide on a plain re-registration
        /// run.
        /// </summary>
        private static bool ProductObsoletePatch()
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Starting *** ProductObsoletePatch - Patch #9 **** ", DebugLog.IndentType.None);

            if (CommonVariable.DevicesRegKey != null)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Checking printers first", DebugLog.IndentType.None);

                try
                {
                    string[] devices = CommonVariable.DevicesRegKey.GetSubKeyNames();

                    foreach (string d in devices)
                    {
                        RegistryKey tempDevKey = CommonVariable.DevicesRegKey.OpenSubKey(d, true);

                        // Device results are ignored. OpenSubKey returns null for a subkey that no
                        // longer exists; CheckAndResetPostponeStatus returns false for null and ?.
                        // skips the close.
                        CheckAndResetPostponeStatus(false, tempDevKey);
                        tempDevKey?.Close();
                    }
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exception in ProductObsoletePatch getting terminationReason for devices: " + ex.Message, DebugLog.IndentType.None);
                }

                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("CommonVariable.terminationReasonsInDevices: " + CommonVariable.terminationReasonsInDevices + "; CommonVariable.anyDeviceTerminated: " + CommonVariable.anyDeviceTerminated.ToString(), DebugLog.IndentType.None);
            }

            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Checking PC product", DebugLog.IndentType.None);

            // Runs even when the device loop threw, because that exception is caught above.
            return CheckAndResetPostponeStatus(true, CommonVariable.PCRegKey);
        }

        /// <summary>
        /// Reactivates a product postponed as Product Obsolete with FutureCampaignTask, but only
        /// within one year after its WSD date. Unlike DeletePC and DeleteDevice, it has no
        /// ResurrectionCount cap and leaves the termination values untouched.
        /// </summary>
        public static bool CheckAndResetPostponeStatus(bool isPCProduct, RegistryKey productKey)
        {
            if (productKey == null)
                return false;

            bool returnVal = false;

            try
            {
                // SimulateSKU overrides ProductNumber when it is present. spNum is used only in
                // the log line.
                string spNum = productKey.GetValue("SimulateSKU", productKey.GetValue("ProductNumber", string.Empty).ToString()).ToString();
                // For the PC, the serial comes from SimulateSerial, or else SerialNumber. For a
                // device, it is the last segment of the key path, e.g. a key ending in
                // Devices\ABC123 gives ABC123.
                string serial = isPCProduct ? productKey.GetValue("SimulateSerial", productKey.GetValue("SerialNumber", string.Empty).ToString()).ToString() : productKey.Name.Substring(productKey.Name.LastIndexOf("\\") + 1);

                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("CheckAndResetPostponeStatus: Entered for product: " + productKey.GetValue("ProductName", string.Empty).ToString() + " (" + serial + ":" + spNum + ")", DebugLog.IndentType.None);

                string postponeReasonValue = productKey.GetValue("PostponeReason", string.Empty).ToString();
                // This test and the scheduled task test below are exact and case-sensitive, unlike
                // the comparisons in deletePostponeRegistryKey.
                if (postponeReasonValue == "Product Obsolete")
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("postponeReasonValue is matched", DebugLog.IndentType.None);

                    string scheduledTask = productKey.GetValue("ScheduledTask", string.Empty).ToString();
                    if (scheduledTask == "FutureCampaignTask")
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("scheduledTask is matched", DebugLog.IndentType.None);

                        // An empty serial asks IISReport for the PC's data; a device passes its
                        // own serial.
                        string SN = "";
                        if (!isPCProduct) SN = serial;

                        // Parsed by Common.GetDateFromESString. The variable wed holds this WSD
                        // date; no WED value is read here.
                        DateTime wed = Common.GetDateFromESString(IISReport.GetWarrantyData("WSD", SN));

                        if (wed == DateTime.MinValue)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("No WSD or invalid in registry", DebugLog.IndentType.None);

                            return false;
                        }

                        // Example: a WSD 200 days ago puts WSD plus one year still ahead, so the
                        // product is reset. A WSD 400 days ago is outside the window, and the
                        // product stays postponed.
                        if (DateTime.Now < wed.AddYears(1))
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("All conditions satisfied for reactivation, proceeding with deleting IsObsolete, " +
                                    "PostponeDate and PostponeReason. Setting up resurrectionCode to Obs and deleting any warranty task for " + serial, DebugLog.IndentType.None);

                            productKey.DeleteValue("IsObsolete", false);
                            productKey.DeleteValue("PostponeReason", false);
                            productKey.DeleteValue("PostponeDate", false);
                            productKey.DeleteValue("ProductCheckDate", false);
                            productKey.SetValue("resurrectionCode", "Obs");
                            // Only devices lose their per-serial scheduled task here; the PC keeps
                            // its task.
                            if (!isPCProduct)
                                TaskScheduleManager.RemoveTask("WarrantyChecker_" + SN);

                            returnVal = true;
                        }
                        else
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Not within one year", DebugLog.IndentType.None);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in CheckAndResetPostponeStatus: " + ex.Message, DebugLog.IndentType.None);
            }

            return returnVal;
        }

        private static bool OSFailureResurrectionPatch()
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Starting *** OSFailureResurrectionPatch - Patch #10 **** ", DebugLog.IndentType.None);


            bool needToDeleteWhileEnabled = false;

            string reasonCode = "HPWSD failure";

            if (CommonVariable.currentWarrantyCheckerVersion >= new Version("5.21.0.0"))
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Current version is equal or higher than 5.21.0.0", DebugLog.IndentType.None);

                try
                {
                    // When an earlier patch already reset the PC, the whole call is skipped, so
                    // devices with this reason are not visited in this run.
                    if (!warrantyCheckerWasDeleted)
                    {
                        // CheckOptin is switched on for this call only. It is switched off again
                        // right after, so the patches that follow run without the opt-in
                        // requirement.
                        CheckOptin = true;
                        warrantyCheckerWasDeleted = deleteWarrantyCheckerRegistryKey(minDaysAfterTermination: 7, recurseDevices: true, deviceReason: reasonCode, resCode: "Wsd");
                        CheckOptin = false;
                    }

                    // Reports the shared flag, so this also returns true when an earlier patch did
                    // the reset.
                    needToDeleteWhileEnabled = warrantyCheckerWasDeleted;

                    if (needToDeleteWhileEnabled && DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("OSFailureResurrectionPatch Patch ran successfully", DebugLog.IndentType.None);
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exception in OSFailureResurrectionPatch Patch: " + ex.Message, DebugLog.IndentType.None);
                }
            }
            else
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Conditions not met - current version is not 5.21.0.0 or higher", DebugLog.IndentType.None);
            }

            return needToDeleteWhileEnabled;
        }

        private static bool RegionCodeResurrectionPatch()
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Starting *** RegionCodeResurrectionPatch - Patch #11 **** ", DebugLog.IndentType.None);


            bool needToDeleteWhileEnabled = false;

            string reasonCode = "Region Code Mismatch";

            if (string.Compare((CommonVariable.PCRegKey?.GetValue("PostponeReason", string.Empty).ToString()), reasonCode, true) == 0 && CommonVariable.countryCode == "US" && CommonVariable.currentWarrantyCheckerVersion >= new Version("6.18.0.0"))
            {
                // Resets the PC only, at least 7 whole days after PostponeDate, with code rgc.
                return deletePostponeRegistryKey(reasonCode, "FutureCampaignTask", "rgc", false, 7);
            }

            if (CommonVariable.terminationReasonValue == reasonCode && CommonVariable.currentWarrantyCheckerVersion >= new Version("5.17.0.0"))
            {
                try
                {
                    if (!warrantyCheckerWasDeleted)
                        warrantyCheckerWasDeleted = deleteWarrantyCheckerRegistryKey(minDaysAfterTermination: 7, recurseDevices: false, deviceReason: reasonCode, resCode: "rgc");

                    // As in OSFailureResurrectionPatch, this returns the shared flag, so a reset
                    // by an earlier patch also counts as true.
                    needToDeleteWhileEnabled = warrantyCheckerWasDeleted;

                    if (needToDeleteWhileEnabled && DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("RegionCodeResurrectionPatch Patch ran successfully", DebugLog.IndentType.None);
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exception in RegionCodeResurrectionPatch Patch: " + ex.Message, DebugLog.IndentType.None);
                }
            }

            return needToDeleteWhileEnabled;
        }

        /// <summary>
        /// For throttled patches: enabled at random (1 in randomMax) or always once endPatchDate has passed
        /// </summary>
        private static bool ThrottledEnable(int randomMax, string endPatchDate)
        {
            bool datePassed = false;    //check the endPatchDate
            // Next(0, randomMax) returns 0 to randomMax−1, and only a result of 1 enables. That
            // gives one chance in four for randomMax 4, and no chance for randomMax 1.
            int result = new Random().Next(0, randomMax);

            // An empty date leaves the random draw as the only way to enable.
            if (endPatchDate != string.Empty)
            {
                DateTime now = DateTime.Now;
                DateTime end;
                try
                {
                    // DateTime.Parse uses the current culture's rules. An unparsable date disables
                    // the patch outright, even when the draw came out as 1.
                    end = DateTime.Parse(endPatchDate);
                }
                catch { return false; }

                if (DateTime.Compare(now, end) > 0)
                {
                    datePassed = true;

                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("ThrottledEnable: date past", DebugLog.IndentType.None);
                }
            }

            // The non-short-circuit | is applied to two booleans that are already computed, so it
            // gives the same result as ||.
            return (result == 1 | datePassed);
        }
        /// <summary>
        /// Method to run specific resurrection patches
        /// </summary>
        private static void ApplyCommonPatches()
        {
            // Order matters. The patches share warrantyCheckerWasDeleted, so the first one to
            // reset the PC wins and later ones skip the PC. Several still overwrite
            // resurrectionCode when the flag is already set. Each patch below runs regardless of
            // earlier results, because all are evaluated into locals before the combined test.
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Starting ********* ApplyCommonPatches ********* ", DebugLog.IndentType.None);

            // Not Throttled
            // Patch #3
            bool unsupportedCountry = UnSupportedCountryResurrectionPatch();
            bool plNotEligible = PLNotEligibleResurrectionPatch();

            // Returns the shared flag, so it is also true when either patch before it reset the
            // PC.
            bool carePackDetected = CarePackDetectedResurrectionPatch();

            // Throttled patch out of pool
            // Patch #5
            bool unknownCategory = UnknownCategoryResurrectionPatch();

            // Patch #8
            bool serviceOfferOptIn = ServiceOfferOptInResurrectionPatch();

            // Patch #10
            bool osFailure = OSFailureResurrectionPatch();

            // Patch #11
            bool regionCode = RegionCodeResurrectionPatch();

            // Resets the PC postponed as Campaign expired for US product line KV once its EOS date
            // has passed.
            bool campaignExpired = ResurrectCampaignExpired();

            //Fixing scheduled task issue on terminated account
            bool osError = OSErrorResurrectionPatch();

            // Runs TerminatedResurrectionPatch first, and the postponed Alt+F4 reset only when
            // that returns false.
            bool userHitAltF4 = ResurrectUserHitAltF4();

            bool ewCampaign = EWCampaignPatch();

            // ScheduledTaskPatch sits inside the || chain, so it runs, and writes its msc code,
            // only when every other patch returned false.
            if (unsupportedCountry || plNotEligible || unknownCategory || serviceOfferOptIn || osFailure || regionCode || campaignExpired || osError || userHitAltF4
                  || ewCampaign || carePackDetected || ScheduledTaskPatch())
            {
                needsToBeInstalled = true;
            }

            // Runs after the reinstall decision. When needsToBeInstalled is set, Main's /Install
            // run follows and no separate start is made. Otherwise the checker is started with no
            // arguments and is not awaited.
            if (ProductObsoletePatch())
            {
                if (!needsToBeInstalled)
                {
                    // if needed to rereg, should have already done it above.  Only rereg if patches did not run already.
                    RunWarrantyChecker("", false);
                }
            }

        }

        private static bool CarePackDetectedResurrectionPatch()
        {
            if (!Predicates.CWEnabledCountry() || CommonVariable.currentWarrantyCheckerVersion < new Version("6.22.0.0"))
                return false;

            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Starting ********* CarePackDetectedResurrectionPatch ********* ", DebugLog.IndentType.None);

            try
            {
                string termReason = "Care pack detected";

                // The PC part is tried only when Predicates.CWEnabledPC holds. The device loop
                // below runs either way.
                if (Predicates.CWEnabledPC())
                {
                    // CED and WED are read with an empty serial for the PC. Without a CED value,
                    // nothing happens for the PC.
                    string cedStr = IISReport.GetWarrantyData("CED", "");
                    string wedStr = IISReport.GetWarrantyData("WED", "");
                    if (!string.IsNullOrEmpty(cedStr))
                    {
                        DateTime ced = Common.GetDateFromESString(cedStr);
                        DateTime wed = Common.GetDateFromESString(wedStr);
                        // The later of the two dates starts a 30-day window. Example: CED 40 days
                        // ago and WED 10 days ago gives WED, and now falls inside the window. With
                        // both 40 days ago, now falls outside.
                        if (wed > ced)
                            ced = wed;

                        if (DateTime.Now >= ced && DateTime.Now < ced.AddDays(30))
                        {
                            // Keeps the shared flag when an earlier patch has already set it.
                            warrantyCheckerWasDeleted |= deletePostponeRegistryKey(termReason, "FutureCampaignTask", "cwr", false, 0);
                            // Falls back to a termination reset with the same reason and no
                            // waiting period, when no reset has happened yet and the PC is marked
                            // terminated.
                            if (!warrantyCheckerWasDeleted && CommonVariable.terminatedValue)
                                warrantyCheckerWasDeleted = deleteWarrantyCheckerRegistryKey(minDaysAfterTermination: 0, deviceReason: termReason, resCode: "cwr");
                        }

                    }

                }

                // A failure anywhere in the device loop goes to the catch below, which logs the
                // full exception and leaves the flag as it is.
                string[] devices = CommonVariable.DevicesRegKey.GetSubKeyNames();

                foreach (string d in devices)
                {
                    RegistryKey tempDevKey = CommonVariable.DevicesRegKey.OpenSubKey(d, true);
                    string cedStr = IISReport.GetWarrantyData("CED", d);
                    string wedStr = IISReport.GetWarrantyData("WED", d);
                    if (!string.IsNullOrEmpty(cedStr))
                    {
                        DateTime ced = Common.GetDateFromESString(cedStr);
                        DateTime wed = Common.GetDateFromESString(wedStr);
                        if (wed > ced)
                            ced = wed;

                        // Devices use the same 30-day window, computed from their own CED and WED,
                        // and also need Predicates.CWEnabledPrinter to accept their
                        // ProductLineCode.
                        if (DateTime.Now >= ced && DateTime.Now < ced.AddDays(30) && Predicates.CWEnabledPrinter(RegUtil.GetValueAsString(tempDevKey, "ProductLineCode", null)))
                        {
                            // A matching postponement with FutureCampaignTask is tried first.
                            // Otherwise, a termination with the same reason qualifies when the
                            // terminated value converts to true. Convert.ToBoolean throws on a
                            // string other than true or false, which ends the loop.
                            if (string.Compare(termReason, RegUtil.GetValueAsString(tempDevKey, "PostponeReason", null), true) == 0 && string.Compare(RegUtil.GetValueAsString(tempDevKey, "ScheduledTask", null), "FutureCampaignTask", true) == 0)
                            {
                                DeleteDevice(tempDevKey, "cwr");
                            }
                            else if (string.Compare(termReason, RegUtil.GetValueAsString(tempDevKey, "TerminationReason", null), true) == 0 && Convert.ToBoolean(tempDevKey.GetValue("terminated", "false")))
                            {
                                DeleteDevice(tempDevKey, "cwr");
                            }
                        }

                    }

                    tempDevKey.Close();
                }

            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage(ex.ToString(), DebugLog.IndentType.None);
            }

            // Returns the shared flag, not only this patch's PC result. Device resets never set
            // it.
            return warrantyCheckerWasDeleted;
        }

        private static bool ResurrectCampaignExpired()
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Starting ********* ResurrectCampaignExpired ********* ", DebugLog.IndentType.None);

            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Country code: " + CommonVariable.userCountryCode, DebugLog.IndentType.None);

            // Uses userCountryCode, not the countryCode used by the other checks.
            if (CommonVariable.userCountryCode != "US")
                return false;

            // EOSDate2 is preferred; EOSDate is the fallback.
            string dateEOS = RegUtil.GetValueAsString(CommonVariable.PCRegKey, "EOSDate2", null);
            if (string.IsNullOrEmpty(dateEOS))
                dateEOS = RegUtil.GetValueAsString(CommonVariable.PCRegKey, "EOSDate", null);

            DateTime dateEOSParsed = DateTime.MinValue;

            try
            {
                dateEOSParsed = Convert.ToDateTime(dateEOS);
            }
            catch { }

            // Unlike the EOS rule in deleteWarrantyCheckerRegistryKey, a missing or unparsable
            // date counts as passed here. Year 1 is DateTime.MinValue, which Convert.ToDateTime
            // also returns for a null string.
            if (dateEOSParsed.Year == 1 || (DateTime.Now >= dateEOSParsed))
            {
                if (pl == "KV" && CommonVariable.currentWarrantyCheckerVersion >= new Version("6.0.0.0"))
                    return deletePostponeRegistryKey("Campaign expired", "FutureCampaignTask", "dxd");
            }

            return false;
        }

        private static bool ResurrectUserHitAltF4()
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Starting ********* ResurrectUserHitAltF4 ********* ", DebugLog.IndentType.None);

            bool returnVal = false;

            // Let the terminated resurrection take it's place first.
            returnVal = TerminatedResurrectionPatch();

            // TerminatedResurrectionPatch returns only the PC result, so when it reset only
            // devices, the postponed path below still runs.
            if (!returnVal)
            {
                // Covers the PC and devices postponed for User hit Alt+F4 under
                // FutureCampaignTask. The 7-day minimum from PostponeDate applies to the PC only.
                returnVal = deletePostponeRegistryKey("User hit Alt+F4", "FutureCampaignTask", "Uha", true, 7);
            }

            return returnVal;
        }

        /// <summary>
        /// The reset result is kept in warrantyCheckerWasDeleted and returned.
        /// </summary>
        private static bool TerminatedResurrectionPatch()
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Starting *** TerminatedResurrectionPatch *** ", DebugLog.IndentType.None);

            bool needToDeleteWhileEnabled = false;

            // Needs the PC or any device to be terminated, and the Alt+F4 reason to appear in the
            // PC's reason or in the combined device reasons.
            if (CommonVariable.terminatedValue || CommonVariable.anyDeviceTerminated)
            {
                string reasonCode = "User hit Alt+F4";

                if (CommonVariable.terminationReasonValue.Contains(reasonCode) || CommonVariable.terminationReasonsInDevices.Contains(reasonCode))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("termination Reason Value matched", DebugLog.IndentType.None);

                    try
                    {
                        // Resets the PC and devices at least 7 whole days after termination, with
                        // an exact reason match and code Uha.
                        needToDeleteWhileEnabled = deleteWarrantyCheckerRegistryKey(minDaysAfterTermination: 7, recurseDevices: true, deviceReason: reasonCode, resCode: "Uha");
                        warrantyCheckerWasDeleted |= needToDeleteWhileEnabled;

                        // Only decides whether to log. A match in the device reasons logs success
                        // even when no device was actually reset.
                        if (needToDeleteWhileEnabled || CommonVariable.terminationReasonsInDevices.Contains(reasonCode))
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("TerminatedResurrectionPatch Patch ran successfully", DebugLog.IndentType.None);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Exception in TerminatedResurrectionPatch Patch: " + ex.Message, DebugLog.IndentType.None);
                    }
                }
                else
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("termination Reason Value does not require resurrection", DebugLog.IndentType.None);
                }
            }

            return needToDeleteWhileEnabled;
        }

        /// <summary>
        /// Flags a PC that has no scheduled task even though it is neither terminated nor obsolete,
        /// and marks it msc so that ApplyCommonPatches requests a reinstall.
        /// </summary>
        private static bool ScheduledTaskPatch()
        {
            // Unless the shared machine flag tested here is set, nothing is checked and false is
            // returned.
            if (!CommonVariable.IsHPMachine)
                return false;

            // Terminated and IsObsolete count as set only when they read true, ignoring case.
            // Missing values read as null and compare unequal, so they count as unset.
            bool returnVal = string.IsNullOrEmpty(RegUtil.GetValueAsString(CommonVariable.PCRegKey, "ScheduledTask", null)) && string.Compare(RegUtil.GetValueAsString(CommonVariable.PCRegKey, "Terminated", null), "true", true) != 0 && string.Compare(RegUtil.GetValueAsString(CommonVariable.PCRegKey, "IsObsolete", null), "true", true) != 0;
            // The write's success is not checked. True is returned even if setResurrectionCode
            // fails.
            if (returnVal)
                setResurrectionCode("msc");
            return returnVal;
        }

        /// <summary>
        /// Re-runs the checker with no arguments for an installed PC waiting on
        /// Reminder60BeforeEDTask, once the warranty has run at least 180 days and more than 60
        /// days remain before WED.
        /// </summary>
        private static void ReactivateHPWC()
        {
            // Returns without action when LastDialogVersion is missing or empty.
            string version = RegUtil.GetValueAsString(CommonVariable.PCRegKey, "LastDialogVersion", null);
            if (string.IsNullOrEmpty(version))
                return;

            if (string.Compare(RegUtil.GetValueAsString(CommonVariable.PCRegKey, "ScheduledTask", null), "Reminder60BeforeEDTask", true) != 0)
                return;

            string wsdstr = IISReport.GetWarrantyData("WSD", "");
            string wedstr = IISReport.GetWarrantyData("WED", "");
            // Both warranty dates must be present; otherwise there is nothing to measure the
            // window against.
            if (string.IsNullOrEmpty(wsdstr) || string.IsNullOrEmpty(wedstr))
                return;

            try
            {
                DateTime wsd = Common.GetDateFromESString(wsdstr);
                DateTime wed = Common.GetDateFromESString(wedstr);

                // new Version throws on malformed text, and the empty catch then turns the whole
                // check into a no-op.
                if (CommonVariable.currentWarrantyCheckerVersion >= new Version("6.3.0.0") && new Version(version) >= new Version("6.2.0.11"))
                {
                    if (pl == "6J" || pl == "KV" || pl == "1M")
                    {
                        // Example: WSD 200 days ago and WED 300 days ahead passes both bounds.
                        // With WED 50 days ahead, it fails, because now is already past WED minus
                        // 60 days.
                        if (DateTime.Now >= wsd.AddDays(180) && DateTime.Now < wed.AddDays(-60))
                        {
                            RunWarrantyChecker("", false);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private static bool OSErrorResurrectionPatch()
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Starting ********* OSErrorResurrectionPatch ********* ", DebugLog.IndentType.None);

            // Both the termination resets and the postponed reset below depend on this version and
            // opt-in gate.
            if (CommonVariable.currentWarrantyCheckerVersion < new Version("6.4.0.0") || !CommonVariable.IsWarrantyOptedIn)
                return false;

            bool returnVal = false;
            if (CommonVariable.terminatedValue || CommonVariable.anyDeviceTerminated)
            {
                List<string> termReasons = new List<string>();
                // Each listed reason is tried in turn, and several can match. After the first PC
                // reset, the shared flag makes later calls skip the PC, while devices are still
                // visited.
                termReasons.AddRange(new string[] { "Too many HPWSD calls", "ES error 416/418/214", "ES errors after 3 rechecks" });
                foreach (string param in termReasons)
                {
                    if (CommonVariable.terminationReasonValue.Contains(param) || CommonVariable.terminationReasonsInDevices.Contains(param))
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("termination Reason Value matched", DebugLog.IndentType.None);

                        // Termination resets for these reasons need service offers turned on. The
                        // postponed reset at the end does not.
                        if (CommonVariable.NotifyServiceOffers == 1)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("CommonVariable.NotifyServiceOffers is 1, resurrection qualified", DebugLog.IndentType.None);

                            try
                            {
                                string resCode = string.Empty;
                                // Maps each reason to its own resurrection code, stored on every
                                // product this call resets.
                                switch (param)
                                {
                                    case "Too many HPWSD calls":
                                        resCode = "twc";
                                        break;
                                    case "ES error 416/418/214":
                                        resCode = "eer";
                                        break;
                                    case "ES errors after 3 rechecks":
                                        resCode = "ea3";
                                        break;
                                }

                                // No waiting period applies. For the first listed reason, the
                                // ESCount rule inside the call also applies.
                                if (deleteWarrantyCheckerRegistryKey(minDaysAfterTermination: 0, recurseDevices: true, deviceReason: param, resCode: resCode))
                                {
                                    returnVal = true;
                                    warrantyCheckerWasDeleted = true;
                                }

                            }
                            catch (Exception ex)
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("Exception in ServiceOfferOptInResurrectionPatch Patch: " + ex.Message, DebugLog.IndentType.None);
                            }
                        }
                        else
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("CommonVariable.NotifyServiceOffers is still 0, not resurrecting", DebugLog.IndentType.None);
                        }
                    }
                }
            }

            // Runs whether or not anything was terminated. A PC or device postponed with this
            // reason under FutureCampaignTask is reset with code ea3 and no minimum wait.
            if (deletePostponeRegistryKey("ES errors after 3 rechecks", "FutureCampaignTask", "ea3", true))
            {
                warrantyCheckerWasDeleted = true;
                returnVal = true;
            }

            return returnVal;
        }

        private static bool EWCampaignPatch()
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Starting *** EWCampaignPatch - **** ", DebugLog.IndentType.None);


            if (CommonVariable.currentWarrantyCheckerVersion < new Version("6.14.0.0"))
                return false;

            bool needToDeleteWhileEnabled = false;



            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Current version is equal or higher than 6.14.0.0", DebugLog.IndentType.None);

            try
            {
                string version = RegUtil.GetValueAsString(CommonVariable.PCRegKey, "LastDialogVersion", null);

                if (!string.IsNullOrEmpty(version) && new Version(version) < new Version("6.14.0.0") && CommonVariable.lastCampaign == 1 && !warrantyCheckerWasDeleted && string.Compare(CommonVariable.scheduledTask, "FutureCampaignTask", true) == 0)
                {
                    string wedStr = IISReport.GetWarrantyData("WED", "");

                    if (!string.IsNullOrEmpty(wedStr))
                    {
                        DateTime wed = Common.GetDateFromESString(wedStr);

                        // The window includes WED minus 60 days and excludes WED minus 15. WED 30
                        // days ahead qualifies; WED 10 days ahead does not.
                        if (DateTime.Now >= wed.AddDays(-60) && DateTime.Now < wed.AddDays(-15))
                        {

                            DateTime last = DateTime.MinValue;
                            string lastStr = RegUtil.GetValueAsString(CommonVariable.PCRegKey, "LastDialogDate", null);

                            if (!string.IsNullOrEmpty(lastStr))
                            {
                                try
                                {
                                    last = Convert.ToDateTime(lastStr);
                                }
                                catch { }
                            }
                            DateTime postponeDate = DateTime.MinValue;
                            string postponeStr = RegUtil.GetValueAsString(CommonVariable.PCRegKey, "PostponeDate", null);

                            if (!string.IsNullOrEmpty(postponeStr))
                            {
                                try
                                {
                                    postponeDate = Convert.ToDateTime(postponeStr);
                                }
                                catch { }
                            }
                            DateTime warrantyDate;
                            // warrantyDate is the later of LastDialogDate and PostponeDate, using
                            // whichever parsed. With neither, it stays DateTime.MinValue, which
                            // passes both tests below.
                            if (last == DateTime.MinValue)
                                warrantyDate = postponeDate;
                            else if (postponeDate == DateTime.MinValue)
                                warrantyDate = last;
                            else if (last >= postponeDate)
                                warrantyDate = last;
                            else
                                warrantyDate = postponeDate;

                            // Check that WED is at least 60 days after the last or postpone date and 7 days have passed since it
                            if (wed >= warrantyDate.AddDays(60) && DateTime.Now >= warrantyDate.AddDays(7))
                            {
                                // Example: WED 30 days ahead and a last dialog 50 days ago give a
                                // gap of 80 days and 50 days elapsed, so the PC is reset with ewr.
                                // A postponement 10 days ago would instead make warrantyDate 10
                                // days ago and the gap 40 days, so nothing happens.
                                needToDeleteWhileEnabled = DeletePC("ewr");
                            }
                        }
                    }
                }

                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Looking to resurrect devices", DebugLog.IndentType.None);

                // Without a devices key, only the PC result is returned.
                if (CommonVariable.DevicesRegKey == null)
                    return needToDeleteWhileEnabled;

                string[] devices = CommonVariable.DevicesRegKey.GetSubKeyNames();

                foreach (string d in devices)
                {
                    RegistryKey tempDevKey = CommonVariable.DevicesRegKey.OpenSubKey(d, true);

                    version = RegUtil.GetValueAsString(tempDevKey, "LastDialogVersion", null);

                    // The device's campaign marker is its own lastCampaign value, defaulting to 0.
                    // Registry names ignore case, so this is the same LastCampaign value that
                    // DeleteDevice removes.
                    int lastCampaign = Convert.ToInt16(tempDevKey.GetValue("lastCampaign", "0"));

                    // Same rules as for the PC, but without the shared-flag check, because devices
                    // are reset independently.
                    if (!string.IsNullOrEmpty(version) && new Version(version) < new Version("6.14.0.0") && lastCampaign == 1 && string.Compare(RegUtil.GetValueAsString(tempDevKey, "ScheduledTask", null), "FutureCampaignTask", true) == 0)
                    {
                        string wedStr = IISReport.GetWarrantyData("WED", d);

                        if (!string.IsNullOrEmpty(wedStr))
                        {
                            DateTime wed = Common.GetDateFromESString(wedStr);

                            if (DateTime.Now >= wed.AddDays(-60) && DateTime.Now < wed.AddDays(-15))
                            {
                                DateTime last = DateTime.MinValue;
                                string lastStr = RegUtil.GetValueAsString(tempDevKey, "LastDialogDate", null);

                                if (!string.IsNullOrEmpty(lastStr))
                                {
                                    try
                                    {
                                        last = Convert.ToDateTime(lastStr);
                                    }
                                    catch { }
                                }
                                DateTime postponeDate = DateTime.MinValue;
                                string postponeStr = RegUtil.GetValueAsString(tempDevKey, "PostponeDate", null);

                                if (!string.IsNullOrEmpty(postponeStr))
                                {
                                    try
                                    {
                                        postponeDate = Convert.ToDateTime(postponeStr);
                                    }
                                    catch { }
                                }
                                DateTime warrantyDate;
                                if (last == DateTime.MinValue)
                                    warrantyDate = postponeDate;
                                else if (postponeDate == DateTime.MinValue)
                                    warrantyDate = last;
                                else if (last >= postponeDate)
                                    warrantyDate = last;
                                else
                                    warrantyDate = postponeDate;

                                // Check that WED is at least 60 days after the last or postpone date and 7 days have passed since it
                                if (wed >= warrantyDate.AddDays(60) && DateTime.Now >= warrantyDate.AddDays(7))
                                {
                                    // The result is ignored; a device at the cap simply stays as
                                    // it is.
                                    DeleteDevice(tempDevKey, "ewr");
                                }
                            }
                        }

                    }

                    tempDevKey.Close();
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in deleteWarrantyCheckerRegistryKey: " + ex.Message, DebugLog.IndentType.None);
            }

            // Only the PC result is returned; device resets do not change it.
            return needToDeleteWhileEnabled;
        }

        /// <summary>
        /// Resets one device's termination, dialog and postpone values, records resCode, increments
        /// ResurrectionCount and removes the device's scheduled task. At 10 or more resets it
        /// returns false and changes nothing.
        /// </summary>
        private static bool DeleteDevice(RegistryKey deviceKey, string resCode)
        {
            // A count that is not numeric throws to the caller's catch before anything is deleted.
            int resCount = Convert.ToInt16(deviceKey.GetValue("ResurrectionCount", "0"));
            if (resCount >= 10)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Number of resurrections reached or exceeded limit of 10 for a device, not resurrecting anymore", DebugLog.IndentType.None);
                return false;
            }

            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Proceeding with deleting registry keys for device: " + deviceKey.Name, DebugLog.IndentType.None);


            deviceKey.DeleteValue("Terminated", false);
            deviceKey.DeleteValue("TerminationReason", false);
            deviceKey.DeleteValue("TerminationDate", false);
            deviceKey.DeleteValue("ESCount", false);
            deviceKey.DeleteValue("ReminderCount", false);
            deviceKey.DeleteValue("LastCampaign", false);
            deviceKey.DeleteValue("LastDialog", false);
            deviceKey.DeleteValue("LastDialogDate", false);
            deviceKey.DeleteValue("ScheduledTask", false);
            deviceKey.SetValue("resurrectionCode", resCode);
            deviceKey.DeleteValue("PostponeReason", false);
            deviceKey.DeleteValue("PostponeDate", false);
            resCount++;
            deviceKey.SetValue("ResurrectionCount", resCount.ToString());
            // The serial is the last segment of the key path, the same one
            // CheckAndResetPostponeStatus uses for devices, so the task name WarrantyChecker_ plus
            // serial matches there too.
            string SN = deviceKey.Name.Substring(deviceKey.Name.LastIndexOf("\\") + 1);
            TaskScheduleManager.RemoveTask("WarrantyChecker_" + SN);

            return true;
        }

        /// <summary>
        /// Full PC reset used by the postpone paths. It clears the termination, dialog and postpone
        /// values, drops Install and Version from the checker key, records resCode, increments
        /// ResurrectionCount and removes the PC's task. At 10 or more resets it changes nothing and
        /// returns false.
        /// </summary>
        private static bool DeletePC(string resCode)
        {
            int resCount = Convert.ToInt16(CommonVariable.PCRegKey.GetValue("ResurrectionCount", "0"));
            if (resCount >= 10)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Number of resurrections reached or exceeded limit of 10 for a device, not resurrecting anymore", DebugLog.IndentType.None);
                return false;
            }


            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Proceeding with deleting registry keys for PC", DebugLog.IndentType.None);

            // Clean up Install registry
            CommonVariable.WarrantyCheckerRegKey.DeleteValue("Install", false);

            CommonVariable.PCRegKey.DeleteValue("Terminated", false);
            CommonVariable.PCRegKey.DeleteValue("TerminationReason", false);
            CommonVariable.PCRegKey.DeleteValue("TerminationDate", false);
            CommonVariable.PCRegKey.DeleteValue("ESCount", false);
            CommonVariable.PCRegKey.DeleteValue("ReminderCount", false);
            CommonVariable.PCRegKey.DeleteValue("LastCampaign", false);
            CommonVariable.PCRegKey.DeleteValue("LastDialog", false);
            CommonVariable.PCRegKey.DeleteValue("LastDialogDate", false);
            CommonVariable.PCRegKey.DeleteValue("ScheduledTask", false);
            // Unlike the reset in deleteWarrantyCheckerRegistryKey, the postponement is also
            // cleared here, so the same postpone reason will not match again in a later run.
            CommonVariable.PCRegKey.DeleteValue("PostponeReason", false);
            CommonVariable.PCRegKey.DeleteValue("PostponeDate", false);

            // adding this so patches don't keep resurrecting this PC
            CommonVariable.WarrantyCheckerRegKey.DeleteValue("Version", false);
            CommonVariable.PCRegKey.SetValue("resurrectionCode", resCode);

            resCount++;

            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("Setting ResurrectionCount to " + resCount.ToString(), DebugLog.IndentType.None);

            CommonVariable.PCRegKey.SetValue("ResurrectionCount", resCount.ToString());

            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("deleteWarrantyCheckerRegistryKey - registry values are deleted for PC", DebugLog.IndentType.None);

            // SimulateSerial overrides SerialNumber, the same source CheckAndResetPostponeStatus
            // uses for the PC serial.
            string SN = CommonVariable.PCRegKey.GetValue("SimulateSerial", CommonVariable.PCRegKey.GetValue("SerialNumber", string.Empty).ToString()).ToString();

            TaskScheduleManager.RemoveTask("WarrantyChecker_" + SN);

            return true;
        }
    }
}
