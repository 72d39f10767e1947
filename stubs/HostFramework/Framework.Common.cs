// Stand-in for the host's Torritix.Client.Framework.Common, written from the plug-in's calls.
namespace Torritix.Client.Framework.Common
{
    public class EventManagerArgs : EventArgs;
}
