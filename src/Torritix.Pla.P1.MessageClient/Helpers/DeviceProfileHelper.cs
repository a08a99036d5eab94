/*
 * Collects a hardware and OS profile of the local Windows machine into a DeviceProfile. GetProfile
 * drives the work: it reads the user's nation GeoID through kernel32, then runs four WMI queries
 * in order, each in its own retry loop that throws WmiException after repeated empty results, and
 * finally fills in the UI language and the OOBE completion time. That last value comes from the
 * registry through GetValue, which opens keys with RegOpenKeyEx via GetKeyFromKeyName and tries
 * the 64-bit view before the 32-bit one. GeoID, language and OOBE failures are only logged, so
 * those fields may stay unset while the WMI fields are required.
 */
using Microsoft.Win32;
using System;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;

namespace Torritix.Pla.P1.MessageClient
{
    internal class DeviceProfileHelper
    {
        /// <summary>
        /// Geo class passed to GetUserGeoID so it returns the nation-level location identifier.
        /// </summary>
        private const int GEOCLASS_NATION = 16;
        /// <summary>
        /// Because it shares its name with Microsoft.Win32.RegistryView, every unqualified
        /// RegistryView inside this class means this nested enum, which GetKeyFromKeyName turns
        /// into a WOW64 access flag.
        /// </summary>
        private enum RegistryView
        {
            Registry64 = 0,
            Registry32 = 1
        }

        /// <summary>
        /// Access masks passed as samDesired to RegOpenKeyEx; one read or write right is combined
        /// with one view flag.
        /// </summary>
        [Flags]
        private enum KeyAccess : uint
        {
            KeyRead = 131097, // STANDARD_RIGHTS_READ | KEY_QUERY_VALUE | KEY_ENUMERATE_SUB_KEYS | KEY_NOTIFY
            KeyWrite = 131078, //(STANDARD_RIGHTS_WRITE | KEY_SET_VALUE | KEY_CREATE_SUB_KEY ) & (~SYNCHRONIZE)
            KeyWow6464Key = 256, // Access the 64-bit registry view
            KeyWow6432Key = 512, // Access the 32-bit registry view
        }

        /// <summary>
        /// Native registry open call; a zero return means success, and hkResult then holds a new
        /// key handle.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true)]
        static extern int RegOpenKeyEx(
            UIntPtr hkey,
            string lpSubKey,
            uint ulOptions,
            KeyAccess samDesired,
            ref IntPtr phkResult);

