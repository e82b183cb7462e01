using BelsaRen.Common;
using Microsoft.Win32;

namespace BelsaRen.Utils
{
    /// <summary>
    /// Values in the product's key under HKEY_CURRENT_USER\Software.
    /// </summary>
    public static class RegistryUtils
    {
        public static string ProductKeyPath => @"Software\" + Localization.OfferGooseName;

        public static void SetInstallChannel(string channel)
        {
            SetValue("InstallChannel", channel);
        }

        /// <summary>
        /// Returns null when the key or the value is missing.
        /// </summary>
        public static string GetValue(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(ProductKeyPath))
            {
                return key?.GetValue(name) as string;
            }
        }

        public static void SetValue(string name, string value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(ProductKeyPath))
            {
                key.SetValue(name, value, RegistryValueKind.String);
            }
        }
    }
}
