/*
 * Saves system settings to a JSON file in a random temporary folder and reloads them. A missing
 * file reports a first run, the saved language, first-run flag and auto-start value come back, and
 * the untouched IsClose reads 0.
 */
using System.IO;
using JALRELIX.V2.Config;
using Xunit;

namespace JALRELIX.V2.Tests
{
    public class SystemSettingConfigTests
    {
        [Fact]
        public void FirstRunIsDetectedThenSavedSettingsReload()
        {
            // The random folder name keeps each run's file separate. The folder is created before
            // Save and removed recursively at the end.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "systemSetting_config.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            SystemSettingConfig first = SystemSettingConfig.Load(path);
            Assert.True(first.IsFirstRun);

            first.Language = "zh-CN";
            first.IsFirstRun = false;
            first.IsAutoStart = 1;
            first.Save(path);

            SystemSettingConfig reloaded = SystemSettingConfig.Load(path);
            Assert.False(reloaded.IsFirstRun);
            Assert.Equal("zh-CN", reloaded.Language);
            Assert.Equal(1, reloaded.IsAutoStart);
            Assert.Equal(0, reloaded.IsClose);
            Directory.Delete(Path.GetDirectoryName(path), true);
        }
    }
}
