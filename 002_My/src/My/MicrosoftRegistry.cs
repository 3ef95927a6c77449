using System;
using System.Linq;
using Microsoft.Win32;

namespace My
{
    /// <summary>
    /// Reads what the local SharePoint installation writes to the registry.
    /// </summary>
    public static class MicrosoftRegistry
    {
        private const string mInstalledProductsKeyPath = @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\15.0\WSS\InstalledProducts";

        /// <summary>
        /// Names of the installed SKUs, whose codes are the value data under the installed-products
        /// key; unknown codes are skipped, and a missing key gives an empty array.
        /// </summary>
        public static String[] GetSharepointProductsNames()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(mInstalledProductsKeyPath))
            {
                if (key == null)
                    return new String[0];
                return key.GetValueNames()
                    .Select(it => Shared.ToString(key.GetValue(it)).ToUpper())
                    .Where(it => Consts.mSharepointProductsNamesByCodes.ContainsKey(it))
                    .Select(it => Consts.mSharepointProductsNamesByCodes[it])
                    .ToArray();
            }
        }
    }
}
