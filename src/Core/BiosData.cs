using System.Collections.Generic;
using Microsoft.Win32;

namespace EvbeZo.Core
{
    /// <summary>
    /// The system information that the BIOS gives, as Windows keeps it in the registry.
    /// </summary>
    internal static class BiosData
    {
        private const string BiosKey = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS";

        /// <summary>
        /// "Manufacturer", "Product Name" and "Version", in that order; missing values stay out.
        /// </summary>
        internal static Dictionary<string, string> GetInfo()
        {
            var info = new Dictionary<string, string>();
            Put(info, "Manufacturer", "SystemManufacturer");
            Put(info, "Product Name", "SystemProductName");
            Put(info, "Version", "SystemVersion");
            return info;
        }

        private static void Put(Dictionary<string, string> info, string key, string valueName)
        {
            var value = Registry.GetValue(BiosKey, valueName, null) as string;
            if (value != null)
            {
                info.Add(key, value);
            }
        }
    }
}
