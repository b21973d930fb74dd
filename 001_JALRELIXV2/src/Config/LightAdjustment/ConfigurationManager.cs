/*
 * Maps each named lighting configuration to its own JSON file and loads or saves its page data
 * through ConfigurationPageData's Load and Save. Loading writes the requested name into the
 * result, so a later SaveConfiguration on that object goes back to the same file.
 */
namespace JALRELIX.V2.Config.LightAdjustment
{
    /// <summary>
    /// 配置页管理：每个命名配置（lightingSetting_config.json 中的列表项）的页面数据
    /// 保存在它旁边的 lightingSetting_{配置名称}_config.json
    /// </summary>
    public class ConfigurationManager
    {
        /// <summary>
        /// 加载指定配置的页面数据，文件不存在时返回默认数据
        /// </summary>
        public ConfigurationPageData LoadConfiguration(string configurationName)
        {
            // When Load returns null, a fresh ConfigurationPageData is used, so callers always get
            // an object back.
            var pageData = ConfigurationPageData.Load(GetConfigurationFilePath(configurationName)) ?? new ConfigurationPageData();
            pageData.ConfigurationName = configurationName;
            return pageData;
        }

        /// <summary>
        /// 保存页面数据到其配置名称对应的文件
        /// </summary>
        public void SaveConfiguration(ConfigurationPageData pageData)
        {
            pageData.Save(GetConfigurationFilePath(pageData.ConfigurationName));
        }

        private static string GetConfigurationFilePath(string configurationName)
        {
            // A name such as Game gives lightingSetting_Game_config.json. The name is inserted
            // unchanged, and this relative path resolves against the process's current directory.
            return $"lightingSetting_{configurationName}_config.json";
        }
    }
}
