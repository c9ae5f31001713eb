using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EvbeZo.Core
{
    /// <summary>
    /// Reads what the core reports about the machine it runs on. A value the machine does not
    /// have is null, empty or 0.
    /// </summary>
    internal static class InfoGatherer
    {
        internal static string GetOS()
        {
            return Environment.OSVersion.VersionString;
        }

        internal static string GetOSVersion()
        {
            return Environment.OSVersion.Version.ToString();
        }

        internal static string GetConfOS()
        {
            return Environment.OSVersion.Platform.ToString();
        }

        internal static string GetLanguage()
        {
            return CultureInfo.CurrentUICulture.Name;
        }

        internal static string GetLocale()
        {
            return CultureInfo.CurrentCulture.Name;
        }

        /// <summary>
        /// The MIME types registered on Windows, or listed in /etc/mime.types elsewhere.
        /// </summary>
        internal static string GetFileType(out int count)
        {
            var types = new List<string>();
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(@"MIME\Database\Content Type"))
            {
                if (key != null)
                {
                    types.AddRange(key.GetSubKeyNames());
                }
            }
            if (types.Count == 0 && File.Exists("/etc/mime.types"))
            {
                foreach (string line in File.ReadAllLines("/etc/mime.types"))
                {
                    string type = line.Split(new[] { ' ', '\t' }, 2)[0];
                    if (type.Contains("/") && !type.StartsWith("#"))
                    {
                        types.Add(type);
                    }
                }
            }
            count = types.Count;
            return String.Join(",", types);
        }

        internal static string GetAppHash()
        {
            Assembly app = Assembly.GetEntryAssembly();
            if (app == null)
            {
                return null;
            }
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
            using (var file = File.OpenRead(app.Location))
            {
                return StringUtils.Hex(sha1.ComputeHash(file));
            }
        }

        internal static string GetAppNameVersion()
        {
            Assembly app = Assembly.GetEntryAssembly();
            return app == null ? null : app.GetName().Name + " " + app.GetName().Version;
        }

        /// <summary>
        /// Boot time in Unix seconds: the Stopwatch counts from boot on Windows and on Linux.
        /// </summary>
        internal static ulong GetBootTime()
        {
            long sinceBoot = Stopwatch.GetTimestamp() / Stopwatch.Frequency;
            return (ulong)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - sinceBoot);
        }

        internal static long GetFreeSpace()
        {
            return SystemDrive().AvailableFreeSpace;
        }

        internal static long GetTotalSpace()
        {
            return SystemDrive().TotalSize;
        }

        private static DriveInfo SystemDrive()
        {
            return new DriveInfo(Path.GetPathRoot(typeof(object).Assembly.Location));
        }

        /// <summary>
        /// .NET has no API for the SSID, BSSID or signal of a Wi-Fi network, so only the network
        /// type is known: "wifi" when an up adapter is wireless.
        /// </summary>
        internal static void GetWifiInfo(out string ssid, out string bssid, out int rssi, out string networkType)
        {
            ssid = null;
            bssid = null;
            rssi = 0;
            networkType = NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) ? "wifi" : null;
        }

        internal static string GetFontListHash(out int count)
        {
            using (var fonts = new InstalledFontCollection())
            {
                string[] names = fonts.Families.Select(f => f.Name).ToArray();
                count = names.Length;
                return StringUtils.SHA1(String.Join(",", names));
            }
        }

        /// <summary>
        /// A hash of the machine's processor count, OS and memory page size.
        /// </summary>
        internal static string GetDeviceFingerprint()
        {
            return StringUtils.SHA1(Environment.ProcessorCount + "," + Environment.OSVersion.VersionString + ","
                + Environment.Is64BitOperatingSystem + "," + Environment.SystemPageSize);
        }

        /// <summary>
        /// The power state: whether the machine is on AC power, and its battery charge. Mono has
        /// no reading of it.
        /// </summary>
        internal static string GetDeviceState()
        {
            try
            {
                PowerStatus power = SystemInformation.PowerStatus;
                return power.PowerLineStatus + "," + power.BatteryChargeStatus + "," + power.BatteryLifePercent;
            }
            catch (NotImplementedException)
            {
                return null;
            }
        }

        internal static List<string> GetMacAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(mac => mac.Length > 0)
                .ToList();
        }

        internal static string GetMachineGuid()
        {
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
        }

        /// <summary>
        /// The serial number of the system volume, which Windows alone gives.
        /// </summary>
        internal static string GetHardDiskID()
        {
            uint serial, maxLength, flags;
            try
            {
                if (GetVolumeInformation(SystemDrive().Name, null, 0, out serial, out maxLength, out flags, null, 0))
                {
                    return serial.ToString("X8");
                }
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }
            return null;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetVolumeInformation(string root, StringBuilder volumeName, int volumeNameSize,
            out uint serial, out uint maxComponentLength, out uint flags, StringBuilder fileSystemName, int fileSystemNameSize);
    }
}
