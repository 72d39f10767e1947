// Stand-in for the host's Torritix.Client.Framework.Interfaces, written from the plug-in's calls.
using Torritix.Client.Framework.Common;

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>The agent that loads the plug-ins and carries events between them by name.</summary>
    public interface IAgent
    {
        void RegisterForEvent(string eventName, EventHandler<EventManagerArgs> handler);

        void UnregisterForEvent(string eventName, EventHandler<EventManagerArgs> handler);
    }
}
