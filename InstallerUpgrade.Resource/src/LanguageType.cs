namespace PatchInstallerLanguageProvider
{
    /// <summary>
    /// Languages the installer messages are offered in.
    /// </summary>
    public enum LanguageType
    {
        INI_EN_US,
        INI_JA_JP,
        INI_DE_DE
    }
}
