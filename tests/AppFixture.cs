using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using CalmeTec.Core;
using CalmeTec.ViewModel;
using Xunit;

namespace CalmeTec.Tests
{
    /// <summary>
    /// The tests that share the main window view model, the settings or the proxy run one after
    /// another in this collection.
    /// </summary>
    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }

    public class AppFixture
    {
        /// <summary>
        /// The test images, copied beside the tests.
        /// </summary>
        public static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

        public AppFixture()
        {
            // Settings and history go to a fresh folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());

            // The main view model cleans CalmeTec_* temporary folders and checks the licence when
            // it is made; both must be over before the tests optimize or serve the licence stand-in.
            var probe = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "CalmeTec_" + Guid.NewGuid())).FullName;
            var main = ViewModelInstances.GetMainPageInstance();
            var licenseCheck = (BackgroundWorker)typeof(MainWindowViewModel)
                .GetField("_checkLicenseWorker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main);
            WaitFor(() => !Directory.Exists(probe) && !licenseCheck.IsBusy);
        }

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "CalmeTecTests", Guid.NewGuid().ToString())).FullName;
        }

        public static void ResetSettings()
        {
            File.Delete(SettingsUtil.SETTINGS_FILENAME);
            SettingsUtil.Current = SettingsUtil.ReadSettingsFromFile();
        }

        public static void WaitFor(Func<bool> condition)
        {
            var end = DateTime.Now.AddMinutes(2);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }
    }
}
