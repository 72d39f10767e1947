/*
 * Maps an environment name to the matching API key or access card on
 * TorritixServerAccessProvider.Instance, with one lookup method per service. Each method parses
 * the name with EnumUtility<EEnvironmentType>.Parse and switches on the parsed value. Two
 * fallbacks coexist: the SAS, registration and contacts methods return an empty string for any
 * value other than Sit, Uat or Prod, while the asset and connect methods and GetSatdGatewayApiKey
 * use the SIT entry for any value other than Uat or Prod. For Prod, the connect eApiKey and SATD
 * gateway methods pick one entry at random from a set of keys.
 */
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.Utilities.KeyCodeConverters;
using System.Security.Cryptography;

namespace Torritix.SupportAssist.Client.Plugin.Registration
{
    /// <summary>
    /// Holds no state of its own; the dependency resolver creates one instance per service set and
    /// registers it for injection.
    /// </summary>
    public class RegistrationKeyProvider : IRegistrationKeyProvider
    {
        /// <summary>
        /// Gets the SasGateway apiKey
        /// </summary>
        /// <param name="environmentType">The environment type.</param>
        /// <returns></returns>
        public string GetSasGatewayApiKey(string environmentType)
        {
            // Only Sit, Uat and Prod have entries; any other parsed value falls past the switch
            // and the method returns an empty string rather than a key.
            switch (EnumUtility<EEnvironmentType>.Parse(environmentType))
            {
                case EEnvironmentType.Sit:
                    return TorritixServerAccessProvider.Instance.SITSASRegistrationEApiKey;
                case EEnvironmentType.Uat:
                    return TorritixServerAccessProvider.Instance.UATSASRegistrationEApiKey;
                case EEnvironmentType.Prod:
                    return TorritixServerAccessProvider.Instance.PRODSASRegistrationEApiKey;
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets Registration API Key
        /// </summary>
        /// <param name="environmentType">The environment type.</param>
        /// <returns></returns>
        public string GetRegistrationEapiKey(string environmentType)
        {
            switch (EnumUtility<EEnvironmentType>.Parse(environmentType))
            {
                case EEnvironmentType.Sit:
                    return TorritixServerAccessProvider.Instance.SITRegistrationEapiAccessCard;
                case EEnvironmentType.Uat:
                    return TorritixServerAccessProvider.Instance.UATRegistrationEapiAccessCard;
                case EEnvironmentType.Prod:
                    return TorritixServerAccessProvider.Instance.PRODRegistrationEapiAccessCard;
            }
            return string.Empty;
        }

        /// <summary>
        /// Get Contacts ApiKey
        /// </summary>
        /// <param name="environmentType">The environment type.</param>
        /// <returns></returns>
        public string GetContactsEApiKey(string environmentType)
        {
            // The contacts lookups read the provider's GetRegistration entries: the eApiKey here
            // and the access card in GetContactsAccessCard.
            switch (EnumUtility<EEnvironmentType>.Parse(environmentType))
            {
                case EEnvironmentType.Sit:
                    return TorritixServerAccessProvider.Instance.SITGetRegistrationEApiKey;
                case EEnvironmentType.Uat:
                    return TorritixServerAccessProvider.Instance.UATGetRegistrationEApiKey;
                case EEnvironmentType.Prod:
                    return TorritixServerAccessProvider.Instance.PRODGetRegistrationEApiKey;
            }

            return string.Empty;
        }

        /// <summary>
        /// Get Access Card
        /// </summary>
        /// <param name="environmentType">The environment type.</param>
        /// <returns></returns>
        public string GetContactsAccessCard(string environmentType)
        {
            switch (EnumUtility<EEnvironmentType>.Parse(environmentType))
            {
                case EEnvironmentType.Sit:
                    return TorritixServerAccessProvider.Instance.SITGetRegistrationAccessCard;
                case EEnvironmentType.Uat:
                    return TorritixServerAccessProvider.Instance.UATGetRegistrationAccessCard;
                case EEnvironmentType.Prod:
                    return TorritixServerAccessProvider.Instance.PRODGetRegistrationAccessCard;
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the access provider key.
        /// </summary>
        /// <returns></returns>
        public string GetAccessProviderKey()
        {
            // Not environment-specific: it reads a static member rather than a property of
            // Instance, and the dependency resolver passes it to every URL decryption.
            return TorritixServerAccessProvider.AccessProviderKey;
        }

        /// <summary>
        /// Gets the Asset Generated Key
        /// </summary>
        /// <param name="environmentType"></param>
        /// <returns></returns>
        public string GetAssetGeneratedKey(string environmentType)
        {
            // The discard arm sends every value other than Uat or Prod, Sit included, to the SIT
            // card, so this method never returns the empty string that the switch statements above
            // fall back to.
            return EnumUtility<EEnvironmentType>.Parse(environmentType) switch
            {
                EEnvironmentType.Uat => TorritixServerAccessProvider.Instance.UATDeviceAssetAccessCard,
                EEnvironmentType.Prod => TorritixServerAccessProvider.Instance.PRODDeviceAssetAccessCard,
                _ => TorritixServerAccessProvider.Instance.SITDeviceAssetAccessCard,
            };
        }

        /// <summary>
        /// Gets the Asset eDELLAPi key
        /// </summary>
        /// <param name="environmentType"></param>
        /// <returns></returns>
        public string GetAssetETorritixApiKey(string environmentType)
        {
            return EnumUtility<EEnvironmentType>.Parse(environmentType) switch
            {
                EEnvironmentType.Uat => TorritixServerAccessProvider.Instance.UATDeviceAssetEApiKey,
                EEnvironmentType.Prod => TorritixServerAccessProvider.Instance.PRODDeviceAssetEApiKey,
                _ => TorritixServerAccessProvider.Instance.SITDeviceAssetEApiKey,
            };
        }

        /// <summary>
        /// Gets the TorritixConnect Key.
        /// </summary>
        /// <param name="environmentType"></param>
        /// <returns></returns>
        public string GetTorritixConnectApiKey(string environmentType)
        {
            // Returns the per-environment connect access card, with the same SIT fallback through
            // the discard arm.
            return EnumUtility<EEnvironmentType>.Parse(environmentType) switch
            {
                EEnvironmentType.Uat => TorritixServerAccessProvider.Instance.UATTorritixConnectAccessCard,
                EEnvironmentType.Prod => TorritixServerAccessProvider.Instance.PRODTorritixConnectAccessCard,
                _ => TorritixServerAccessProvider.Instance.SITTorritixConnectAccessCard,
            };
        }

        /// <summary>
        /// GetTorritixConnect eTORRITIX ApiKey.
        /// </summary>
        /// <param name="environmentType"></param>
        /// <returns></returns>
        public string GetTorritixConnectETorritixApiKey(string environmentType)
        {
            // Uat and Prod are explicit here, and default covers Sit and every other parsed value.
            switch (EnumUtility<EEnvironmentType>.Parse(environmentType))
            {
                case EEnvironmentType.Uat:
                    return TorritixServerAccessProvider.Instance.UATTorritixConnectEApiKey;
                case EEnvironmentType.Prod:
                    {
                        // GetInt32's upper bound is exclusive, so with three Prod keys the index
                        // is 0, 1 or 2 and every key can be chosen. An empty key array gives an
                        // empty range, and GetInt32 then throws ArgumentException.
                        int index = RandomNumberGenerator.GetInt32(0, TorritixServerAccessProvider.Instance.PRODTorritixConnectEApiKey.Length);
                        return TorritixServerAccessProvider.Instance.PRODTorritixConnectEApiKey[index];
                    }
                default:
                    return TorritixServerAccessProvider.Instance.SITTorritixConnectEApiKey;
            }
        }

        /// <summary>
        /// Gets the SATD gateway ApiKey.
        /// </summary>
        /// <param name="environmentType">The Environment Type.</param>
        /// <returns></returns>
        public string GetSatdGatewayApiKey(string environmentType)
        {
            switch (EnumUtility<EEnvironmentType>.Parse(environmentType))
            {
                case EEnvironmentType.Uat:
                    return TorritixServerAccessProvider.Instance.UATSatdTorritixGatewayEApiKey;
                case EEnvironmentType.Prod:
                    {
                        // A fresh index in [0, Length) is drawn on every call, as for the Prod
                        // connect key, so two calls may return different keys.
                        int index = RandomNumberGenerator.GetInt32(0, TorritixServerAccessProvider.Instance.PRODSatdTorritixGatewayEApiKey.Length);
                        return TorritixServerAccessProvider.Instance.PRODSatdTorritixGatewayEApiKey[index];
                    }
                default:
                    return TorritixServerAccessProvider.Instance.SITSatdTorritixGatewayEApiKey;
            }
        }
    }
}
