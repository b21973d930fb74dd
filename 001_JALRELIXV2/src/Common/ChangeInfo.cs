/*
 * Holds one process-wide LanguageChangeService shared through a settable static property.
 */
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;

namespace JALRELIX.V2
{
    public class ChangeInfo
    {
        public static LanguageChangeService Service { get; set; } = new LanguageChangeService();
    }
}
