/*
 * Checks the failure paths and branches behind the consumer jobs. These cover which mistakes stop
 * a registration and schedule its retry, and how features switch retries and notifications off.
 * They also cover how an existing or server-unknown registration changes anonymous registration,
 * contact updates and version updates, and where the version and asset retry counts stop. The
 * untrusted-domain case writes to the static RegistrationDependencyResolver.Configuration and
 * restores it in a finally block; without that, the changed URL would carry into later tests.
 */
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Host;
using Torritix.SupportAssist.Client.Plugin.Registration;

namespace Registration.Tests
{
    /// <summary>The rules, branches and error paths that the consumer jobs rest on.</summary>
    [Collection("host")]
    public class ConsumerRuleTests
    {
        // https://registration.elsewhere.example/registration, encrypted as endPoints.json's URLs are.
        private const string UntrustedUrl = "Dgf7tOSOyMkehV0FoXhcIIvYlrab+LEpTuTdwc9sd32+uUd6gENmw4ND7ajy992zWH9zqnVwc1rDnXUsG1BiYomZnRG8uoZzzEtydo4lqb0=";

        [Theory]
        [InlineData("no primary contact", "Primary Contact is not available for registration.")]
        [InlineData("empty service tag", "ServiceTag is Empty while Registering to server")]
        [InlineData("privacy off", "Privacy setting is FALSE for registration.")]
        [InlineData("untrusted domain", "Invalid Domain for registration.")]
        public void RegistrationMistakesEndInTheirMessageAndScheduleTheRetry(string mistake, string message)
        {
            // Saved so the finally block can restore it whatever the outcome.
            string original = RegistrationDependencyResolver.Configuration["RegistrationRestUrl"]!;
            try
            {
                if (mistake == "untrusted domain")
                    RegistrationDependencyResolver.Configuration["RegistrationRestUrl"] = UntrustedUrl;
                var host = new TestHost("consumer.json", s =>
                {
                    s.DeviceDetails.ServiceTag = mistake == "empty service tag" ? "" : s.DeviceDetails.ServiceTag;
                    s.AppSettings["PrivacySetting"] = mistake == "privacy off" ? "false" : "true";
                });
                // Assigned inside the Logs lambda, so it is declared first and marked non-null.
                RegisterResponse result = null!;

                string logs = TestHost.Logs(() => result = host.Plugin.RegisterAsync(new RegisterRequest { PrimaryContact = mistake == "no primary contact" ? null : new CustomerContact() }).Result);

                Assert.Contains(message, logs);
                Assert.True(string.IsNullOrEmpty(result.RegistrationId));
                Assert.Null(host.State.RegistrationDetails);
                Assert.True(host.HasJob("RegistrationRetry"));
                Assert.Equal(1, host.Agent.SubscriberCount("RegistrationRetry"));
            }
            finally
            {
                RegistrationDependencyResolver.Configuration["RegistrationRestUrl"] = original;
            }
        }

        [Fact]
        public async Task FailedRegistrationWithoutTheRetryFeatureSchedulesNothing()
        {
            // With DeviceRegistrationRetry off, the same failing request as in J12 schedules no
            // job and subscribes no handler.
            var host = new TestHost("consumer.json", s => s.Features[EFeatureName.DeviceRegistrationRetry] = false);

            await host.Plugin.RegisterAsync(new RegisterRequest());

            Assert.False(host.HasJob("RegistrationRetry"));
            Assert.Equal(0, host.Agent.SubscriberCount("RegistrationRetry"));
        }

        [Fact]
        public async Task AnonymousRegistrationFollowsTheFeatureAndAnExistingRegistration()
        {
            // With the feature off the call returns false and registers nothing. With a stored
            // registration it returns true and keeps the stored id instead of making a new one.
            var off = new TestHost("consumer.json", s => s.Features[EFeatureName.AnonymousRegistrationSupported] = false);
            Assert.False(await off.Plugin.DoAnonymousRegistrationAsync(false));
            Assert.Null(off.State.RegistrationDetails);

            var registered = new TestHost("consumer.json", s => s.RegistrationDetails = new RegisterResponse { RegistrationId = "kept-id" });
            Assert.True(await registered.Plugin.DoAnonymousRegistrationAsync(false));
            Assert.Equal("kept-id", registered.State.RegistrationDetails!.RegistrationId);
        }

        [Fact]
        public async Task UpdateContactsFromAnonymousToActualMakesANewRegistration()
        {
            var host = new TestHost("consumer.json");
            await host.Plugin.DoAnonymousRegistrationAsync(false);
            string anonymousId = host.State.RegistrationDetails!.RegistrationId!;

            // Adding real contacts to an anonymous registration makes a new, non-anonymous
            // registration, and the server holds the new id.
            var result = await host.Plugin.UpdateContactsAsync(new Customer { PrimaryContact = new CustomerContact { FirstName = "Grace" } }, host.State.AccessToken!);

            Assert.NotEqual(anonymousId, result.RegistrationId);
            Assert.False(host.State.RegistrationDetails!.IsAnonymousRegistration);
            Assert.Equal((result.RegistrationId, "Grace"), (TestHost.ServerRegistration("RTL1234")!.RegistrationId, TestHost.ServerRegistration("RTL1234")!.PrimaryContact!.FirstName));
        }

