/*
 * Runs the consumer plug-in, built from consumer.json, through registration, contacts, version
 * updates, assets, passcodes, reset and agent events. After each step it checks host state,
 * settings, scheduled jobs, event subscriptions, notifications and the fake server. Registered is
 * the shared starting point and is also used by ConsumerRuleTests; it passes the host's own access
 * token together with a filled primary contact. Several tests show that work undoes its own retry:
 * a job scheduled after a failure is removed, and its handler unsubscribed, once the work
 * succeeds.
 */
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Host;

namespace Registration.Tests
{
    /// <summary>The consumer jobs J2 to J16, run through RegistrationManager as the example host starts it.</summary>
    [Collection("host")]
    public class ConsumerJobTests
    {
        /// <summary>
        /// A complete primary contact with phone and shipping address. J2 and J5 read its first
        /// name and city back from the server, so changing it changes what they expect.
        /// </summary>
        private static readonly CustomerContact Ada = new()
        {
            FirstName = "Ada", LastName = "Lovelace", Email = "ada@example.com", PrimaryNumber = "5550100",
            ShippingAddress = new Address { AddressLine1 = "1 Main St", City = "Austin", Country = "US", ZipOrPostalCode = "78701" }
        };

        /// <summary>
        /// Unlike the commercial helper, this one puts the token into the request itself, and it
        /// fails at once if no registration id is returned.
        /// </summary>
        internal static TestHost Registered(Action<HostState>? change = null)
        {
            var host = new TestHost("consumer.json", change);
            Assert.NotEmpty(host.Plugin.RegisterAsync(new RegisterRequest { PrimaryContact = Ada, AccessToken = host.State.AccessToken }).Result.RegistrationId!);
            return host;
        }

        [Fact]
        public async Task J2_RegisterSavesTheRegistrationAndTheServerHoldsTheContacts()
        {
            var host = new TestHost("consumer.json");

            // The secondary contact is sent as well, so the server record can be checked for both
            // contacts.
            var result = await host.Plugin.RegisterAsync(new RegisterRequest
            {
                PrimaryContact = Ada, SecondaryContact = new CustomerContact { FirstName = "Charles", Email = "cb@example.com" }, AccessToken = host.State.AccessToken
            });

            Assert.Equal(result.RegistrationId, host.State.RegistrationDetails!.RegistrationId);
            // The connection string must begin with the hub host name and the device id RTL1234,
            // which is also the key the fake server files the registration under.
            Assert.StartsWith("HostName=hub.torritix.example;DeviceId=RTL1234", host.State.RegistrationDetails.ConnectionString);
            var server = TestHost.ServerRegistration("RTL1234")!;
            Assert.Equal((result.RegistrationId, "Ada", "Charles"), (server.RegistrationId, server.PrimaryContact!.FirstName, server.SecondaryContact!.FirstName));
        }

        [Fact]
        public async Task J3_AnonymousRegistrationRegistersWithTheAnonymousContact()
        {
            var host = new TestHost("consumer.json");

            Assert.True(await host.Plugin.DoAnonymousRegistrationAsync(false));

            Assert.True(host.State.RegistrationDetails!.IsAnonymousRegistration);
            // The anonymous registration reaches the server with Anonymous as the primary
            // contact's first name.
            Assert.Equal("Anonymous", TestHost.ServerRegistration("RTL1234")!.PrimaryContact!.FirstName);
        }

        [Fact]
        public async Task J4_PendingRegistrationRegistersForBootstrapElseAnonymously()
        {
            // With BootstrapRegistrationInProgress set, the pending registration is a real one
            // whose server contact has no first name. Without the flag, the second host falls back
            // to anonymous registration.
            var bootstrap = new TestHost("consumer.json", s => s.DeploymentDetails["BootstrapRegistrationInProgress"] = "true");
            await bootstrap.Plugin.PerformPendingRegistrationAsync();
            Assert.False(bootstrap.State.RegistrationDetails!.IsAnonymousRegistration);
            Assert.Null(TestHost.ServerRegistration("RTL1234")!.PrimaryContact!.FirstName);

            var plain = new TestHost("consumer.json");
            await plain.Plugin.PerformPendingRegistrationAsync();
            Assert.True(plain.State.RegistrationDetails!.IsAnonymousRegistration);
        }

