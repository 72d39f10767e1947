/*
 * Read-only contract exposing six nullable endpoint URL strings; code using it must handle null
 * for any entry left unset.
 */
namespace Torritix.SupportAssist.Client.Plugin.Registration.Config
{
    public interface IRegistrationUrlRegistry
    {
        string? AssetRegistrationUrl { get; }

        string? IdentityChangeUrl { get; }

        string? DeRegistrationUrl { get; }

        string? AssetDetailUrl { get; }

        string? TorritixConnectUrl { get; }

        string? GetContactUrl { get;  }
    }
}
