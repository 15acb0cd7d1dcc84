/*
 * Checks the installer's message lookup and its language choice. BaseGet fills English message
 * templates with its arguments and hands back unknown keys unchanged, while GetI18NType follows
 * the thread's UI culture.
 */
using System.Globalization;
using System.Threading;
using InstallerUpgrade.Resource;
using PatchInstallerLanguageProvider;
using Xunit;

namespace CalmeTec.Tests
{
    public class InstallerMessagesTests
    {
        [Fact]
        public void BaseGetFormatsTheEnglishTextAndGivesUnknownKeysBack()
        {
            // The two counts fill the template's placeholders in order, 3 as successes and 1 as
            // failures.
            Assert.Equal("[step] Summary : Successfully upgrades: 3 Failure: 1",
                UpgradeI18NUtility.BaseGet("PatchInstallerService_Successfully_e0b03482-5b81-423a-bdd5-ea400150e1fe", 3, 1));
            Assert.Equal("[step] Start backup", UpgradeI18NUtility.BaseGet("PatchInstallerService_BeginBackup_d1e83066-f4bb-4984-b4d2-4a5fe3f28137"));
            // A key with no message comes back as the key text itself.
            Assert.Equal("No_such_message", UpgradeI18NUtility.BaseGet("No_such_message"));
        }

        [Fact]
        public void LanguageFollowsTheUiCulture()
        {
            var saved = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("ja-JP");
                Assert.Equal(LanguageType.INI_JA_JP, LanguageService.GetI18NType());
                // de-AT shows that only the language part counts, so an Austrian culture still
                // gives German.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-AT");
                Assert.Equal(LanguageType.INI_DE_DE, LanguageService.GetI18NType());
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
                Assert.Equal(LanguageType.INI_EN_US, LanguageService.GetI18NType());
            }
            finally
            {
                // The UI culture is thread state that later tests on this thread would see, so it
                // is put back even when an assertion fails.
                Thread.CurrentThread.CurrentUICulture = saved;
            }
        }
    }
}