        [Fact]
        public async Task UpdateContactsOfARegistrationTheServerDoesNotKnowDeregistersAndRegistersAnonymously()
        {
            // unknown-id is not on the server, so the update clears contacts and token and
            // registers anonymously under a new id.
            var host = new TestHost("consumer.json", s => s.RegistrationDetails = new RegisterResponse { RegistrationId = "unknown-id", ConnectionString = "kept" });

            await host.Plugin.UpdateContactsAsync(new Customer { PrimaryContact = new CustomerContact { FirstName = "Grace" } }, host.State.AccessToken!);

            Assert.Equal((null, null), (host.State.Contacts, host.State.AccessToken));
            Assert.True(host.State.RegistrationDetails!.IsAnonymousRegistration);
            Assert.NotEqual("unknown-id", host.State.RegistrationDetails.RegistrationId);
        }

        [Fact]
        public async Task UpdateVersionOfARegistrationTheServerDoesNotKnowRegistersAnonymouslyAndSchedulesTheRetry()
        {
            var host = new TestHost("consumer.json", s =>
            {
                s.RegistrationDetails = new RegisterResponse { RegistrationId = "unknown-id", ConnectionString = "kept" };
                // The job is removed first, so a retry job found after the call can only come from
                // this update.
                s.ScheduledJobs.Remove("UploadVersionRetry");
            });

            await host.Plugin.UpdateVersionAsync();

            Assert.Equal((null, null), (host.State.Contacts, host.State.AccessToken));
            Assert.True(host.State.RegistrationDetails!.IsAnonymousRegistration);
            Assert.False(string.IsNullOrEmpty(host.State.RegistrationDetails.RegistrationId));
            Assert.True(host.HasJob("UploadVersionRetry"));
            Assert.Equal(1, host.Agent.SubscriberCount("UploadVersionRetry"));
        }

        [Fact]
        public async Task UpdateVersionFailureSchedulesTheRetryAndNoRegistrationSkipsIt()
        {
            // A stored id with an empty service tag makes the update fail: the retry is scheduled
            // and the upload status stays unset.
            var failing = new TestHost("consumer.json", s =>
            {
                s.RegistrationDetails = new RegisterResponse { RegistrationId = "some-id" };
                s.DeviceDetails.ServiceTag = "";
                s.ScheduledJobs.Remove("UploadVersionRetry");
            });
            await failing.Plugin.UpdateVersionAsync();
            Assert.True(failing.HasJob("UploadVersionRetry"));
            Assert.Null(failing.AppSetting("ClientUploadVersionStaus"));

            // With no registration at all, the update only logs that it is skipped.
            var unregistered = new TestHost("consumer.json");
            string logs = TestHost.Logs(() => unregistered.Plugin.UpdateVersionAsync().Wait());
            Assert.Contains("Registration id is Empty. Skipping UpdateVersion call", logs);
        }

        [Fact]
        public void UploadVersionRetryStopsAtFiveAndResetsTheCount()
        {
            // At a count of 5 the event gives up: the count returns to 0, the retry job is removed
            // and no update is marked done. Compare J13, where 2 becomes 3 and the update
            // succeeds.
            var host = ConsumerJobTests.Registered(s => s.AppSettings["UploadVersionRetryCount"] = "5");

            host.Agent.RaiseEvent("UploadVersionRetry");

            Assert.Equal("0", host.AppSetting("UploadVersionRetryCount"));
            Assert.False(host.HasJob("UploadVersionRetry"));
            Assert.Null(host.AppSetting("ClientUploadVersionStaus"));
        }

        [Theory]
        [InlineData(null, "1")]
        [InlineData("5", "5")]
        public async Task AssetsOfAnUnknownTagRetryUpToFiveTimes(string? count, string expected)
        {
            // UNKNOWN9 returns no assets. With no stored count the failure records 1 and schedules
            // DeviceAssetService; with 5 stored the count stays 5 and nothing is scheduled.
            var host = new TestHost("consumer.json", s =>
            {
                s.DeviceDetails.ServiceTag = "UNKNOWN9";
                s.ScheduledJobs.Clear();
                if (count != null)
                    s.AppSettings["GetAssetRetryCount"] = count;
            });

            Assert.Empty(await host.Plugin.GetAssetDeviceDetailsAsync());

            Assert.Equal(expected, host.AppSetting("GetAssetRetryCount"));
            Assert.Equal(count == null, host.HasJob("DeviceAssetService"));
        }

        [Theory]
        [InlineData(EFeatureName.RetailOOBENotification, false)]
        [InlineData(EFeatureName.ConciergePendingUpdate, true)]
        public async Task OutOfBoxNotificationsNeedTheirFeatures(EFeatureName featureOff, bool jobsScheduled)
        {
            // Turning off RetailOOBENotification stops the jobs being scheduled. Turning off
            // ConciergePendingUpdate still schedules them, but in neither case does the event
            // process a notification.
            var host = new TestHost("consumer.json", s => s.Features[featureOff] = false);
            await host.Plugin.DoAnonymousRegistrationAsync(false);
            await host.Plugin.GetAssetDeviceDetailsAsync();
            Assert.Equal(jobsScheduled, host.HasJob("NotificationTriggerOOBE1hr"));

            host.Agent.RaiseEvent("NotificationTriggerOOBE1hr");

            Assert.Empty(host.Notifications.Processed);
        }

        [Fact]
        public async Task OutOfBoxNotificationsAreScheduledOnlyOnce()
        {
            // A stored first-notification time makes the asset lookup schedule no out-of-box jobs
            // again.
            var host = new TestHost("consumer.json", s => s.AppSettings["OOBEFirstNotificationTime"] = "1700000000");
            await host.Plugin.DoAnonymousRegistrationAsync(false);

            await host.Plugin.GetAssetDeviceDetailsAsync();

            Assert.False(host.HasJob("NotificationTriggerOOBE1hr"));
        }
    }
}
