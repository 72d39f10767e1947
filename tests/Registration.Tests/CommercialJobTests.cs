/*
 * Drives the plug-in through a TestHost built from commercial.json, then checks what the host
 * state, app settings, scheduled jobs, agent subscriptions and the fake server hold after each
 * call or raised agent event. Most tests start from Registered, which registers first and then
 * sets a token, so the later calls have both a registration and a token. J17 and the symmetric-key
 * tests build their own host because they inspect the registration step itself. State is changed
 * either through the callback passed at construction, which runs before the plug-in acts, or by
 * writing to State afterwards.
 */
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Host;
using Torritix.SupportAssist.Client.SecurityHelper;

namespace Registration.Tests
{
    /// <summary>The commercial jobs J17 to J22 (commercial.json, sub-client type MyTorritix), and the rules they rest on.</summary>
    [Collection("host")]
    public class CommercialJobTests
    {
        /// <summary>
        /// Builds a commercial host and applies change before anything runs. It then registers with
        /// an empty primary contact and fails at once if no registration id comes back. The token
        /// is set only after registration, because J17 shows that a successful registration clears
        /// AccessToken.
        /// </summary>
        private static TestHost Registered(Action<HostState>? change = null)
        {
            var host = new TestHost("commercial.json", change);
            Assert.NotEmpty(host.Plugin.RegisterAsync(new RegisterRequest { PrimaryContact = new CustomerContact() }).Result.RegistrationId!);
            host.State.AccessToken = "jwt";
            return host;
        }

        [Fact]
        public async Task J17_RegisterWithANewRsaKeyAndTheSymmetricKey()
        {
            // The token is set before registering so the assertion below can show that
            // registration clears it.
            var host = new TestHost("commercial.json", s => s.AccessToken = "jwt");
            // Read before registering, because a successful registration moves this value to
            // OldSymmetricKey and removes SymmetricKey and GroupName.
            string symmetricKey = host.State.DeploymentDetails["SymmetricKey"];

            var result = await host.Plugin.RegisterAsync(new RegisterRequest { PrimaryContact = new CustomerContact() });

            Assert.Equal(result.RegistrationId, host.State.RegistrationDetails!.RegistrationId);
            // The new RSA pair is stored as XML, so a Modulus element shows that the key was
            // written.
            Assert.Contains("<Modulus>", host.AppSetting("RSANewPairXmlKey"));
            Assert.Equal(symmetricKey, host.State.DeploymentDetails["OldSymmetricKey"]);
            Assert.False(host.State.DeploymentDetails.ContainsKey("SymmetricKey") || host.State.DeploymentDetails.ContainsKey("GroupName"));
            Assert.Equal(("true", null), (host.AppSetting("IsSARegistered"), host.State.AccessToken));
            Assert.True(host.HasJob("CSHalfYearlyIdentityChangeKeyExchangeRequest"));
        }

        [Fact]
        public async Task J18_UpdateVersionPatchesTheRegistrationWithTheToken()
        {
            var host = Registered();

            await host.Plugin.UpdateVersionAsync();

            Assert.True(host.State.RegistrationDetails!.IsSuccess);
            // The stored HostName must be exactly 64 lowercase hexadecimal characters.
            Assert.Matches("^[0-9a-f]{64}$", host.AppSetting("HostName"));
            Assert.Equal("true", host.AppSetting("ClientUploadVersionStaus"));
        }

        [Fact]
        public async Task J19_DeregisterDeletesTheRegistrationHereAndOnTheServer()
        {
            var host = Registered();

            Assert.True(await host.Plugin.DeRegisterAsync(host.State.AccessToken!));

            Assert.Null(host.State.RegistrationDetails);
            // LAT9012 is the service tag the commercial host registers under, so its absence shows
            // the record was also deleted on the server.
            Assert.Null(TestHost.ServerRegistration("LAT9012"));
        }

        [Fact]
        public async Task J20_GetContactsGivesTheContactsTheStoreHolds()
        {
            // No registration and a null token are enough here, because the contact comes from the
            // host's own store.
            var host = new TestHost("commercial.json");

            var contact = Assert.Single(await host.Plugin.GetContactsAsync(null!));

            Assert.Equal((EContactType.primary, "Grace", "it@contoso.example"), (contact.ContactType, contact.FirstName, contact.Email));
        }

        [Fact]
        public async Task J21_PasscodeComesThroughTheSatdPathAndIsSaved()
        {
            var host = Registered();

            var details = await host.Plugin.GetTorritixConnectPasscodeAsync(host.State.AccessToken!);

            Assert.Matches("^[0-9]{6}$", details.Passcode);
            Assert.Equal(details.Passcode, host.State.TorritixConnectDetails!.Passcode);
            // With the token cleared and null passed, the call returns null instead of a passcode.
            host.State.AccessToken = null;
            Assert.Null(await host.Plugin.GetTorritixConnectPasscodeAsync(null!));
        }