        [Fact]
        public async Task J5_GetContactsReadsThemFromTheServerWithTheShippingAddress()
        {
            var host = Registered();

            // The contact comes back with the registration id as its Id and with its shipping
            // address.
            var contacts = await host.Plugin.GetContactsAsync(host.State.AccessToken!);

            var primary = Assert.Single(contacts);
            Assert.Equal((host.State.RegistrationDetails!.RegistrationId, EContactType.primary, "Ada", "Austin"), (primary.Id, primary.ContactType, primary.FirstName, primary.ShippingAddress!.City));
        }

        [Fact]
        public async Task J6_UpdateContactsUpdatesTheLiveRegistration()
        {
            var host = Registered();
            string id = host.State.RegistrationDetails!.RegistrationId!;

            // The live registration keeps its id when contacts change, and the server then holds
            // the new primary contact.
            var result = await host.Plugin.UpdateContactsAsync(new Customer { PrimaryContact = new CustomerContact { FirstName = "Grace", Email = "grace@example.com" } }, host.State.AccessToken!);

            Assert.Equal((id, true), (result.RegistrationId, host.State.RegistrationDetails!.IsSuccess));
            Assert.Equal("Grace", TestHost.ServerRegistration("RTL1234")!.PrimaryContact!.FirstName);
            // A null customer returns a response with no registration id rather than throwing.
            Assert.Null((await host.Plugin.UpdateContactsAsync(null!, host.State.AccessToken!)).RegistrationId);
        }

        [Fact]
        public async Task J7_DeregisterDeletesTheRegistrationHereAndOnTheServer()
        {
            var host = Registered();

            Assert.True(await host.Plugin.DeRegisterAsync(host.State.AccessToken!));

            // Deregistration clears registration, contacts and token together. A second call with
            // no token returns false.
            Assert.Equal((null, null, null), (host.State.RegistrationDetails, host.State.Contacts, host.State.AccessToken));
            Assert.Null(TestHost.ServerRegistration("RTL1234"));
            Assert.False(await host.Plugin.DeRegisterAsync(null!));
        }

        [Fact]
        public async Task J8_UpdateVersionMarksTheUploadDoneAndRemovesTheRetryJob()
        {
            // Registration has already scheduled UploadVersionRetry; a successful update removes
            // it.
            var host = Registered();
            Assert.True(host.HasJob("UploadVersionRetry"));

            await host.Plugin.UpdateVersionAsync();

            Assert.Equal("true", host.AppSetting("ClientUploadVersionStaus"));
            Assert.False(host.HasJob("UploadVersionRetry"));
        }

        [Fact]
        public async Task J9_AssetDetailsOfAnUnregisteredRetailTagScheduleTheOutOfBoxNotifications()
        {
            var host = new TestHost("consumer.json");
            // Anonymous registration comes first. The asset lookup then sees the retail tag,
            // schedules both out-of-box notification jobs with one handler each, and records
            // OOBEFirstNotificationTime.
            await host.Plugin.DoAnonymousRegistrationAsync(false);

            var assets = await host.Plugin.GetAssetDeviceDetailsAsync();

            Assert.Equal("Inspiron", Assert.Single(assets).ProductLOB);
            Assert.True(host.State.AssetDetails!.RetailInfo!.RetailTag);
            Assert.True(host.HasJob("NotificationTriggerOOBE1hr") && host.HasJob("NotificationTriggerOOBEweekly"));
            Assert.Equal((1, 1), (host.Agent.SubscriberCount("NotificationTriggerOOBE1hr"), host.Agent.SubscriberCount("NotificationTriggerOOBEweekly")));
            Assert.NotNull(host.AppSetting("OOBEFirstNotificationTime"));
        }

        [Fact]
        public async Task J10_PasscodeOfARegisteredDeviceIsSaved()
        {
            var host = Registered();

            var details = await host.Plugin.GetTorritixConnectPasscodeAsync(host.State.AccessToken!);

            Assert.Matches("^[0-9]{6}$", details.Passcode);
            Assert.Equal((details.Passcode, true), (host.State.TorritixConnectDetails!.Passcode, host.State.TorritixConnectDetails.TorritixConnectStatus));
            // UNREG10 has no registration on the server, so no passcode comes back.
            var unregistered = new TestHost("consumer.json", s => s.DeviceDetails.ServiceTag = "UNREG10");
            Assert.Null(await unregistered.Plugin.GetTorritixConnectPasscodeAsync(unregistered.State.AccessToken!));
        }

