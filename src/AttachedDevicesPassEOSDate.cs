using System;
using Microsoft.Win32;
using IXVEVO.SupportFramework.Common.Utilities;

namespace WarrantyObjectChecker
{
    /// <summary>
    /// Implements ICheck by scanning every subkey under the Devices key; with no Devices key the
    /// result is false.
    /// </summary>
    internal class AttachedDevicesPassEOSDate : ICheck
    {
        /// <summary>
        /// returns true if any device in our list of attached devices has reached EOS
        /// if this specific device doesn't specify a date, the laptop's date applies. If the laptop doesn't specify a date, false is returned.
        /// </summary>
        /// <returns></returns>
        public bool Check()
        {
            bool returnVal = false;

            if (CommonVariable.DevicesRegKey != null)
            {
                foreach (string deviceSubKeyName in CommonVariable.DevicesRegKey.GetSubKeyNames())
                {
                    string EOSDate2;
                    using (RegistryKey deviceKey = CommonVariable.DevicesRegKey.OpenSubKey(deviceSubKeyName))
                        EOSDate2 = RegUtil.GetValueAsString(deviceKey, "EOSDate2");
                    // A device with no EOSDate2 value falls back to the PC's EOSDate, so all
                    // devices share one date when none set their own.
                    if (string.IsNullOrEmpty(EOSDate2))
                    {
                        //use the laptop's
                        EOSDate2 = RegUtil.GetValueAsString(CommonVariable.PCRegKey, "EOSDate");
                    }
                        
                    // MinValue stands for "no usable date"; an unparsable or empty string leaves
                    // it in place and the device is skipped.
                    DateTime EOSDate = DateTime.MinValue;
                    try
                    {
                        EOSDate = Convert.ToDateTime(EOSDate2);
                    }
                    catch { }
                    if (EOSDate != DateTime.MinValue)
                    {
                        // Returns on the first device whose date is today or earlier; later
                        // devices are not read.
                        if (DateTime.Now >= EOSDate) return true;
                    }
                }
            }

            return returnVal;
        }
    }
}
