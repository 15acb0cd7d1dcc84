/*
 * Checks SettingsUtil's storage. Settings saved through SettingsViewModel are written in a form
 * that hides their text yet read back intact, and an unreadable file gives default settings. The
 * history keeps the newest five folders, files and web addresses each, and the main view model
 * splits them into its three recent lists.
 */
using System.IO;
using System.Linq;
using CalmeTec.Core;
using CalmeTec.ViewModel;
using Xunit;

namespace CalmeTec.Tests
{
    [Collection("App")]
    public class SettingsAndHistoryTests
    {
        [Fact]
        public void OptionsAreSavedEncryptedAndUnreadableSettingsGiveDefaults()
        {
            AppFixture.ResetSettings();
            try
            {
                var options = new SettingsViewModel();
                options.GlobalIgnoreImage = "*_keep.png";
                options.OptiPngParameters = "-o2 \"{0}\" -out \"{1}\"";
                options.EnableGif = false;
                options.SaveCurrentSettings();

                var stored = File.ReadAllText(SettingsUtil.SETTINGS_FILENAME);
                // Neither markup nor a saved value shows up in the file, so it is not stored as
                // readable XML.
                Assert.DoesNotContain("<", stored);
                Assert.DoesNotContain("keep", stored);
                var read = SettingsUtil.ReadSettingsFromFile();
                Assert.Equal("*_keep.png", read.GlobalIgnoreImage);
                Assert.Equal("-o2 \"{0}\" -out \"{1}\"", read.OptiPngParameters);
                Assert.False(read.EnableGif);
                // EnablePng was never changed, so it keeps its default of true.
                Assert.True(read.EnablePng);

                // Text that is not valid settings makes ReadSettingsFromFile return defaults, and
                // the test expects no exception.
                File.WriteAllText(SettingsUtil.SETTINGS_FILENAME, "not the settings");
                var defaults = SettingsUtil.ReadSettingsFromFile();
                Assert.Null(defaults.GlobalIgnoreImage);
                Assert.Equal("-o7 -force \"{0}\" -out \"{1}\"", defaults.OptiPngParameters);
                Assert.True(defaults.EnableGif);
            }
            finally
            {
                AppFixture.ResetSettings();
            }
        }

        [Fact]
        public void HistoryKeepsFiveOfEachKindNewestFirstAndTheMainPageSplitsThem()
        {
            // Deleting the history file starts the test from an empty history.
            File.Delete(SettingsUtil.HISTORY_FILENAME);
            var root = AppFixture.NewFolder();
            var folders = Enumerable.Range(0, 6).Select(i => Directory.CreateDirectory(Path.Combine(root, "d" + i)).FullName).ToList();
            var files = Enumerable.Range(0, 6).Select(i => Path.Combine(root, "f" + i + ".png")).ToList();
            var pages = Enumerable.Range(0, 6).Select(i => "http://localhost/page" + i).ToList();
            for (int i = 0; i < 6; i++)
            {
                File.WriteAllText(files[i], "");
                SettingsUtil.SaveHistoryData(folders[i]);
                SettingsUtil.SaveHistoryData(files[i]);
                SettingsUtil.SaveHistoryData(pages[i]);
            }
            // Saving files[2] again moves it to the front instead of adding a duplicate; files[0]
            // already fell out of the five when the sixth file was saved.
            SettingsUtil.SaveHistoryData(files[2]);

            var expectedFiles = new[] { files[2], files[5], files[4], files[3], files[1] };
            var expectedFolders = new[] { folders[5], folders[4], folders[3], folders[2], folders[1] };
            var expectedPages = new[] { pages[5], pages[4], pages[3], pages[2], pages[1] };
            // ReadHistoryData lists files first, then folders, then pages, each newest first.
            Assert.Equal(expectedFiles.Concat(expectedFolders).Concat(expectedPages), SettingsUtil.ReadHistoryData());

            File.Delete(files[5]);
            var main = ViewModelInstances.GetMainPageInstance();
            // files[5] was deleted, so the main page leaves it out of the recent file list.
            Assert.Equal(expectedFiles.Where(f => f != files[5]), main.RecentHistoryFileList);
            Assert.Equal(expectedFolders, main.RecentHistoryFolderList);
            Assert.Equal(expectedPages, main.RecentWebPageList);
            Assert.True(main.HasHistoryFileList && main.HasHistoryFolderList && main.HasWebAddressList);

            // Saving a path that does not exist adds nothing, and this save also drops files[5],
            // deleted above, from the stored history.
            SettingsUtil.SaveHistoryData(Path.Combine(root, "gone.png"));
            Assert.Equal(expectedFiles.Where(f => f != files[5]).Concat(expectedFolders).Concat(expectedPages), SettingsUtil.ReadHistoryData());
        }
    }
}