        [Fact]
        public async Task J11_ResetDeletesTheDetailsAndRegistersAnonymously()
        {
            // Shipping details are set beforehand so the reset can be seen clearing them.
            var host = Registered(s => s.ShippingDetails = new ShippingDetailsDto());
            string id = host.State.RegistrationDetails!.RegistrationId!;

            await host.Plugin.ResetRegistrationDetailsAsync();

            Assert.Equal((null, null, null), (host.State.Contacts, host.State.AccessToken, host.State.ShippingDetails));
            Assert.True(host.State.RegistrationDetails!.IsAnonymousRegistration);
            // The anonymous registration made by the reset gets a new id.
            Assert.NotEqual(id, host.State.RegistrationDetails.RegistrationId);
        }

        [Fact]
        public async Task J12_RegistrationRetryEventRegistersAndStopsTheRetries()
        {
            var host = new TestHost("consumer.json");
            // A request with no primary contact fails and schedules RegistrationRetry. The retry
            // event then registers, drops its job and removes both its own handler and the
            // TPM-success handler.
            await host.Plugin.RegisterAsync(new RegisterRequest());
            Assert.True(host.HasJob("RegistrationRetry"));

            host.Agent.RaiseEvent("RegistrationRetry");

            Assert.NotEmpty(host.State.RegistrationDetails!.RegistrationId!);
            Assert.False(host.HasJob("RegistrationRetry"));
            Assert.Equal((0, 0), (host.Agent.SubscriberCount("RegistrationRetry"), host.Agent.SubscriberCount("TpmDeviceRegistrationSuccess")));
        }

        [Fact]
        public void J13_UploadVersionRetryEventCountsAndUpdatesTheVersion()
        {
            // The count starts at 2, so one retry raises it to 3, and the version update succeeds
            // on that attempt.
            var host = Registered(s => s.AppSettings["UploadVersionRetryCount"] = "2");

            host.Agent.RaiseEvent("UploadVersionRetry");

            Assert.Equal(("3", "true"), (host.AppSetting("UploadVersionRetryCount"), host.AppSetting("ClientUploadVersionStaus")));
        }

        [Fact]
        public async Task J14_OutOfBoxEventsNotifyUntilTheRetailTagIsRegistered()
        {
            var host = new TestHost("consumer.json");
            await host.Plugin.DoAnonymousRegistrationAsync(false);
            await host.Plugin.GetAssetDeviceDetailsAsync();

            host.Agent.RaiseEvent("NotificationTriggerOOBE1hr");
            // While the retail tag is not registered, the 1-hour event processes the WACOOBE
            // notification.
            Assert.Equal(["WACOOBE"], host.Notifications.Processed);

            // Once the tag is registered, the weekly event deletes the notification and removes
            // its own job instead of notifying.
            host.State.AssetDetails!.RetailInfo!.RetailTagRegistration = true;
            host.Agent.RaiseEvent("NotificationTriggerOOBEweekly");
            Assert.Contains("WACOOBE", host.Notifications.Deleted);
            Assert.False(host.HasJob("NotificationTriggerOOBEweekly"));
        }

        [Fact]
        public void J15_DeviceAssetEventSavesTheAssetDetails()
        {
            var host = new TestHost("consumer.json");

            // The event alone, without any registration, fetches and saves the asset details.
            host.Agent.RaiseEvent("DeviceAssetService");

            Assert.Equal("Inspiron 16 5640", host.State.AssetDetails!.ProductLineDescription);
        }

        [Fact]
        public async Task J16_TpmRegistrationSuccessEventRunsThePendingRegistrationOnce()
        {
            var host = new TestHost("consumer.json");
            // An empty request fails and leaves exactly one TPM-success handler. The event then
            // runs the pending registration, which is anonymous without the bootstrap flag, and
            // removes that handler, so the registration runs once.
            await host.Plugin.RegisterAsync(new RegisterRequest());
            Assert.Equal(1, host.Agent.SubscriberCount("TpmDeviceRegistrationSuccess"));

            host.Agent.RaiseEvent("TpmDeviceRegistrationSuccess");

            Assert.True(host.State.RegistrationDetails!.IsAnonymousRegistration);
            Assert.Equal(0, host.Agent.SubscriberCount("TpmDeviceRegistrationSuccess"));
        }
    }
}
