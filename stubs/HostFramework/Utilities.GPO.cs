// Stand-in for the host's Torritix.SupportAssist.Client.Utilities.GPO, written from the plug-in's calls:
// registered in DI by the plug-in and never called, so empty.
namespace Torritix.SupportAssist.Client.Utilities.GPO
{
    public interface IGpoRegistryReader;

    public class GpoRegistryReader : IGpoRegistryReader;
}
