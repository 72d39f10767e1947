using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Host;
using Torritix.SupportAssist.Client.Plugin.Registration;
using Torritix.SupportAssist.Client.Utilities;

namespace Registration.Tests
{
    /// <summary>The stand-in registration service, started once for the test run on the URL that endPoints.json names.</summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// The server is built as the fixture is created, started synchronously in the constructor
        /// and stopped in Dispose.
        /// </summary>
        private readonly WebApplication _server = RegistrationServer.Create(RegistrationServer.DefaultUrl);

        public ServerFixture() => _server.StartAsync().GetAwaiter().GetResult();

        public void Dispose() => _server.StopAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Binds ServerFixture to the "host" collection, so one instance serves every test class marked
    /// with that collection.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<ServerFixture>;

    /// <summary>The plug-in started as the example host starts it: state file, agent with the host stand-ins, OnStartPlugin.</summary>
    public sealed class TestHost
    {
        public HostState State { get; }
        public Agent Agent { get; }
        public RegistrationManager Plugin { get; }

        public TestHost(string stateFile, Action<HostState>? change = null, Func<HostState, Agent>? agent = null)
        {
            // The resolver is reached through GetInstance, so its ServiceProvider is cleared here
            // before each host is built.
            RegistrationDependencyResolver.GetInstance().ServiceProvider = null;
            State = CentralDataStore.Load(Path.Combine(AppContext.BaseDirectory, stateFile));
            // The edit runs before the agent and plug-in are built, so both see the changed state.
            change?.Invoke(State);
            Agent = (agent ?? Agent.WithHostPlugins)(State);
            Plugin = new RegistrationManager(Agent);
            Plugin.OnStartPlugin();
        }

        public string? AppSetting(string name) => State.AppSettings.GetValueOrDefault(name);

        public NotificationManager Notifications => (NotificationManager)Agent.Plugin<INotificationManager>()!;

        public bool HasJob(string name) => State.ScheduledJobs.ContainsKey(name);

        /// <summary>What the stand-in service holds for the service tag (its /contacts answer), or null.</summary>
        public static ClientDto? ServerRegistration(string serviceTag)
        {
            // The service tag travels in the DeviceID header, with a fixed "test" access token.
            using var request = new HttpRequestMessage(HttpMethod.Get, RegistrationServer.DefaultUrl + "/contacts");
            request.Headers.Add("DeviceID", serviceTag);
            request.Headers.Add("accessToken", "test");
            using var response = new HttpClient().Send(request);
            // Any non-success status gives null instead of throwing.
            return response.IsSuccessStatusCode
                ? JsonSerializer.Deserialize<ClientDto>(response.Content.ReadAsStream(), JsonSerializerOptionsUtility.JsonSerializeEncoderOptions())
                : null;
        }

        /// <summary>What the plug-in logged while the action ran.</summary>
        public static string Logs(Action action)
        {
            // Console.Error is restored in the finally block even if the action throws, but an
            // exception then propagates and the captured text is not returned.
            var original = Console.Error;
            var writer = new StringWriter();
            Console.SetError(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetError(original);
            }
            return writer.ToString();
        }
    }
}
