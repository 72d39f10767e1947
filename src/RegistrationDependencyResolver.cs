/*
 * Builds and caches a Microsoft.Extensions.DependencyInjection service provider for the
 * registration plugin, held on one process-wide instance returned by GetInstance. Register gets
 * the central data store through a PluginResolver and reads the sub-client type from it. It builds
 * the commercial set of services for MyTorritix and the consumer set for every other type. Both
 * sets share the lazily loaded endPoints.json configuration, and both build an
 * IRegistrationUrlRegistry up front by decrypting configured URLs with the access-provider key.
 * Once a provider is stored, later Register calls return it unchanged, whatever agent they pass.
 */
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.Plugin.Registration.Config;
using Torritix.SupportAssist.Client.Plugin.Registration.Helpers;
using Torritix.SupportAssist.Client.Plugin.Registration.Services;
using Torritix.SupportAssist.Client.Plugin.Registration.Tasks;
using Torritix.SupportAssist.Client.RestFramework;
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.Utilities.Contracts;
using Torritix.SupportAssist.Client.Utilities.GPO;
using Torritix.SupportAssist.Client.Utilities.KeyCodeConverters;
using Torritix.SupportAssist.Client.Utilities.StateLogger;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Runtime.Versioning;

namespace Torritix.SupportAssist.Client.Plugin.Registration
{
    [SupportedOSPlatform("windows")]
    public class RegistrationDependencyResolver
    {
        #region Private Member Variables

        /// <summary>
        /// Process-wide instance, created on the first GetInstance call and not replaced by that
        /// method afterwards.
        /// </summary>
        private static RegistrationDependencyResolver _resolver;
        /// <summary>
        /// Lock target that serialises the first creation of _resolver.
        /// </summary>
        private static readonly object _syncObject = new object();
        private static readonly ILogger _logger = LogManager.GetLogger(typeof(RegistrationDependencyResolver));

        /// <summary>
        /// Loaded on the first read of Configuration, then reused by both registration paths and
        /// both URL registry builders.
        /// </summary>
        private static IConfigurationRoot _configuration;
        private IPluginResolver _pluginResolver;

        #endregion
        /// <summary>
        /// Cached result of Register; once it is set, Register returns it without looking at the
        /// agent again.
        /// </summary>
        public IServiceProvider ServiceProvider { get; set; }

        #region Public Methods

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <returns>Instance of RegistrationDependencyResolver</returns>
        public static RegistrationDependencyResolver GetInstance()
        {
            // Double-checked locking: the outer check skips the lock once the instance exists, and
            // the inner check stops a thread that waited on the lock from creating a second
            // instance.
            if (_resolver == null)
            {
                lock (_syncObject)
                {
                    if (_resolver == null)
                    {
                        _resolver = new RegistrationDependencyResolver();
                    }
                }
            }
            return _resolver;
        }

        /// <summary>
        /// Gets the configuration.
        /// </summary>
        /// <value>
        /// The configuration.
        /// </value>
        public static IConfigurationRoot Configuration
        {
            get
            {
                // Built only once. AddJsonFile's optional flag defaults to false, so a missing
                // endPoints.json makes Build throw on first access.
                if (_configuration == null)
                {
                    _configuration = new ConfigurationBuilder()
                          .AddJsonFile("endPoints.json")
                .Build();
                }

                return _configuration;
            }
        }

        /// <summary>
        /// Method to register the dependency
        /// </summary>
        /// <returns></returns>
        public IServiceProvider Register(IAgent agent)
        {
            // The service set chosen by the first successful call stays in force, even if the
            // sub-client type reported by the data store changes later.
            if (this.ServiceProvider != null)
            {
                return this.ServiceProvider;
            }

            IServiceProvider serviceProvider;
            ServiceCollection services = new ServiceCollection();

            if (_pluginResolver == null)
            {
                _pluginResolver = new PluginResolver();
            }

            // The data store is looked up for this agent through the plugin resolver; the as cast
            // turns a result of another type into null.
            ICentralDataStore centralDataStore = _pluginResolver.GetInternalPlugin(agent, typeof(ICentralDataStore)) as ICentralDataStore;

            // Nothing is cached on this path, so a later Register call tries the lookup again
            // instead of returning a stored null.
            if (centralDataStore == null)
            {
                return null;
            }

            EProjectType eProjectType = centralDataStore.GetSubClientTypeAsync().GetAsyncResult();

            // Only MyTorritix selects the commercial set; any other EProjectType value builds the
            // consumer set.
            if (eProjectType == EProjectType.MyTorritix)
            {
                serviceProvider = RegisterCommercial(agent, services);
            }

            else
            {
                serviceProvider = RegisterConsumer(agent, services);
            }

            ServiceProvider = serviceProvider;

            return ServiceProvider;
        }