        [Fact]
        public void J22_KeyExchangeStoresTheAcknowledgedKeyAndDeactivationUnsubscribes()
        {
            var host = Registered();
            string oldKey = host.AppSetting("RSANewPairXmlKey")!;

            // The handler finishes before RaiseEvent returns, so the asserts can follow at once.
            // On success a new key is stored, no KeyExchange retry job remains and nothing listens
            // for KeyExchange.
            host.Agent.RaiseEvent("KeyExchangeRaised");

            Assert.NotEqual(oldKey, host.AppSetting("RSANewPairXmlKey"));
            Assert.False(host.HasJob("KeyExchange"));
            Assert.Equal(0, host.Agent.SubscriberCount("KeyExchange"));

            // Deactivation removes the handlers of both events, not just its own.
            host.Agent.RaiseEvent("OnDeviceDeactivated");
            Assert.Equal((0, 0), (host.Agent.SubscriberCount("KeyExchangeRaised"), host.Agent.SubscriberCount("OnDeviceDeactivated")));
        }

        [Fact]
        public async Task RegistrationWithoutASymmetricKeySendsNothingAndARefusedOneSavesTheError()
        {
            // With the key removed, registration stops before any request is sent: only the log
            // line appears, and neither details nor an error is stored.
            var missing = new TestHost("commercial.json", s => s.DeploymentDetails.Remove("SymmetricKey"));
            string logs = TestHost.Logs(() => missing.Plugin.RegisterAsync(new RegisterRequest { PrimaryContact = new CustomerContact() }).Wait());
            Assert.Contains("Symmetric Key is not present.", logs);
            Assert.Equal((null, null), (missing.State.RegistrationDetails, missing.State.RegistrationError));

            // A whitespace key is sent and refused, and the test expects error code 4003 to be
            // stored with IsSARegistered written as false.
            var refused = new TestHost("commercial.json", s => s.DeploymentDetails["SymmetricKey"] = " ");
            await refused.Plugin.RegisterAsync(new RegisterRequest { PrimaryContact = new CustomerContact() });
            Assert.Null(refused.State.RegistrationDetails);
            Assert.Equal(("4003", "false"), (refused.State.RegistrationError!.ErrorCode, refused.AppSetting("IsSARegistered")));
        }

        [Fact]
        public void AStoredRsaKeyIsReusedForRegistration()
        {
            string key = AsymmetricValidation.GenerateAndExportKeys(true);

            // The key is stored before registration, so the missing-configuration log line must
            // not appear.
            string logs = TestHost.Logs(() => Registered(s => s.AppSettings["RSANewPairXmlKey"] = key));

            Assert.DoesNotContain("RSA XML Configuration not found.", logs);
        }

        [Fact]
        public void KeyExchangeSignedWithAChangedKeyFailsKeepsTheEventAndRetries()
        {
            var host = Registered();
            string registeredKey = host.AppSetting("RSANewPairXmlKey")!;
            // Swapping the stored key after registration makes the exchange use a key the server
            // did not register.
            string changedKey = AsymmetricValidation.GenerateAndExportKeys(true);
            host.State.AppSettings["RSANewPairXmlKey"] = changedKey;

            host.Agent.RaiseEvent("KeyExchangeRaised");

            // On failure the stored key is kept, a KeyExchange retry job is scheduled and exactly
            // one handler waits for KeyExchange.
            Assert.Equal(changedKey, host.AppSetting("RSANewPairXmlKey"));
            Assert.True(host.HasJob("KeyExchange"));
            Assert.Equal(1, host.Agent.SubscriberCount("KeyExchange"));

            // Putting the registered key back lets the retry event succeed: a new key replaces it
            // and the retry job is removed.
            host.State.AppSettings["RSANewPairXmlKey"] = registeredKey;
            host.Agent.RaiseEvent("KeyExchange");
            Assert.NotEqual(registeredKey, host.AppSetting("RSANewPairXmlKey"));
            Assert.False(host.HasJob("KeyExchange"));
        }

        [Fact]
        public async Task UpdateAndDeregistrationNeedAToken()
        {
            // Jobs are cleared first, so an UploadVersionRetry job found afterwards can only come
            // from the failed update.
            var host = Registered(s => s.ScheduledJobs.Clear());
            host.State.AccessToken = null;

            string logs = TestHost.Logs(() => host.Plugin.UpdateVersionAsync().Wait());
            Assert.Contains("Failed to get a valid JWT.", logs);
            Assert.True(host.HasJob("UploadVersionRetry"));

            // Without a token, deregistration returns false and the server record stays.
            Assert.False(await host.Plugin.DeRegisterAsync(null!));
            Assert.NotNull(TestHost.ServerRegistration("LAT9012"));
        }
    }
}
