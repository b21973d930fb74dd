/*
 * Round-trips each lighting configuration class through JSON files under a fresh temporary
 * directory. Each test first loads a name that does not exist to pin the default, then saves
 * chosen values and loads them back, comparing tuples so one assertion checks several fields. The
 * last test changes the process working directory instead, because ConfigurationManager takes no
 * path and its per-profile file is then looked for in that directory.
 */
using System;
using System.IO;
using JALRELIX.V2.Config.LightAdjustment;
using JALRELIX.V2.ViewModels.LightAdjustment;
using Xunit;
using GraphicsModeConfig = JALRELIX.V2.Config.LightAdjustment.GraphicsModeConfig;

namespace JALRELIX.V2.Tests
{
    // Each configuration is saved and read back in a temp folder; a missing file gives the defaults.
    public class LightingConfigTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty directory
        /// and no test sees another's files.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// The delete is recursive because one test writes into a MemoryService subfolder.
        /// </summary>
        public void Dispose() => Directory.Delete(_dir, true);

        private string PathOf(string name) => Path.Combine(_dir, name);

        [Fact]
        public void LightingModeConfigRoundTrips()
        {
            // A missing file gives LightingItem 1 rather than an error.
            Assert.Equal(1, LightingModeConfig.Load(PathOf("none.json")).LightingItem);
            new LightingModeConfig { LightingItem = 3, BreathR = 10, BreathSpeed = 2 }.Save(PathOf("lightingMode_config.json"));
            var loaded = LightingModeConfig.Load(PathOf("lightingMode_config.json"));
            Assert.Equal((3, 10, 2.0), (loaded.LightingItem, loaded.BreathR, loaded.BreathSpeed));
        }

        [Fact]
        public void GraphicsModeConfigRoundTrips()
        {
            // Without a file, the graphics card configuration starts in the "Rainbow" mode.
            Assert.Equal("Rainbow", GraphicsModeConfig.Load(PathOf("none.json")).SelectedMode);
            new GraphicsModeConfig { SelectedMode = "Customize", CustomizeColorG = 40, RunwaySpeed = 2 }.Save(PathOf("graphics_mode_config.json"));
            var loaded = GraphicsModeConfig.Load(PathOf("graphics_mode_config.json"));
            Assert.Equal(("Customize", (byte)40, 2), (loaded.SelectedMode, loaded.CustomizeColorG, loaded.RunwaySpeed));
        }

        [Fact]
        public void MemorySoftMemoryAndDeviceConfigsRoundTrip()
        {
            // The MemoryService subfolder does not exist yet in the fresh directory. Save must
            // therefore create it for the later Load to find the file, while Load on the missing
            // path gives an empty set.
            string path = PathOf(Path.Combine("MemoryService", "memory_soft_memory_config.json"));
            Assert.Empty(MemorySoftMemoryConfig.Load(path).DeviceConfigs);
            var config = new MemorySoftMemoryConfig();
            var mode = new MemoryModeConfig { SelectedModeName = "Breathing", Speed = 3, ColorB = 9 };
            // The entry is built from a mode config and turned back into one after loading, so the
            // assertion covers both conversions as well as the file.
            config.SetDeviceConfig("DIMM 1", MemoryDeviceSoftMemory.FromModeConfig("DIMM 1", 0, mode));
            config.Save(path);
            // GetDeviceConfig looks the entry up by the same "DIMM 1" name that was given to
            // SetDeviceConfig.
            var loaded = MemorySoftMemoryConfig.Load(path).GetDeviceConfig("DIMM 1").ToModeConfig();
            Assert.Equal(("Breathing", 3, 9), (loaded.SelectedModeName, loaded.Speed, loaded.ColorB));

            string devicePath = PathOf(Path.Combine("MemoryService", "memory_device_config.json"));
            Assert.Empty(MemoryDeviceConfig.Load(devicePath).DeviceModeConfigs);
            var devices = new MemoryDeviceConfig { IsMemorySelectAll = true };
            // The same mode object is stored under key 1 of a fresh config, and the assertion
            // reads that key back.
            devices.DeviceModeConfigs[1] = mode;
            devices.Save(devicePath);
            var reloaded = MemoryDeviceConfig.Load(devicePath);
            Assert.Equal((true, "Breathing"), (reloaded.IsMemorySelectAll, reloaded.DeviceModeConfigs[1].SelectedModeName));
        }

        [Fact]
        public void MainboardZoneConfigRoundTrips()
        {
            // A missing mainboard zone file gives a rainbow speed of 7.0.
            Assert.Equal(7.0, DeviceLightingConfig.Load(PathOf("none.json")).RainbowSpeed);
            // The zone name in the file name is only a label here, since DeviceLightingConfig
            // saves to whatever path the caller gives.
            new DeviceLightingConfig { LightingItem = 5, TwinkG = 77, AuroraSpeed = 3 }.Save(PathOf("x870e_5v_argb_1_config.json"));
            var loaded = DeviceLightingConfig.Load(PathOf("x870e_5v_argb_1_config.json"));
            Assert.Equal((5, (byte)77, 3.0), (loaded.LightingItem, loaded.TwinkG, loaded.AuroraSpeed));
        }

        [Fact]
        public void SettingConfigRoundTrips()
        {
            Assert.Empty(SettingConfig.Load(PathOf("none.json")).Configurations);
            var config = new SettingConfig();
            // Value is set but is expected back as null, so only Name and IsSelected survive the
            // save and reload.
            config.Configurations.Add(new ConfigurationItem { Name = "Profile2", IsSelected = true, Value = "runtime" });
            config.Save(PathOf("lightingSetting_config.json"));
            var item = Assert.Single(SettingConfig.Load(PathOf("lightingSetting_config.json")).Configurations);
            Assert.Equal(("Profile2", true, null), (item.Name, item.IsSelected, item.Value));
        }

        [Fact]
        public void ConfigurationManagerKeepsEachNamedPageBesideTheList()
        {
            // The working directory is process-wide, so inside the try block any relative path in
            // the process resolves into the temp folder; finally restores it even when an
            // assertion fails.
            string cwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(_dir);
            try
            {
                var manager = new ConfigurationManager();
                // A profile with no file yet loads as a page carrying that name and the
                // "SingleColor" effect.
                var page = manager.LoadConfiguration("Profile1");
                Assert.Equal(("Profile1", "SingleColor"), (page.ConfigurationName, page.SelectedEffectName));
                page.SelectedEffectIndex = 4;
                page.SelectedMemoryDevices.Add(new MemoryDeviceItem { Name = "DIMM 2", DeviceId = 1, IsChecked = true });
                // The next assertion expects the page in its own file, named
                // lightingSetting_Profile1_config.json, in the working directory.
                manager.SaveConfiguration(page);

                Assert.True(File.Exists(PathOf("lightingSetting_Profile1_config.json")));
                // A new manager reads the page back, so the values come from the file and not from
                // state held by the first manager.
                var loaded = new ConfigurationManager().LoadConfiguration("Profile1");
                Assert.Equal(4, loaded.SelectedEffectIndex);
                Assert.Equal(("DIMM 2", 1, true), (loaded.SelectedMemoryDevices[0].Name, loaded.SelectedMemoryDevices[0].DeviceId, loaded.SelectedMemoryDevices[0].IsChecked));
                // Profile2 was never saved, so it loads with effect index 0, which shows that
                // pages are kept apart by name.
                Assert.Equal(0, manager.LoadConfiguration("Profile2").SelectedEffectIndex);
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
        }
    }
}