        /// <summary>
        /// Registers the commercial.
        /// </summary>
        /// <param name="agent">The agent.</param>
        /// <param name="services">The services.</param>
        /// <returns></returns>
        private static ServiceProvider RegisterCommercial(IAgent agent, ServiceCollection services)
        {
            _logger.Info("Registering the commercial dependencies");
            // AddSingleton(agent) and AddSingleton(Configuration) register the existing objects
            // under their static types, IAgent and IConfigurationRoot, so consumers must request
            // those types.
            services.AddSingleton(agent);
            services.AddSingleton(Configuration);
            services.AddSingleton<IPluginResolver, PluginResolver>();
            services.AddSingleton<IKeyCodeConverter, KeyCodeConverter>();
            services.AddRestClient();
            services.AddSingleton<ITimerUtility, TimerUtility>();
            // The key provider and encryption helper are created here because
            // GetCommercialUrlRegistry needs them before the container exists. Registering these
            // same objects means the container hands out the instances that decrypted the URLs.
            IRegistrationKeyProvider registrationKeyProvider = new RegistrationKeyProvider();
            services.AddSingleton(registrationKeyProvider);
            IEncryptionDecryption encryptionDecryption = new EncryptionDecryption();
            services.AddSingleton(encryptionDecryption);
            services.AddSingleton<ICertificateUtility, CertificateUtility>();
            // The URL registry is decrypted now, at registration time, and registered as a ready
            // object. An exception thrown while decrypting propagates before BuildServiceProvider
            // runs.
            IRegistrationUrlRegistry urlRegistry = GetCommercialUrlRegistry(encryptionDecryption, registrationKeyProvider);
            services.AddSingleton(urlRegistry);
            services.AddSingleton<IRsaKeyStorageService, RsaKeyStorageService>();
            services.AddSingleton<INewRegistrationHelper, NewRegistrationHelper>();
            services.AddSingleton<IRegistrationUpdateHelper, RegistrationUpdateHelper>();
            services.AddSingleton<IIdentityChangeHelper, IdentityChangeHelper>();
            services.AddSingleton<IDeRegistrationHelper, DeRegistrationHelper>();
            // The commercial path resolves IRegistrationHelper to JwtRegistrationHelper and also
            // registers the JWT task manager along with the new-registration, update,
            // identity-change and de-registration helpers.
            services.AddSingleton<IRegistrationHelper, JwtRegistrationHelper>();
            services.AddSingleton<IJwtTaskManager, JwtTaskManager>();
            services.AddSingleton<ISystemStateLogger, CommercialStateLogger>();
            services.AddSingleton<IRegistryUtility, RegistryUtility>();
            services.AddSingleton<IGpoRegistryReader, GpoRegistryReader>();
            services.AddSingleton<IRegistrationLoggerUtility, RegistrationLoggerUtility>();
            services.AddSingleton<IAesGcmEncryptionDecryption, AesGcmEncryptionDecryption>();

            // Type-registered singletons are created on first resolve, not here. A dependency that
            // one of them cannot get therefore surfaces at that resolve rather than at build time.
            return services.BuildServiceProvider();

        }

        /// <summary>
        /// Consumer counterpart of RegisterCommercial: the same shared services, with
        /// MyAccountRegistrationHelper and ConsumerStateLogger. It registers no JWT,
        /// identity-change, timer, GPO, registry or RSA key storage services.
        /// </summary>
        private static ServiceProvider RegisterConsumer(IAgent agent, ServiceCollection services)
        {
            _logger.Info("Registering the consumer dependencies");
            services.AddSingleton(agent);
            services.AddSingleton(Configuration);
            services.AddSingleton<IPluginResolver, PluginResolver>();
            services.AddSingleton<IKeyCodeConverter, KeyCodeConverter>();
            services.AddRestClient();
            RegistrationKeyProvider registrationKeyProvider = new RegistrationKeyProvider();
            // The explicit type argument is needed because the variable has the concrete type.
            // Without it, the object would be registered as RegistrationKeyProvider and
            // IRegistrationKeyProvider would not resolve.
            services.AddSingleton<IRegistrationKeyProvider>(registrationKeyProvider);
            EncryptionDecryption encryptionDecryption = new EncryptionDecryption();
            services.AddSingleton<IEncryptionDecryption>(encryptionDecryption);
            services.AddSingleton<ICertificateUtility, CertificateUtility>();
            IRegistrationUrlRegistry urlRegistry = GetConsumerUrlRegistry(encryptionDecryption, registrationKeyProvider);
            services.AddSingleton(urlRegistry);
            services.AddSingleton<IRegistrationLoggerUtility, RegistrationLoggerUtility>();
            services.AddSingleton<IRegistrationHelper, MyAccountRegistrationHelper>();
            services.AddSingleton<ISystemStateLogger, ConsumerStateLogger>();
            services.AddSingleton<IAesGcmEncryptionDecryption, AesGcmEncryptionDecryption>();

            return services.BuildServiceProvider();
        }