        /// <summary>
        /// Failures allowed per WMI loop in GetProfile; with the check count &gt; MaxRetryCount a
        /// query is tried up to four times before WmiException.
        /// </summary>
        private const int MaxRetryCount = 3;
        /// <summary>
        /// Opens a registry key from a full path such as HKEY_LOCAL_MACHINE\SOFTWARE\X in the
        /// requested 32- or 64-bit view, returning null for a null path, an unknown root, a path
        /// with no subkey part, or any non-zero result from RegOpenKeyEx.
        /// </summary>
        private static RegistryKey GetKeyFromKeyName(string keyName, RegistryView view, bool isWritable)
        {
            if (keyName == null)
            {
                return null;
            }

            int i = keyName.IndexOf('\\');
            // The root name is upper-cased invariantly so matching ignores case; abbreviations
            // such as HKLM match no case and end in a null return below.
            string keyStart = i != -1 ? keyName.Substring(0, i).ToUpper(System.Globalization.CultureInfo.InvariantCulture) : keyName.ToUpper(System.Globalization.CultureInfo.InvariantCulture);

            UIntPtr rootUint = UIntPtr.Zero;
            switch (keyStart)
            {
                case "HKEY_CURRENT_USER":
                    rootUint = new UIntPtr(0x80000001);
                    break;
                case "HKEY_LOCAL_MACHINE":
                    rootUint = new UIntPtr(0x80000002);
                    break;
                case "HKEY_CLASSES_ROOT":
                    rootUint = new UIntPtr(0x80000000);
                    break;
                case "HKEY_USERS":
                    rootUint = new UIntPtr(0x80000003);
                    break;
                case "HKEY_PERFORMANCE_DATA":
                    rootUint = new UIntPtr(0x80000004);
                    break;
                case "HKEY_CURRENT_CONFIG":
                    rootUint = new UIntPtr(0x80000005);
                    break;
                case "HKEY_DYN_DATA":
                    rootUint = new UIntPtr(0x80000006);
                    break;
            }

            if (rootUint == UIntPtr.Zero)
            {
                return null;
            }

            string subKey = "";

            // A bare root name with no backslash is not opened; only paths with a subkey continue.
            if (i == -1 || i == keyName.Length)
            {
                //ignore
                return null;
            }

            // Everything after the first backslash is the subkey: for
            // HKEY_LOCAL_MACHINE\SOFTWARE\X, i is 18 and subKey is SOFTWARE\X.
            subKey = keyName.Substring(i + 1, keyName.Length - i - 1);

            // Combines the read or write mask with the view flag; a read in the 64-bit view gives
            // 131097 | 256 = 131353.
            KeyAccess desiredAccess = (isWritable ? KeyAccess.KeyWrite : KeyAccess.KeyRead) |
                    (view == RegistryView.Registry32 ? KeyAccess.KeyWow6432Key : KeyAccess.KeyWow6464Key);

            IntPtr hkResult = IntPtr.Zero;

            if (RegOpenKeyEx(rootUint, subKey, 0, desiredAccess, ref hkResult) == 0)
            { //0 is no error - RegOpenKeyEx returns 0 on success.
                // The SafeRegistryHandle owns the native handle, so it is closed when the returned
                // RegistryKey is disposed or finalized.
                return RegistryKey.FromHandle(new Microsoft.Win32.SafeHandles.SafeRegistryHandle(hkResult, true));
            }
            return null;
        }

        /// <summary>
        /// Reads one value under key, looking in the 64-bit view first and in the 32-bit view only
        /// when the key cannot be opened there; a value missing from an opened 64-bit key returns
        /// null without trying the 32-bit view. Exceptions are logged and turned into null.
        /// </summary>
        private static object GetValue(string key, string valueName)
        {
            try
            {

                var registry64 = GetKeyFromKeyName(key, RegistryView.Registry64, false);

                if (registry64 != null)
                {
                    return registry64.GetValue(valueName);
                }

                var registry32 = GetKeyFromKeyName(key, RegistryView.Registry32, false);

                if (registry32 != null)
                {
                    return registry32.GetValue(valueName);
                }

            }
            catch (Exception ex)
            {
                SDKLogger.Error("Error retrieving registry value", ex);
            }

            return null;
        }

