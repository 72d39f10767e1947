// Stand-in for the host's Torritix.SupportAssist.Client.DomainModel.ExceptionModel, written from the plug-in's calls.
namespace Torritix.SupportAssist.Client.DomainModel.ExceptionModel
{
    public class SupportAssistException(string message) : Exception(message);
}
