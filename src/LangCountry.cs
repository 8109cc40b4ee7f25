/*
 * Works out the user's country and language-country code and loads product region codes from an
 * embedded XML mapping. Instance methods query the Windows GeoID API, using a nation GeoID
 * captured at construction and a reusable text buffer. GetCountryCodeForCurrentUser finds a SID
 * through GetSIDValue, which calls GetSidFromPid, which calls GetPrimaryToken. It then reads that
 * user's Nation number from HKEY_USERS and maps it to a two-letter code, falling back to
 * GetCountryCode. GetProductRegionCodesForCountry is static and caches one RegionInfo for the last
 * country requested.
 */
using IXVEVO.SupportFramework.Common.Utilities;
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security.Permissions;
using Microsoft.Win32;
using System.Xml;
using System.Globalization;
using System.Reflection;

namespace WarrantyObjectChecker
{
    /// <summary>
    /// Each instance holds the GeoID read at construction and its own 64-character buffer; the SID
    /// helpers and the region-code lookup are static and need no instance.
    /// </summary>
    public class LangCountry 
    {
        /// <summary>
        /// GetGeoInfo - GEOTYPE values. Windows API 6.1.7600.
        /// </summary>
        private const int GEO_NATION = 0x0001;         // geographical location (ie, telephone country code, which may take into 
        // account the MachineType), corresponds to locale data's sCountry (a 
        // local constant v. a native constant
        private const int GEO_LATITUDE = 0x0002;       // latitude
        private const int GEO_LONGITUDE = 0x0003;      // longitude
        private const int GEO_ISO2 = 0x0004;           // ISO 3166 2-letter code, corresponds to locale data's sISO3166CtryName 
        //  which is stored in locale.nls
        private const int GEO_ISO3 = 0x0005;           // ISO 3166 3-letter code, such as USA for the United States. 
        /// <summary>
        /// This is the only GeoType passed in this class. Both code getters request it and differ
        /// only in how they cut the returned text.
        /// </summary>
        private const int GEO_RFC1766 = 0x0006;        // RFC 1766 standard. This format is 2-letter language-country, such as en-us or x-system. 
        private const int GEO_LCID = 0x0007;           // LCID
        private const int GEO_FRIENDLYNAME = 0x0008;   // friendly name e.g. "United States" - use specified order/locale (from GetUserDefaultLangID
        private const int GEO_OFFICIALNAME = 0x0009;   // official name e.g "United States of America"
        private const int GEO_TIMEZONES = 0x000A;      // reserved
        private const int GEO_OFFICIALLANGUAGES = 0x000B;    // Official Language(s) e.g. ENU for en-us region, corresponds to locale data's sEngLanguage  - localized ENG version  

        /// <summary>
        /// Passed once by the constructor so that gId is a nation-level GeoID.
        /// </summary>
        private const int GEOCLASS_NATION = 16;
        private const int GEOCLASS_REGION = 14;

        /// <summary>
        /// This is the error code that is returned from the GetUserGeoID() 
        /// </summary>
        const int GEOID_NOT_AVAILABLE = -1;

        //Retrieves the geographical location identifier of the user for the given geo class.
        [DllImport("Kernel32.dll", EntryPoint = "GetUserGeoID", CharSet = CharSet.Auto)]
        private static extern int GetUserGeoID(
                    int geoclass);

        //Retrieves information about a geographical location. 
        [DllImport("Kernel32.dll", EntryPoint = "GetGeoInfoA", CharSet = CharSet.Auto)]
        private static extern int GetGeoInfo(
                    int geoid,        //geographical location identifier
                    int GeoType,      //type of information to retrieve
                    [MarshalAs(UnmanagedType.LPStr)]
                    StringBuilder lpGeoData, //information buffer
                    int cchData,      //size of the information buffer, in wide characters
                    int langid);      //language identifier

        #region "GetSID"
        //Required Constants>>
        private const uint TOKEN_DUPLICATE = 0x0002;
        /// <summary>
        /// The duplicate needs query rights so that GetTokenInformation can read TokenUser from it.
        /// </summary>
        private const uint TOKEN_QUERY = 0x0008;
        /// <summary>
        /// OR-ed with TOKEN_DUPLICATE and TOKEN_QUERY for DuplicateTokenEx: 0x1 | 0x2 | 0x8 = 0xB.
        /// </summary>
        private const uint TOKEN_ASSIGN_PRIMARY = 0x0001;

