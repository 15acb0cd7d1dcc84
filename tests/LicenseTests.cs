/*
 * Registers a key through LicensingServer, reached via the process-wide default web proxy. It
 * checks that the server's refusal reason reaches both LicenseViewModel's error text and
 * SettingsUtil.VerifyLicense, and that no licence is kept.
 */
using System.IO;
using System.Net;
using CalmeTec.Core;
using CalmeTec.Stubs;
using CalmeTec.ViewModel;
using Xunit;

namespace CalmeTec.Tests
{
    [Collection("App")]
    public class LicenseTests
    {
        [Fact]
        public void TheLicensingServerRefusesAndNoLicenceIsStored()
        {
            AppFixture.ResetSettings();
            // The default proxy is shared by the whole process, so the previous one is kept here
            // and restored in finally.
            var proxy = WebRequest.DefaultWebProxy;
            using (var server = new LicensingServer())
            {
                WebRequest.DefaultWebProxy = new WebProxy("localhost", server.Port);
                try
                {
                    var license = new LicenseViewModel { LicenseText = "ABCD-1234" };
                    license.RegisterCommand.Execute(null);
                    // Registration runs in the background, so the test waits until an error text
                    // is set and the view model is no longer busy.
                    AppFixture.WaitFor(() => license.ErrorText != null && !license.IsBusy);
                    Assert.Contains(LicensingServer.Reason, license.ErrorText);
                    Assert.True(string.IsNullOrEmpty(license.SuccessText));

                    string message = "";
                    Assert.False(SettingsUtil.VerifyLicense("ABCD-1234", ref message));
                    Assert.Equal(LicensingServer.Reason, message);
                }
                finally
                {
                    WebRequest.DefaultWebProxy = proxy;
                }
            }
            // ResetSettings deleted the settings file first, so after the refusal no licence flag
            // is set and no settings file has been written.
            Assert.False(SettingsUtil.Current.HasLicense);
            Assert.False(File.Exists(SettingsUtil.SETTINGS_FILENAME));
        }
    }
}
