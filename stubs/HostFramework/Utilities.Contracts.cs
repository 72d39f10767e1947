// Stand-in for the host's Torritix.SupportAssist.Client.Utilities.Contracts, written from the plug-in's calls:
// registered in DI by the plug-in and never called, so empty.
namespace Torritix.SupportAssist.Client.Utilities.Contracts
{
    public interface ITimerUtility;

    public class TimerUtility : ITimerUtility;

    public interface IRegistryUtility;

    public class RegistryUtility : IRegistryUtility;
}
