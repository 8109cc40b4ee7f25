/*
 * Builds install paths from OS and process bitness plus static version flags, and turns compact
 * digit strings into dates. The static constructor sets the flags so HPSAPath picks the newer
 * folder name unless a caller changes IsHPSA9OrHigher. ProgramFilesPath feeds HPSAPath, and both
 * are recomputed on each read.
 */
using System;
using System.IO;
using System.Windows.Forms;
using IXVEVO.SupportFramework.Common.Utilities;

namespace WarrantyObjectChecker
{
    class Common
    {
        #region ---- HPSA Versioning Variables ----

        public static bool IsHPSA8 { get; set; }
        public static bool IsHPSA9OrHigher { get; set; }

        //Warranty reg path has changed with WSD agent to HPSA. This will ensure as required.
        static Common()
        {
            IsHPSA8 = false;
            IsHPSA9OrHigher = true;
        }

        #endregion

        public static bool Is64BitSystem   {
            get
            {
                // A 64-bit Windows has a syswow64 folder; the check looks for a file there in the
                // Windows folder rather than asking the OS, and is false where there is none.
                return File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\syswow64\notepad.exe");
            }
        }
        /// <summary>
        /// True only when pointers are 8 bytes; a 4-byte or any other size gives false.
        /// </summary>
        public static bool Is64BitProcess
        {
            get
            {
                bool b = false;
                if (IntPtr.Size == 8)
                {
                    b = true;
                }
                else
                {
                    if (IntPtr.Size == 4)
                    {
                        b = false;
                    }
                }
                return b;
            }
        }

        /// <summary>
        /// On a 64-bit system the result names the (x86) folder: a path already ending in (x86) is
        /// kept, and a 64-bit process gets " (x86)" appended, so "C:\Program Files" becomes
        /// "C:\Program Files (x86)". Elsewhere the folder comes back unchanged.
        /// </summary>
        public static string ProgramFilesPath
        {
            get
            {
                string pfiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                return (Is64BitSystem) ? 
                        (pfiles.EndsWith("(x86)")) ? pfiles : pfiles + ((Is64BitProcess? @" (x86)" : "" ))
                    : pfiles;

            }
        }

        public static string HPSAPath
        {
            get
            {
                if (IsHPSA9OrHigher)
                {
                    // The trailing backslash lets callers append relative names directly, as
                    // CommonVariable does with Resources\HPWarrantyCheck.
                    return ProgramFilesPath + @"\HP\HP Support Framework\";
                }
                else
                {
                    return ProgramFilesPath + @"\Hewlett-Packard\HP Support Framework\";
                }
            }

        }

        public static DateTime GetDateFromESString(string dateStr)
        {
            // Reads the first four characters as the year, the next two as the month and the rest
            // as the day. Short, non-numeric or out-of-range input throws, is logged, and leaves
            // DateTime.MinValue, which callers can treat as no date.
            DateTime dt = DateTime.MinValue;
            try
            {
                int year = Convert.ToInt32(dateStr.Substring(0, 4));
                int month = Convert.ToInt32(dateStr.Substring(4, 2));
                int day = Convert.ToInt32(dateStr.Substring(6));
                dt = new DateTime(year, month, day);
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage($"Exception in GetDateFromESString converting datetime for {dateStr} : " + ex.Message);
            }
            return dt;
        }      

    }
}
