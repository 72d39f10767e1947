/*
 * Contract for looking up the API keys and access values for each service called. Every lookup
 * except the access provider key takes an environment type to select the value.
 */
namespace Torritix.SupportAssist.Client.Plugin.Registration
{
    public interface IRegistrationKeyProvider
    {
        string GetRegistrationEapiKey(string environmentType);

        string GetAccessProviderKey();

        string GetContactsEApiKey(string environmentType);

        string GetContactsAccessCard(string environmentType);

        string GetAssetGeneratedKey(string environmentType);

        string GetAssetETorritixApiKey(string environmentType);

        string GetTorritixConnectApiKey(string environmentType);

        string GetTorritixConnectETorritixApiKey(string environmentType);

        string GetSatdGatewayApiKey(string environmentType);

        string GetSasGatewayApiKey(string environmentType);
    }
}