        /// <summary>
        /// Sequential layout mirrors the Win32 field order. nLength must hold the marshaled size,
        /// which GetPrimaryToken sets before the call. The zero descriptor gives the new token
        /// default security, and bInheritHandle false makes it non-inheritable.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct SECURITY_ATTRIBUTES
        {
            public uint nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        /// <summary>
        /// Structs are sequential by default, so this matches the native pair of a SID pointer and
        /// attribute flags. Sid points into the native buffer it was read from, not into managed
        /// memory.
        /// </summary>
        public struct SID_AND_ATTRIBUTES
        {
            internal IntPtr Sid;
            internal int Attributes;
        }

        /// <summary>
        /// Read straight from the TokenUser buffer; its SID pointer is valid only while that buffer
        /// stays allocated.
        /// </summary>
        public struct TOKEN_USER
        {
            public SID_AND_ATTRIBUTES User;
        }

        /// <summary>
        /// Values follow declaration order from 0, so SecurityIdentification is 1, the number
        /// DuplicateTokenEx receives. Reordering the members would change the level passed.
        /// </summary>
        internal enum SECURITY_IMPERSONATION_LEVEL
        {
            SecurityAnonymous,
            SecurityIdentification,
            SecurityImpersonation,
            SecurityDelegation
        }

        /// <summary>
        /// TokenPrimary is 1 and TokenImpersonation follows as 2; only TokenPrimary is passed here.
        /// </summary>
        internal enum TOKEN_TYPE
        {
            TokenPrimary = 1,
            TokenImpersonation
        }

        /// <summary>
        /// Numbering starts at TokenUser = 1 and follows declaration order, so TokenUser passes 1.
        /// Inserting a member would shift every later value.
        /// </summary>
        private enum TOKEN_INFORMATION_CLASS
        {
            TokenUser = 1,
            TokenGroups,
            TokenPrivileges,
            TokenOwner,
            TokenPrimaryGroup,
            TokenDefaultDacl,
            TokenSource,
            TokenType,
            TokenImpersonationLevel,
            TokenStatistics,
            TokenRestrictedSids,
            TokenSessionId
        };
        #region DLLImports
        /// <summary>
        /// Fills the caller's buffer with the requested class and writes the needed size to
        /// reqLength. The call fails when tokeInfoLength is too small.
        /// </summary>
        [DllImport("advapi32", CharSet = CharSet.Auto)]
        private static extern bool GetTokenInformation(IntPtr hToken, TOKEN_INFORMATION_CLASS tokenInfoClass, IntPtr TokenInformation, int tokeInfoLength, ref int reqLength);

        /// <summary>
        /// The impersonation level and token type are plain ints, hence the enum casts at the call
        /// site. SetLastError lets Marshal.GetLastWin32Error read the failure code.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, ref SECURITY_ATTRIBUTES lpThreadAttributes, Int32 ImpersonationLevel, Int32 dwTokenType, ref IntPtr phNewToken);

        /// <summary>
        /// Used for both the opened and the duplicated token; each handle must be closed exactly
        /// once.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Opens the token of a process handle with the given access; GetPrimaryToken asks only for
        /// duplicate rights.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr ProcessHandle, uint DesiredAccess, ref IntPtr TokenHandle);

        /// <summary>
        /// Returns the SID in its S-1-... text form through the ref string.
        /// </summary>
        [DllImport("advapi32", CharSet = CharSet.Auto)]
        private static extern bool ConvertSidToStringSid(IntPtr pSID, [In, Out, MarshalAs(UnmanagedType.LPTStr)] ref string pStringSid);
        #endregion DLLImports

        #endregion "GetSID"

        #region Properties
        /// <summary>
        /// Both code getters pass this buffer to GetGeoInfo and then read it. Each call overwrites
        /// it, so calls on one instance share it, and a result must be read before the next call.
        /// </summary>
        StringBuilder geoData = new StringBuilder(64);

        /// <summary>
        /// Nation-level GeoID of the user running this code, read once by the constructor. It is -1
        /// (GEOID_NOT_AVAILABLE) when no nation is set, and an existing instance does not see later
        /// location changes.
        /// </summary>
        private int gId;

        /// <summary>
        /// Static, so it is shared by every caller. It holds RegionInfoCountry's codes and is
        /// loaded again for another country.
        /// </summary>
        private static RegionInfo RegionInfoObj;
        /// <summary>
        /// Country text that the cached RegionInfoObj was built for;
        /// GetProductRegionCodesForCountry compares it to decide whether to reload.
        /// </summary>
        private static string RegionInfoCountry;

        /// <summary>
        /// Constructor
        /// </summary>
        public LangCountry(){ gId = GetUserGeoID(GEOCLASS_NATION); }
        #endregion Properties

        // <summary>
        // Gets the language country code.
        // This is a 5 letter code - like en-US
        // </summary>
        public string GetLangCountryCode()
        {
            // The UI culture's LCID is the language of the returned text, while the place comes
            // from gId.
            int userLang = CultureInfo.CurrentUICulture.LCID;
            // 64 matches the buffer's initial capacity, the most the call is told it may write.
            GetGeoInfo(gId, GEO_RFC1766, geoData, 64, userLang);

            // Trimmed and lower-cased, so en-US becomes en-us.
            return geoData.ToString().Trim().ToLower();
        }

        /// <summary>
        /// Gets the language country code.
        /// This is a 2 letter code - like US
        /// </summary>
        public string GetCountryCode()
        {
            // Makes the same lookup as GetLangCountryCode; only the post-processing below differs.
            int userLang = CultureInfo.CurrentUICulture.LCID;
            GetGeoInfo(gId, GEO_RFC1766, geoData, 64, userLang);

            // Drops the language and hyphen: "en-us" becomes "US". Text too short to hold a
            // country, as when no nation GeoID is set, gives "WW".
            string langCountry = geoData.ToString().Trim().ToUpper();
            return langCountry.Length > 3 ? langCountry.Substring(3) : "WW";
        }

        /// <summary>
        /// Returns a primary-token duplicate of the process's token, which the caller must close.
        /// LinkDemand makes the immediate caller need ControlThread permission.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.ControlThread)]
        private static IntPtr GetPrimaryToken(int processId)
        {
            IntPtr token = IntPtr.Zero;
            IntPtr primaryToken = IntPtr.Zero;
            Process p = null;

            // Open the access token associated with the calling process.
            try
            {
                // GetProcessById throws ArgumentException when no process has this id, and the
                // catch below rethrows it to the caller.
                p = Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
                string.Format("ProcessID {0} Not Available", processId);
                throw;
            }
            // Duplicate access is all the original needs, because query rights are requested on
            // the copy.
            if (OpenProcessToken(p.Handle, TOKEN_DUPLICATE, ref token))
            {
                // nLength must hold the struct's marshaled size; the other fields stay zero.
                SECURITY_ATTRIBUTES sa = new SECURITY_ATTRIBUTES();
                sa.nLength = (uint)Marshal.SizeOf(sa);

                //Convert the impersonation token into Primary token
                bool result = DuplicateTokenEx(
                token,
                TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_QUERY,
                ref sa,
                (int)SECURITY_IMPERSONATION_LEVEL.SecurityIdentification,
                (int)TOKEN_TYPE.TokenPrimary,
                ref primaryToken);

                //Close the Token that was previously opened.
                CloseHandle(token);
                if (!result)
                {
                    // If the token is not a primary token
                    string.Format("DuplicateTokenEx Error: {0}", Marshal.GetLastWin32Error());
                }
            }
            else
            {
                //Token Not Available
                string.Format("OpenProcessToken Error: {0}", Marshal.GetLastWin32Error());
            }

            // IntPtr.Zero when OpenProcessToken or DuplicateTokenEx failed; otherwise a new token
            // handle that the caller owns.
            return primaryToken;
        }

        /// <summary>
        /// Returns the string SID of the user owning the process, or empty text when the token or
        /// its user cannot be read.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.ControlThread)]
        public static string GetSidFromPid(int pid)
        {
            // An ArgumentException from GetPrimaryToken is thrown before the buffer is allocated
            // and outside the try, so it reaches the caller.
            IntPtr pToken = GetPrimaryToken(pid);
            string sidString = String.Empty;
            // When the TokenUser data needs more than these 256 bytes, GetTokenInformation returns
            // false and the result stays empty.
            IntPtr pBuffer = Marshal.AllocHGlobal(256);
            try
            {
                int nReturnLength = 256;
                // The same variable passes the buffer size in and receives the needed size. A zero
                // token from GetPrimaryToken makes this call fail, so empty text is returned.
                if (GetTokenInformation(pToken, TOKEN_INFORMATION_CLASS.TokenUser, pBuffer, nReturnLength, ref nReturnLength))
                {
                    TOKEN_USER tokenUser = (TOKEN_USER)Marshal.PtrToStructure(pBuffer, typeof(TOKEN_USER));
                    // The SID pointer lies inside pBuffer, so the conversion must happen before
                    // finally frees the buffer.
                    ConvertSidToStringSid(tokenUser.User.Sid, ref sidString);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs on every path, freeing the buffer and closing the token even when the token
                // is IntPtr.Zero.
                Marshal.FreeHGlobal(pBuffer);
                CloseHandle(pToken);
            }
            return sidString;
        }

        /// <summary>
        /// Returns the SID of the first running process with the given name. It returns empty text
        /// when none runs or when any step throws, for example because the process exited after it
        /// was listed.
        /// </summary>
        public static string GetSIDValue()
        {
            string sidValue = "";
            try
            {
                Process[] p = Process.GetProcessesByName("HPSF");
                for (int i = 0; i < p.Length; i++)
                {
                    // The break means only the first matching process counts.
                    sidValue = GetSidFromPid(p[i].Id);
                    break;
                }
            }
            catch
            {
                return sidValue;
            }
            return sidValue;
        }

        // additional changes to country region and language
        public string GetCountryCodeForCurrentUser(){
            // An empty SID, for example when the named process is not running, falls back to the
            // GeoID-based code of the user running this code.
            string sIdvalue = GetSIDValue();
            if (sIdvalue == "") {
                return GetCountryCode();
            }
            // Reads that user's geo settings from their hive under HKEY_USERS. A missing key gives
            // null and the same fallback.
            RegistryKey rKey = Registry.Users.OpenSubKey(sIdvalue + "\\Control Panel\\International\\geo");
            if (rKey == null) {
                return GetCountryCode();
            }
            // Nation holds a decimal GeoID. ToString turns a string or a numeric value into the
            // same decimal text, and a missing value gives empty text, which falls to the default
            // case.
            string nationNumber = rKey.GetValue("Nation", "").ToString();
            rKey.Close();
            // Every case returns, so order has no effect. Labels are matched as exact text, for
            // example 244 gives US and 94 gives DE, and a label can appear only once because
            // duplicates do not compile.
            switch (nationNumber){
                case "3"://Afganistan（AF）
                    return "AF";
                case "6":
                    return "AL";
                case "8":
                    return "AD";
                case "9":
                    return "AO";
                case "10":
                    return "AS";
                // Some GeoIDs are large numbers like this one; like every label, they match only
                // as the exact decimal text.
                case "10028789":
                    return "AX";
                case "4":
                    return "DZ";
                case "15":
                    return "AI";
                case "2":
                    return "AG";
                case "11":
                    return "AR";
                case "7":
                    return "AM";
                case "1":
                    return "AW";
                case "12":
                    return "AU";
                case "14":
                    return "AT";
                case "5":
                    return "AZ";
                case "19":
                    return "BW";
                case "22":
                    return "BS";
                case "17":
                    return "BH";
                case "23":
                    return "BD";
                case "18":
                    return "BB";
                case "28":
                    return "BJ";
                case "29":
                    return "BY";
                case "21":
                    return "BE";
                case "24":
                    return "BZ";
                case "20":
                    return "BM";
                case "26":
                    return "BO";
                case "27":
                    return "MM";
                case "25":
                    return "BA";
                case "32":
                    return "BR";
                case "34":
                    return "BT";
                case "35":
                    return "BG";
                case "37":
                    return "BN";
                case "38":
                    return "BI";
                case "40":
                    return "KH";
                case "39":
                    return "CA";
                case "41":
                    return "TD";
                case "43":
                    return "CG";
                case "44":
                    return "CD";
                case "47":
                    return "KY";
                case "46":
                    return "CL";
                case "45":
                    return "CN";
                case "49":
                    return "CM";
                case "50":
                    return "KM";
                case "135":
                    return "CX";
                case "48":
                    return "CC";
                case "51":
                    return "CO";
                case "58":
                    return "CK";
                case "54":
                    return "CR";
                case "55":
                    return "CF";
                case "56":
                    return "CU";
                case "57":
                    return "CV";
                case "108":
                    return "HR";
                case "59":
                    return "CY";
                case "75":
                    return "CZ";
                case "61":
                    return "DK";
                case "62":
                    return "DJ";
                case "63":
                    return "DM";
                case "65":
                    return "DO";
                case "66":
                    return "EC";
                case "67":
                    return "EG";
                case "69":
                    return "GQ";
                case "71":
                    return "ER";
                case "72":
                    return "SV";
                case "73":
                    return "ET";
                case "70":
                    return "EE";
                case "78":
                    return "FJ";
                case "77":
                    return "FI";
                case "80":
                    return "FM";
                case "81":
                    return "FO";
                case "84":
                    return "FR";
                case "76":
                    return "GF";
                case "86":
                    return "GM";
                case "87":
                    return "GA";
                case "88":
                    return "GE";
                case "94":
                    return "DE";
                case "89":
                    return "GH";
                case "98":
                    return "GR";
                case "90":
                    return "GI";
                case "91":
                    return "GD";
                case "93":
                    return "GL";
                case "96":
                    return "GP";
                case "99":
                    return "GT";
                case "100":
                    return "GN";
                case "101":
                    return "GY";
                case "103":
                    return "HT";
                case "106":
                    return "HN";
                case "104":
                    return "HK";
                case "109":
                    return "HU";
                case "110":
                    return "IS";
                case "113":
                    return "IN";
                case "114":
                    return "IO";
                case "111":
                    return "ID";
                case "116":
                    return "IR";
                case "119":
                    return "CI";
                case "121":
                    return "IQ";
                case "68":
                    return "IE";
                case "117":
                    return "IL";
                case "118":
                    return "IT";
                case "124":
                    return "JM";
                case "122":
                    return "JP";
                case "126":
                    return "JO";
                case "137":
                    return "KZ";
                case "129":
                    return "KE";
                case "131":
                    return "KP";
                case "133":
                    return "KI";
                case "134":
                    return "KR";
                case "136":
                    return "KW";
                case "130":
                    return "KG";
                case "138":
                    return "LA";
                case "140":
                    return "LV";
                case "139":
                    return "LB";
                case "141":
                    return "LT";
                case "142":
                    return "LR";
                case "145":
                    return "LI";
                case "146":
                    return "LS";
                case "147":
                    return "LU";
                case "148":
                    return "LY";
                case "151":
                    return "MO";
                case "149":
                    return "MG";
                case "167":
                    return "MY";
                case "160":
                    return "MU";
                case "165":
                    return "MV";
                case "166":
                    return "MX";
                case "152":
                    return "MD";
                case "156":
                    return "MW";
                case "158":
                    return "MC";
                case "154":
                    return "MN";
                case "155":
                    return "MS";
                case "157":
                    return "ML";
                case "159":
                    return "MA";
                case "162":
                    return "MR";
                case "163":
                    return "MT";
                case "176":
                    return "NL";
                case "168":
                    return "MZ";
                case "169":
                    return "AN";
                case "170":
                    return "NC";
                case "178":
                    return "NP";
                case "180":
                    return "NR";
                case "183":
                    return "NZ";
                case "182":
                    return "NI";
                case "175":
                    return "NG";
                case "52":
                    return "MP";
                case "177":
                    return "NO";
                case "164":
                    return "OM";
                case "190":
                    return "PK";
                case "161498099":
                    return "PS";
                case "192":
                    return "PA";
                case "194":
                    return "PG";
                case "185":
                    return "PY";
                case "187":
                    return "PE";
                case "195":
                    return "PW";
                case "196":
                    return "GW";
                case "201":
                    return "PH";
                case "191":
                    return "PL";
                case "193":
                    return "PT";
                case "202":
                    return "PR";
                case "197":
                    return "QA";
                case "198":
                    return "RE";
                case "200":
                    return "RO";
                case "203":
                    return "RU";
                case "204":
                    return "RW";
                case "207":
                    return "KN";
                case "208":
                    return "SC";
                case "210":
                    return "SN";
                case "214":
                    return "SM";
                case "218":
                    return "LC";
                case "248":
                    return "VC";
                case "259":
                    return "WS";
                case "205":
                    return "SA";
                case "215":
                    return "SG";
                case "143":
                    return "SK";
                case "212":
                    return "SI";
                case "213":
                    return "SL";
                case "30":
                    return "SB";
                case "209":
                    return "ZA";
                case "216":
                    return "SO";
                case "217":
                    return "ES";
                case "219":
                    return "SD";
                case "42":
                    return "LK";
                case "181":
                    return "SR";
                case "220":
                    return "SJ";
                case "221":
                    return "SE";
                case "222":
                    return "SY";
                case "223":
                    return "CH";
                case "232":
                    return "TG";
                case "237":
                    return "TW";
                case "228":
                    return "TJ";
                case "227":
                    return "TH";
                case "225":
                    return "TT";
                case "231":
                    return "TO";
                case "233":
                    return "ST";
                case "234":
                    return "TN";
                case "235":
                    return "TR";
                case "236":
                    return "TV";
                case "238":
                    return "TM";
                case "239":
                    return "TZ";
                case "229":
                    return "TC";
                case "240":
                    return "UG";
                case "241":
                    return "UA";
                case "224":
                    return "AE";
                case "242":
                    return "GB";
                case "244":
                    return "US";
                case "245":
                    return "BF";
                case "246":
                    return "UY";
                case "247":
                    return "UZ";
                case "174":
                    return "VU";
                case "206":
                    return "PM";
                case "249":
                    return "VE";
                case "251":
                    return "VN";
                case "250":
                    return "VG";
                case "252":
                    return "VI";
                case "253":
                    return "VA";
                case "254":
                    return "NA";
                case "257":
                    return "EH";
                case "260":
                    return "SZ";
                case "261":
                    return "YE";
                case "263":
                    return "ZM";
                case "264":
                    return "ZW";
                case "270":
                    return "ME";
                case "271":
                    return "RS";
                case "301":
                    return "AQ";
                case "306":
                    return "BV";
                case "315":
                    return "FK";
                case "318":
                    return "PF";
                case "319":
                    return "TF";
                case "322":
                    return "GU";
                case "324":
                    return "GG";
                case "325":
                    return "HM";
                case "328":
                    return "JE";
                case "330":
                    return "MQ";
                case "331":
                    return "YT";
                case "335":
                    return "NU";
                case "336":
                    return "NF";
                case "339":
                    return "PN";
                case "342":
                    return "GS";
                case "343":
                    return "SH";
                case "347":
                    return "TK";
                case "352":
                    return "WF";
                case "15126":
                    return "IM";
                case "19618":
                    return "MK";
                case "31706":
                    return "MF";
                case "161832015":
                    return "BL";
                case "161832256":
                    return "UM";
                // Any unlisted or empty Nation value gives WW, the same text GetCountryCode
                // returns when it finds no country part.
                default:
                    return "WW";
            }
        }

        /// <summary>
        /// The first call for a country loads the resource, and later calls for the same country
        /// return that same object. If loading throws before the object is created, the field
        /// keeps its earlier value and the next call tries again. If it throws afterwards, the partly filled
        /// object stays cached.
        /// </summary>
        public static RegionInfo GetProductRegionCodesForCountry(string country)
        {
            // The cache is reused only for exactly the same country text. The comparison is
            // ordinal and case-sensitive, so us and US each trigger a load.
            if (RegionInfoObj == null || RegionInfoCountry != country)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    Assembly assembly = Assembly.GetExecutingAssembly();
                    // Each cache miss loads the embedded mapping from the executing assembly
                    // again; the parsed document is not kept.
                    doc.Load(assembly.GetManifestResourceStream("WarrantyObjectChecker.RegionCodeMappings.xml"));
                    RegionInfoObj = new RegionInfo();
                    RegionInfoCountry = country;

                    // first get the CountryRegion for coresoponding Country
                    XmlNode countryRegionNode = doc.DocumentElement.SelectSingleNode("Country[Code='" + country + "']");
                    if (countryRegionNode != null)
                        RegionInfoObj.CountryRegion = countryRegionNode.SelectSingleNode("Region").InnerText;

                    // When no country matches or its Region is empty, both fields stay empty, and
                    // that empty object is cached for the country.
                    if (!string.IsNullOrEmpty(RegionInfoObj.CountryRegion))
                    {
                        // get all ProductRegionCodes which has same region as current Country
                        foreach (XmlNode node in doc.DocumentElement.SelectNodes("Country[Region='" + RegionInfoObj.CountryRegion + "']"))
                            RegionInfoObj.ProductRegionCodes += "," + node.SelectSingleNode("RegionCodes").InnerText;
                    }
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exception in GetProductRegionCodesForCountry: " + ex.Message);
                }
            }

            // Null only while no load has got as far as creating the object. Otherwise callers get
            // the cached object, which after a load that failed early still belongs to the
            // previously loaded country.
            return RegionInfoObj;
        }

        /// <summary>
        /// Plain holder for the lookup result. Its fields are public and mutable, and the cached
        /// instance is handed to every caller, so a change made by one caller is seen by all.
        /// </summary>
        public class RegionInfo
        {
            public string ProductRegionCodes;
            public string CountryRegion;

            /// <summary>
            /// Both fields start as empty text rather than null, so readers need no null check and
            /// the comma concatenation starts from empty text.
            /// </summary>
            public RegionInfo()
            {
                ProductRegionCodes = string.Empty;
                CountryRegion = string.Empty;
            }
        }
    }
}