        /// <summary>
        /// Gets the consumer URL registry.
        /// </summary>
        /// <param name="encryptionDecryption">The encryption decryption.</param>
        /// <param name="registrationKeyProvider">The registration key provider.</param>
        /// <returns></returns>
        private static IRegistrationUrlRegistry GetConsumerUrlRegistry(EncryptionDecryption encryptionDecryption, RegistrationKeyProvider registrationKeyProvider)
        {
            // Each URL is read from endPoints.json and decrypted with the access-provider key.
            // This registry sets no IdentityChangeUrl and takes TorritixConnectUrl from the
            // TorritixConnectRestUrl entry.
            return new RegistrationUrlRegistry
            {
                AssetDetailUrl =
                    encryptionDecryption.DecryptString(Configuration["DeviceAssetRestUrl"],
                        registrationKeyProvider.GetAccessProviderKey()),
                TorritixConnectUrl =
                    encryptionDecryption.DecryptString(Configuration["TorritixConnectRestUrl"],
                        registrationKeyProvider.GetAccessProviderKey()),
                GetContactUrl =
                    encryptionDecryption.DecryptString(Configuration["GetContactUrl"],
                        registrationKeyProvider.GetAccessProviderKey()),
                AssetRegistrationUrl =
                    encryptionDecryption.DecryptString(Configuration["RegistrationRestUrl"],
                        registrationKeyProvider.GetAccessProviderKey()),
                DeRegistrationUrl =
                    encryptionDecryption.DecryptString(Configuration["RegistrationRestUrl"],
                        registrationKeyProvider.GetAccessProviderKey())
            };
        }

        /// <summary>
        /// Gets the commercial URL registry.
        /// </summary>
        /// <param name="encryptionDecryption">The encryption decryption.</param>
        /// <param name="registrationKeyProvider">The registration key provider.</param>
        /// <returns></returns>
        private static IRegistrationUrlRegistry GetCommercialUrlRegistry(IEncryptionDecryption encryptionDecryption, IRegistrationKeyProvider registrationKeyProvider)
        {
            // Unlike the consumer registry, this one adds IdentityChangeUrl from
            // SATDIdentityChangeUrl and reads TorritixConnectUrl from
            // SATDTorritixConnectServiceUrl. AssetRegistrationUrl and DeRegistrationUrl are both
            // decrypted from the same RegistrationRestUrl entry, as in the consumer version.
            return new RegistrationUrlRegistry
            {
                AssetDetailUrl =
                    encryptionDecryption.DecryptString(Configuration["DeviceAssetRestUrl"],
                        registrationKeyProvider.GetAccessProviderKey()),
                TorritixConnectUrl =
                    encryptionDecryption.DecryptString(Configuration["SATDTorritixConnectServiceUrl"],
                        registrationKeyProvider.GetAccessProviderKey()),
                AssetRegistrationUrl =
                    encryptionDecryption.DecryptString(Configuration["RegistrationRestUrl"],
                        registrationKeyProvider.GetAccessProviderKey()),
                IdentityChangeUrl =
                    encryptionDecryption.DecryptString(Configuration["SATDIdentityChangeUrl"],
                        registrationKeyProvider.GetAccessProviderKey()),
                GetContactUrl =
                    encryptionDecryption.DecryptString(Configuration["GetContactUrl"],
                        registrationKeyProvider.GetAccessProviderKey()),
                DeRegistrationUrl =
                    encryptionDecryption.DecryptString(Configuration["RegistrationRestUrl"],
                        registrationKeyProvider.GetAccessProviderKey())
            };
        }

        #endregion
    }
}