        /// <summary>
        /// Returns the time OOBE finished, read from a binary registry value laid out as a
        /// SYSTEMTIME, as a UTC string; returns null, after logging, when the value is absent or
        /// cannot be converted.
        /// </summary>
        private static string GetOobeCompleteDate()
        {
            string oobe = null;
            try
            {
                // The cast throws if the stored value is not a byte array; the catch below turns
                // that into a null result.
                var oobeComplete = (byte[])GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\OOBE\Stats", "EndTimeStamp");

                if (oobeComplete != null)
                {
                    var systemTime = new SYSTEMTIME();
                    // SYSTEMTIME is eight 2-byte fields, so 16 bytes are copied from the front of
                    // the registry value; a shorter array makes Marshal.Copy throw and the result
                    // stays null.
                    var systemTimeSize = Marshal.SizeOf(systemTime);
                    IntPtr ptrSystemTime = Marshal.AllocHGlobal(systemTimeSize);
                    Marshal.Copy(oobeComplete, 0, ptrSystemTime, systemTimeSize);

                    systemTime = (SYSTEMTIME)Marshal.PtrToStructure(ptrSystemTime, systemTime.GetType());

                    // DayOfWeek is not used to build the DateTime; out-of-range fields make the
                    // constructor throw, which is logged and yields null.
                    var date = new DateTime(systemTime.Year, systemTime.Month, systemTime.Day, systemTime.Hour,
                        systemTime.Minute, systemTime.Second, systemTime.Milliseconds);

                    // The DateTime has unspecified kind, so ToUniversalTime treats it as local
                    // time before it is formatted with millisecond precision in the invariant
                    // culture.
                    oobe = date.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ex)
            {
                SDKLogger.Error("Error getting OOBE Complete date", ex);
            }

            return oobe;
        }

        /// <summary>
        /// Builds the profile in a fixed order. Each WMI section must produce data or the method
        /// throws WmiException, so callers get either a profile with manufacturer, model, serial
        /// number, service tag and OS data, or an exception.
        /// </summary>
        public static DeviceProfile GetProfile()
        {

            bool isProfileDataAvailable = false;

            int connectToWmiRetryCount = 0;

            var profile = new DeviceProfile
            {
                OsProfile = new OsProfile()
            };

            try
            {
                // A GeoID failure is only logged and leaves GeoId unset; it does not stop the rest
                // of the profile.
                profile.OsProfile.GeoId = (GetUserGeoID(GEOCLASS_NATION)).ToString();
            }
            catch (Exception ex)
            {
                SDKLogger.Error("Getting GeoId", ex);
            }

            // The four queries are built once and reused by every attempt of their retry loop.
            var deviceQuery = new SelectQuery("SELECT * FROM Win32_ComputerSystem");
            var serialNumberQuery = new SelectQuery("SELECT SerialNumber FROM Win32_BIOS");
            var serviceTagQuery = new SelectQuery("SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct");
            var osVersionQuery = new SelectQuery("SELECT * FROM Win32_OperatingSystem");

            // Retries with no delay until both Manufacturer and Model are non-empty; if several
            // Win32_ComputerSystem objects are returned, the last one's values are kept.
            while (!isProfileDataAvailable)
            {
                try
                {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(deviceQuery))
                    {
                        foreach (ManagementObject device in searcher.Get())
                        {
                            // Refreshes the object's properties before reading them; a null
                            // property makes ToString throw, which is caught and counted as a
                            // failed attempt.
                            device.Get();
                            profile.Manufacturer = device["Manufacturer"].ToString();
                            profile.Model = device["Model"].ToString();
                        }
                    }
                }
                catch (Exception ex)
                {
                    SDKLogger.Error("An error occurred attempting to read device profile settings using WMI", ex);
                }

                if (string.IsNullOrEmpty(profile.Manufacturer) || string.IsNullOrEmpty(profile.Model))
                {
                    isProfileDataAvailable = false;
                    connectToWmiRetryCount++;
                }
                else
                {
                    isProfileDataAvailable = true;
                }
                // Trace: four empty attempts raise the count to 1, 2, 3, 4; only at 4 does 4 > 3
                // hold, so the exception comes on the fourth failure.
                if (!isProfileDataAvailable && connectToWmiRetryCount > MaxRetryCount)
                {
                    throw new Exceptions.WmiException("Failed to retrieve device profile details. Manufacturer detail is null");
                }
            }

            // Flag and counter are reset so the serial-number query gets its own full set of
            // attempts.
            isProfileDataAvailable = false;
            connectToWmiRetryCount = 0;
            while (!isProfileDataAvailable)
            {
                try
                {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(serialNumberQuery))
                    {
                        foreach (ManagementObject bios in searcher.Get())
                        {
                            profile.SerialNumber = bios["SerialNumber"].ToString();
                        }
                    }
                }
                catch (Exception ex)
                {
                    SDKLogger.Error(ex);
                }
                if (string.IsNullOrEmpty(profile.SerialNumber))
                {
                    isProfileDataAvailable = false;
                    connectToWmiRetryCount++;
                }
                else
                {
                    isProfileDataAvailable = true;
                }
                if (!isProfileDataAvailable && connectToWmiRetryCount > MaxRetryCount)
                {
                    throw new Exceptions.WmiException("Failed to retrieve device profile detail. Device Serial number is null");
                }

            }

