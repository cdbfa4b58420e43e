using System;
using System.IO;
using Apc;
using ElamWrapper;
using Setup;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The Security Center link over the bridge stand-in, which keeps its state in ~/.amswsccomm.state.
    /// </summary>
    [Collection("Engine")]
    public class ApcTests : IDisposable
    {
        private readonly string motifLib = Path.Combine(Helper.DocumentsFolder, "MotifLib");
        private readonly string stateFile = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".amswsccomm.state");
        private readonly Util.Settings label = new Util.Settings(Path.Combine(Helper.DocumentsFolder, "label.settings"));

        public ApcTests()
        {
            Directory.CreateDirectory(Path.Combine(motifLib, "elam_ppl"));
            File.WriteAllText(Path.Combine(motifLib, "HBEDV.KEY"), "key");
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(WscNotifier).Assembly.Location),
                LabelSetup.LabelNameNoSpace + ".exe"), string.Empty);
            File.Delete(stateFile);
            WscNotifier.ProviderName = LabelSetup.LabelName;
            if (File.Exists(Path.Combine(Helper.DocumentsFolder, "label.settings")))
                label.Load();
        }

        public void Dispose()
        {
            label.Table.Remove("UpdateLink");
            label.Save();
        }

        private string State => File.ReadAllText(stateFile);

        [Fact]
        public void RegistersAndPushesStatesAfterAuthenticating()
        {
            Assert.True(WscNotifier.Authenticate());
            Assert.True(WscNotifier.RegisterInWsc());
            Assert.True(WscNotifier.UpdateStatus(WSC_SECURITY_PRODUCT_STATE.WSC_SECURITY_PRODUCT_STATE_ON).Wait(10000));
            Assert.True(WscNotifier.NotifyExpiration(12));
            Assert.Contains("provider=" + LabelSetup.LabelName + "\n", State);
            Assert.Contains("state=ON\nup_to_date=1\nexpiration_days=12\n", State);

            Assert.True(WscNotifier.UnRegisterInWsc());
            Assert.DoesNotContain("provider=", State);
            Assert.False(WscNotifier.UnRegisterInWsc());
        }

        [Fact]
        public void StepsBeforeAuthenticationFail()
        {
            // Mono has no WMI: the provider name query fails and the set-up answers false
            Assert.False(WscNotifier.InitializeElamPpl());
            Assert.False(WscNotifier.RegisterInWsc());
            Assert.False(WscNotifier.UpdateProtectionSettings(
                WSC_SECURITY_PRODUCT_SUBSTATUS.WSC_SECURITY_PRODUCT_SUBSTATUS_ACTION_NEEDED));
            Assert.False(WscNotifier.PrepareUninstall());
            File.Delete(Path.Combine(motifLib, "HBEDV.KEY"));
            Assert.False(WscNotifier.Authenticate());
            Assert.DoesNotContain("authenticated_pid", State);
        }

        [Fact]
        public void UpdateCheckMarksTheProductOutOfDate()
        {
            Assert.True(WscNotifier.Authenticate());
            var newest = Path.GetTempFileName();
            label.Set("UpdateLink", new Uri(newest).AbsoluteUri);

            File.WriteAllText(newest, "99.0.0.0");
            WscNotifier.UpdaterCheckAvailableUpdates();
            Assert.True(WscNotifier.UpdateAvailable);
            Assert.True(WscNotifier.UpdateStatus(WSC_SECURITY_PRODUCT_STATE.WSC_SECURITY_PRODUCT_STATE_OFF).Wait(10000));
            Assert.Contains("state=OFF\nup_to_date=0\n", State);

            File.WriteAllText(newest, "1.0.0.0");
            WscNotifier.UpdaterCheckAvailableUpdates();
            Assert.False(WscNotifier.UpdateAvailable);
            label.Set("UpdateLink", "http://127.0.0.1:1/update");
            WscNotifier.UpdaterCheckAvailableUpdates();
            Assert.False(WscNotifier.UpdateAvailable);
        }
    }
}
