/*
 * Looks up localized installer text, using the English text itself as the resource key. The static
 * constructor reads the configured language once, maps it to a culture name and builds the shared
 * ResourceManager. Both BaseGet overloads then go through GetMessageValue. That method tries the
 * chosen culture first, then the current UI culture, and returns the key unchanged when both fail
 * or give an empty result.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using PatchInstallerLanguageProvider;


namespace InstallerUpgrade.Resource
{
    public class UpgradeI18NUtility
    {
        private const string EnUs = "en-US";
        private const string JaJp = "ja-JP";
        private const string DeDe = "de-DE";
        /// <summary>
        /// Stays empty only until InitResourceManager runs; GetMessageValue treats empty as en-US.
        /// </summary>
        private static string curCulture;
        protected static ResourceManager ResourceMgr;

        static UpgradeI18NUtility()
        {
            curCulture = string.Empty;
            // Runs once, before any static member is first used, so the language is fixed after
            // that.
            InitResourceManager();
        }

        public static string BaseGet(string english)
        {
            return GetMessageValue(english);
        }

        public static string BaseGet(string english, params object[] args)
        {
            string text = GetMessageValue(english);
            // The translated text must not use a placeholder index past args; for example, "{1}"
            // with one argument throws FormatException.
            return string.Format(text, args);
        }

        private static void InitResourceManager()
        {
            LanguageType languageType = LanguageService.GetI18NType();
            switch (languageType)
            {
                case LanguageType.INI_EN_US:
                    curCulture = EnUs;
                    break;

                case LanguageType.INI_JA_JP:
                    curCulture = JaJp;
                    break;

                case LanguageType.INI_DE_DE:
                    curCulture = DeDe;
                    break;

                // Any LanguageType not listed above falls back to English.
                default:
                    curCulture = EnUs;
                    break;
            }

            // Resources are looked up by the full name of the resource file in the executing assembly
            ResourceMgr = new ResourceManager("InstallerUpgrade.Resource.I18N.InstallerUpgradeResource", Assembly.GetExecutingAssembly());
        }

        /// <summary>
        /// Get the value
        /// </summary>
        /// <param name="english">key</param>
        private static string GetMessageValue(string english)
        {
            string returnVal;
            try
            {
                // Returns the resource specified by the culture string of a particular culture
                returnVal = ResourceMgr.GetString(english, new CultureInfo(string.IsNullOrEmpty(curCulture) ? EnUs : curCulture));
            }
            catch (Exception)
            {
                try
                {
                    // Returns the resource of the culture operating system
                    returnVal = ResourceMgr.GetString(english);
                }
                catch (Exception)
                {
                    returnVal = english;
                }
            }

            // A missing key makes GetString return null, so BaseGet("Cancel") returns "Cancel"
            // when no entry exists.
            if (string.IsNullOrEmpty(returnVal))
            {
                returnVal = english;
            }

            return returnVal;
        }
    }
}
