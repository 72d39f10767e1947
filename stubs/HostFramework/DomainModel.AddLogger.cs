// Stand-in for the host's Torritix.SupportAssist.Client.DomainModel.AddLogger, written from the plug-in's calls.
namespace Torritix.SupportAssist.Client.DomainModel.AddLogger
{
    public enum LogOwners { Agent, Updater }

    public enum SystemStateLogLevel { Information, Error }

    public class RegistryStateInfo
    {
        public string? StatusCode { get; set; }
        public DateTime Time { get; set; }
        public string? InstanceID { get; set; }
    }
}
