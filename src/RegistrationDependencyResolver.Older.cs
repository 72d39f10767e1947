/*
 * Gives the registration plugin one shared dependency container per process. GetInstance creates
 * the resolver object once under a lock. Register builds the service provider the first time it is
 * called and returns that same provider on later calls. The container holds the agent, a plugin
 * resolver, the URL registry, the certificate utility, the registration helper and the logger
 * utility, all as singletons. A failed build is logged and Register returns null.
 */
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.Plugin.Registration.Config;
using Torritix.SupportAssist.Client.Plugin.Registration.Helpers;
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities.StateLogger;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System;

namespace Torritix.SupportAssist.Client.Plugin.Registration
{
    /// <summary>
    /// Dependency resolver for registration plugin
    /// </summary>
    internal class RegistrationDependencyResolver
    {
        private readonly ILogger _logger = LogManager.GetLogger(nameof(RegistrationDependencyResolver));

        /// <summary>
        /// Process-wide instance, created lazily by GetInstance and guarded by the lock object
        /// below.
        /// </summary>
        private static RegistrationDependencyResolver _registrationDependencyResolverInstance;
        private static readonly object _registrationDependencyResolverLock = new object();

        /// <summary>
        /// Resolver instance
        /// </summary>
        public static RegistrationDependencyResolver GetInstance()
        {
            // The lock is taken on every call, so two threads calling at the same time on first
            // use still get one shared instance.
            lock (_registrationDependencyResolverLock)
            {
                if (_registrationDependencyResolverInstance == null)
                {
                    _registrationDependencyResolverInstance = new RegistrationDependencyResolver();
                }
            }

            return _registrationDependencyResolverInstance;
        }


        /// <summary>
        /// Registered dependencies
        /// </summary>        
        public ServiceProvider serviceProvider {  get; set; } = null;

        /// <summary>
        /// Registers dependencies
        /// </summary>
        public IServiceProvider Register(IAgent agent)
        {
            try
            {
                // The container is built only once, so a later call with a different agent still
                // gets the container holding the first agent.
                if (serviceProvider == null)
                {
                    ServiceCollection services = new ServiceCollection();
                    services.TryAddSingleton(agent);
                    services.TryAddSingleton<IPluginResolver, PluginResolver>();
                    // This factory runs on first resolution and asks the plugin resolver for an
                    // internal plugin. When that comes back null or is not an
                    // IRegistrationUrlRegistry, a new RegistrationUrlRegistry is used instead.
                    services.TryAddSingleton(p => p.GetRequiredService<IPluginResolver>().GetInternalPlugin(agent, typeof(IRegistrationUrlRegistry)) as IRegistrationUrlRegistry ?? new RegistrationUrlRegistry());

                    services.TryAddSingleton<ICertificateUtility, CertificateUtility>();

                    services.TryAddSingleton<IRegistrationHelper, RegistrationHelper>();
                    services.TryAddSingleton<IRegistrationLoggerUtility, RegistrationLoggerUtility>();
                    // The field is assigned only after the build succeeds, so a throw leaves it
                    // null and the next Register call tries again.
                    serviceProvider = services.BuildServiceProvider();
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged. The method then returns null, which OnStartPlugin
                // checks before resolving anything.
                _logger.Error("Error occured during dependency registration : " + ex.Message);
            }
            return serviceProvider;
        }
    }
}