            isProfileDataAvailable = false;
            connectToWmiRetryCount = 0;
            while (!isProfileDataAvailable)
            {
                try
                {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(serviceTagQuery))
                    {
                        foreach (ManagementObject system in searcher.Get())
                        {
                            // Unlike ToString above, the cast leaves a null property as null,
                            // which the check below counts as a failed attempt rather than an
                            // exception.
                            profile.ServiceTag = (string)system["IdentifyingNumber"];
                        }
                    }
                }
                catch (Exception ex)
                {
                    SDKLogger.Error(ex);
                }
                if (string.IsNullOrEmpty(profile.ServiceTag))
                {
                    isProfileDataAvailable = false;
                    connectToWmiRetryCount++;
                }
                else
                {
                    isProfileDataAvailable = true;
                }
                if (!isProfileDataAvailable && connectToWmiRetryCount > MaxRetryCount)
                {
                    throw new Exceptions.WmiException("Failed to retrieve device profile details. Device service tag is null");
                }

            }

            isProfileDataAvailable = false;
            connectToWmiRetryCount = 0;
            while (!isProfileDataAvailable)
            {
                try
                {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(osVersionQuery))
                    {
                        foreach (ManagementObject device in searcher.Get())
                        {
                            device.Get();
                            profile.OsProfile.OsVersion = device["Version"].ToString();
                            profile.OsProfile.OSSKU = device["OperatingSystemSKU"].ToString();
                        }
                    }
                }
                catch (Exception ex)
                {
                    SDKLogger.Error("An error occurred attempting to read OS details", ex);
                }

                // Unlike the other loops, this one succeeds when either OsVersion or OSSKU is
                // non-empty, so one of them may remain empty.
                if (string.IsNullOrEmpty(profile.OsProfile.OsVersion) && string.IsNullOrEmpty(profile.OsProfile.OSSKU))
                {
                    isProfileDataAvailable = false;
                    connectToWmiRetryCount++;
                }
                else
                {
                    isProfileDataAvailable = true;
                }
                if (!isProfileDataAvailable && connectToWmiRetryCount > MaxRetryCount)
                {
                    throw new Exceptions.WmiException("Failed to retrieve device profile derails. Device OS detail is null");
                }
            }


            // Language and OOBE date are optional: failures are logged and the profile is still
            // returned.
            try
            {
                profile.OsProfile.OsLanguage = Thread.CurrentThread.CurrentUICulture.Name;
            }
            catch (Exception ex)
            {
                SDKLogger.Error(ex);
            }


            try
            {
                profile.OsProfile.OobeDate = GetOobeCompleteDate();
            }
            catch (Exception ex)
            {
                SDKLogger.Error("Oobe date exception",ex);
            }


            return profile;
        }
        /// <summary>
        /// Managed layout of the Win32 SYSTEMTIME structure, used only to reinterpret the OOBE
        /// registry bytes; field order and sizes must match the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEMTIME
        {
            [MarshalAs(UnmanagedType.U2)]
            internal short Year;
            [MarshalAs(UnmanagedType.U2)]
            internal short Month;
            [MarshalAs(UnmanagedType.U2)]
            internal short DayOfWeek;
            [MarshalAs(UnmanagedType.U2)]
            internal short Day;
            [MarshalAs(UnmanagedType.U2)]
            internal short Hour;
            [MarshalAs(UnmanagedType.U2)]
            internal short Minute;
            [MarshalAs(UnmanagedType.U2)]
            internal short Second;
            [MarshalAs(UnmanagedType.U2)]
            internal short Milliseconds;
        }
        /// <summary>
        /// Returns the user's geographic location identifier for the given geo class; GetProfile
        /// stores it as a string in GeoId.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern int GetUserGeoID(int geoId);
    }
}
