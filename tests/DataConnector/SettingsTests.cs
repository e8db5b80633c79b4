/*
 * Tests Settings.Load and Save against config.xml in the working directory, which is why the class
 * shares the Files collection with the other tests that touch that file. Load writes a default
 * file when none exists and leaves an unreadable one as it is. A device round-trips through Save
 * and Load, but custom loads do not. The static text lookup STR and the password guard on
 * SetDevice are checked too.
 */
using System.IO;
using DataConnector;
using Xunit;

namespace Tests.DataConnector
{
    [Collection("Files")]
    public class SettingsTests
    {
        [Fact]
        public void LoadWithoutConfigWritesDefault()
        {
            // Without a file, Load writes config.xml and returns a default whose device has no
            // IPS.
            File.Delete("config.xml");

            Settings s = Settings.Load();

            Assert.True(File.Exists("config.xml"));
            Assert.Empty(s.GetDevice().ips);
        }

        [Fact]
        public void ConfiguredDeviceSurvivesSaveAndLoad()
        {
            Settings.Load();
            Settings s = Bench.Configured();
            s.GetDevice().AddCustomLoad("Доп", 0.3m, 7900m);
            s.Environment.Temp = 22;

            Assert.True(s.Save());
            Device d = Settings.Load().GetDevice();

            // The device is stored in a form in which its name does not appear as plain text.
            Assert.DoesNotContain("Эталон", File.ReadAllText("config.xml"));
            Assert.Equal("Эталон", d.Name);
            Assert.Equal(IPS_Mod.MPA14, d.ips[0].mod);
            Assert.Equal(5, d.ips[0].connectedLoadIDs.Count);
            // Loads keep their order, and both 0.2 kg loads survive, so duplicate masses are not
            // merged.
            Assert.Equal(new[] { 0.5m, 0.2m, 0.2m, 0.1m, 0.01m }, d.loads.ConvertAll(l => l.m_a));
            Assert.Equal(s.GetDevice().loads[0].m_r, d.loads[0].m_r);
            Assert.Equal(5, d.T.Count);
            Assert.Equal(5, d.Coeff.Count);
            // A fresh Load shows that the environment temperature is stored as well.
            Assert.Equal(22, Settings.Load().Environment.Temp);
            // Custom loads belong to one session: they are not stored, but the saved device keeps them.
            Assert.Empty(d.customLoads);
            Assert.Single(s.GetDevice().customLoads);
        }

        [Fact]
        public void ConfigWithoutDeviceLoadsAndSaves()
        {
            // A config with no device element: Load gives a null device, and Save still succeeds.
            File.WriteAllText("config.xml", "<?xml version=\"1.0\"?><Settings><AdditionalRoundDigits>1</AdditionalRoundDigits></Settings>");

            Settings s = Settings.Load();

            Assert.Null(s.GetDevice());
            Assert.Equal(1, s.AdditionalRoundDigits);
            Assert.True(s.Save());
            Assert.Equal(1, Settings.Load().AdditionalRoundDigits);
        }

        [Fact]
        public void UnreadableConfigIsNotOverwritten()
        {
            // A device string that cannot be read yields a device with no IPS, and the file is not
            // rewritten.
            File.WriteAllText("config.xml", "<Settings><device_string>broken</device_string></Settings>");

            Settings s = Settings.Load();

            Assert.Empty(s.GetDevice().ips);
            Assert.Equal("<Settings><device_string>broken</device_string></Settings>", File.ReadAllText("config.xml"));
        }

        [Fact]
        public void StrGivesTextAndTooltip()
        {
            Settings.Load();

            Assert.Equal("кПа", Settings.STR("kPa"));
            Assert.Equal("Килопаскаль", Settings.STR("kPa", true));
            // An unknown id returns the text "text_not_found" rather than throwing.
            Assert.Equal("text_not_found", Settings.STR("no_such_id"));
        }

        [Fact]
        public void PasswordLockStaysShut()
        {
            Settings s = Bench.Configured();
            Device before = s.GetDevice();

            // An empty password is rejected, and SetDevice with a rejected password returns false
            // and keeps the same device instance.
            Assert.False(s.CheckPwd(""));
            Assert.False(s.SetDevice(new Device(), "password"));
            Assert.Same(before, s.GetDevice());
        }
    }
}
