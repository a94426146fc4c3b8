/*
 * Saves device and manual-device settings through their managers and reads them back, and checks
 * that a made-up licence key neither activates nor unlocks.
 */
using System.Collections.Generic;
using License;
using Renrilin.Utilities;
using Xunit;

namespace TuneRelay.Tests
{
    public class SettingsFilesTests
    {
        [Fact]
        public void DeviceSettingsComeBackByFullNameAndASecondSaveReplacesTheFirst()
        {
            DeviceSettingsManager.SaveSettings(new DeviceSettings { FullName = "A1@Kitchen", Name = "Kitchen", Volume = 30 });
            DeviceSettingsManager.SaveSettings(new DeviceSettings { FullName = "B2@Hall", Name = "Hall", Volume = 40 });
            // Same FullName as the first save, so it replaces that entry rather than adding a
            // third.
            DeviceSettingsManager.SaveSettings(new DeviceSettings { FullName = "A1@Kitchen", Name = "Kitchen", Volume = 75 });

            Assert.Equal(75, DeviceSettingsManager.GetSettings("A1@Kitchen").Volume);
            Assert.Equal(40, DeviceSettingsManager.GetSettings("B2@Hall").Volume);
            // An unknown FullName gives null.
            Assert.Null(DeviceSettingsManager.GetSettings("C3@Nowhere"));
        }

        [Fact]
        public void ManualDevicesRoundTrip()
        {
            var list = new List<ManualDeviceSettings>
            {
                new ManualDeviceSettings { FullName = "Den", IPAddress = "127.0.0.5", Port = 5000, Encryption = true, DigestAuth = false },
                new ManualDeviceSettings { FullName = "Loft", IPAddress = "127.0.0.6", Port = 7000, Encryption = false, DigestAuth = true }
            };
            ManualDeviceSettingsManager.SaveSettings(list);

            // Entries come back in the order saved, with Port as ushort.
            var saved = ManualDeviceSettingsManager.GetSavedSettings();
            Assert.Equal(2, saved.Count);
            Assert.Equal("Loft", saved[1].FullName);
            Assert.Equal("127.0.0.6", saved[1].IPAddress);
            Assert.Equal((ushort)7000, saved[1].Port);
            Assert.True(saved[1].DigestAuth);
            Assert.True(saved[0].Encryption);
        }

        [Fact]
        public void AMadeUpLicenceKeyIsRefused()
        {
            // 172 'A' characters followed by a base64 ASCII string, shaped like a key but not
            // issued as one.
            string madeUp = new string('A', 172) + System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("20260101000000someone@example.com"));

            Assert.False(LicenseInfo.ActivateLicense(madeUp));
            Assert.False(LicenseInfo.IsUnlocked);
        }
    }
}
