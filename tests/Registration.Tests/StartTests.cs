/*
 * Checks that starting the registration plug-in from a state file logs success, enables it and
 * gives each of two events exactly one subscriber, that stopping it leaves "KeyExchangeRaised"
 * without subscribers, and that a plug-in given an agent built with the parameterless Agent
 * constructor logs a load failure and stays disabled.
 */
using Torritix.SupportAssist.Client.Host;

namespace Registration.Tests
{
    [Collection("host")]
    public class StartTests
    {
        [Theory]
        [InlineData("consumer.json", "UploadVersionRetry", "DeviceAssetService")]
        [InlineData("commercial.json", "KeyExchangeRaised", "OnDeviceDeactivated")]
        public void J1_StartSubscribesTheScheduledJobsEventsAndStopUnsubscribesTheHelpers(string stateFile, string firstEvent, string secondEvent)
        {
            TestHost host = null!;
            // The host is assigned inside the lambda so that everything written to Console.Error
            // during construction, including OnStartPlugin, lands in logs.
            string logs = TestHost.Logs(() => host = new TestHost(stateFile));

            Assert.Contains("Registration Plugin Started.", logs);
            Assert.True(host.Plugin.GetAgentPluginInfo().PluginEnabled);
            Assert.Equal((1, 1), (host.Agent.SubscriberCount(firstEvent), host.Agent.SubscriberCount(secondEvent)));

            host.Plugin.OnStopPlugin();
            Assert.Equal(0, host.Agent.SubscriberCount("KeyExchangeRaised"));
        }

        [Fact]
        public void J1_WithoutCentralDataStoreThePluginDoesNotLoad()
        {
            TestHost host = null!;
            string logs = TestHost.Logs(() => host = new TestHost("consumer.json", agent: _ => new Agent()));

            Assert.Contains("Failed to load Registration Plugin.", logs);
            Assert.False(host.Plugin.GetAgentPluginInfo().PluginEnabled);
        }
    }
}
