/*
 * Mutable implementation of the URL registry. Its setters let the values be filled in after
 * construction, while code holding the interface sees only getters. Unset properties stay null.
 */
namespace Torritix.SupportAssist.Client.Plugin.Registration.Config
{
    public class RegistrationUrlRegistry : IRegistrationUrlRegistry
    {
        public string? AssetRegistrationUrl { get; set; }

        public string? IdentityChangeUrl { get; set; }

        public string? DeRegistrationUrl { get; set; }

        public string? AssetDetailUrl { get; set; }

        public string? TorritixConnectUrl { get; set; }
        public string? GetContactUrl { get; set; }
    }
}
