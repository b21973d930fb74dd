// Stand-in for Prism (Prism is not served), written from the callers in this project:
// types the code names but calls no member of.
namespace Prism.Modularity
{
    public interface IModuleCatalog
    {
    }

    public class ModuleCatalog : IModuleCatalog
    {
    }
}

namespace Prism.Navigation
{
    public interface IDestructible
    {
        void Destroy();
    }
}

namespace Prism.Events
{
    public interface IEventAggregator
    {
    }
}
