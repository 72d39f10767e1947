// Stand-in for the host's Torritix.SupportAssist.Client.ServiceRegistry, written from the plug-in's calls:
// finds the host plug-in that the agent holds for an interface.
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.Host;

namespace Torritix.SupportAssist.Client.ServiceRegistry
{
    public interface IPluginResolver
    {
        object? GetInternalPlugin(IAgent agent, Type type);
    }

    public class PluginResolver : IPluginResolver
    {
        public object? GetInternalPlugin(IAgent agent, Type type) => (agent as Agent)?.GetPlugin(type);
    }
}
