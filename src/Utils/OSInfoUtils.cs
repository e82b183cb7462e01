using Microsoft.Win32;

namespace BelsaRen.Utils
{
    public static class OSInfoUtils
    {
        public const string PersonalizeKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

        /// <summary>
        /// True when Windows apps use the dark theme; false when the setting is missing.
        /// </summary>
        public static bool IsDarkMode()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(PersonalizeKeyPath))
            {
                return key?.GetValue("AppsUseLightTheme") is int useLightTheme && useLightTheme == 0;
            }
        }
    }
}
