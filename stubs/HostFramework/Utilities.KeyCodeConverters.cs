// Stand-in for the host's Torritix.SupportAssist.Client.Utilities.KeyCodeConverters, written from the plug-in's calls:
// registered in DI by the plug-in and never called, so empty.
namespace Torritix.SupportAssist.Client.Utilities.KeyCodeConverters
{
    public interface IKeyCodeConverter;

    public class KeyCodeConverter : IKeyCodeConverter;
}
