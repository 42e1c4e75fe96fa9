using System;
using System.Globalization;
using Microsoft.Win32;

namespace CustomerFirmwareUpdater
{
    /// <summary>
    /// The UI language saved for a product in the current user's registry, under
    /// Software\Ixtelin\&lt;product&gt;, value Language (a culture name such as "de-DE").
    /// </summary>
    public class CLocalization
    {
        private static readonly CLocalization instance = new CLocalization();
        private CultureInfo culture;

        public static CLocalization getInstance()
        {
            return instance;
        }

        public void retrieveRegistry(string productName)
        {
            culture = null;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Ixtelin\" + productName))
            {
                string language = key == null ? null : key.GetValue("Language") as string;
                if (string.IsNullOrEmpty(language))
                    return;
                try
                {
                    culture = new CultureInfo(language);
                }
                catch (CultureNotFoundException)
                {
                }
            }
        }

        /// <summary>
        /// The saved culture, or the current UI culture when none is saved or it is no culture.
        /// </summary>
        public CultureInfo getCulture()
        {
            return culture ?? CultureInfo.CurrentUICulture;
        }
    }
}
