using System.Globalization;

namespace PatchInstallerLanguageProvider
{
    /// <summary>
    /// Picks the installer language from the current UI culture; any language other than
    /// Japanese or German gives English.
    /// </summary>
    public class LanguageService
    {
        public static LanguageType GetI18NType()
        {
            switch (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
            {
                case "ja":
                    return LanguageType.INI_JA_JP;
                case "de":
                    return LanguageType.INI_DE_DE;
                default:
                    return LanguageType.INI_EN_US;
            }
        }
    }
}
