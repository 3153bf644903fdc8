/*
 * Runs the licensing library against the local licence server shared by the "licence server"
 * collection, covering lease checks, the claim rules on stored lease proofs, sign-in and sign-out
 * with the application list cache, trials, and error and feedback reports. The constructor points
 * the library back at the server and signs out before each test, so every test starts with nobody
 * signed in, even after an earlier test switched to the closed port. Leases are planted directly
 * in product settings as JSON under "/{uuid}/Lease", which is where CheckLicense reads them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Brimeto.AuthAPI;
using Brimeto.AuthAPI.View;
using Jose;
using Newtonsoft.Json;
using Xunit;

namespace Security.Tests
{
    [Collection("licence server")]
    public class LicensingTests
    {
        /// <summary>
        /// OtherApp 1.0.0 is the second product the server is started with; the tests below expect
        /// its licence to be refused.
        /// </summary>
        private const string OtherAppUuid = "0a1b2c3d-0000-4000-8000-000000000001";
        private readonly LicenceServer server;

        public LicensingTests(LicenceServer server)
        {
            this.server = server;
            // The library's host is a process-wide environment variable, so a test that switched
            // to the closed port would otherwise leak into the next one.
            server.Use();
            SignOut();
        }

        /// <summary>
        /// The lease manager comes from the ribbon command itself, so it carries this build's
        /// version rather than the 2.0.0 the server publishes.
        /// </summary>
        private static LeaseManager DynaOne() => new Brimeto.Ribbon.DynaOne.Command().GetAppInfo();
        private static string StoredLease(string uuid) => UserStatus.LicensingProduct.GetProductSetting($"/{uuid}/Lease");
        private static void StoreLease(string uuid, object lease) => UserStatus.LicensingProduct.SetProductSetting($"/{uuid}/Lease", JsonConvert.SerializeObject(lease));

        private static void SignOut()
        {
            UserStatus.Status.SignOutCommand.Execute(null);
            // Sign-out finishes in the background, so the helper waits until the status is no
            // longer busy and no person is left.
            WaitFor(() => !UserStatus.Status.IsBusy && UserStatus.Status.Person == null);
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls at most 300 times 50 ms, about 15 seconds, then asserts once more so a timeout
            // fails the test instead of letting it go on.
            for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }

        private static LoginFlowModel Login(string token)
        {
            var flow = new LoginFlowModel { Email = LicenceServer.Email, Token = token };
            // Verification runs in the background; IsEnabled coming back true marks its end, and
            // callers then read Status and Token from the returned flow.
            flow.VerifyTokenCommand.Execute(null);
            WaitFor(() => flow.IsEnabled);
            return flow;
        }

        [Fact]
        public async Task RefusedLicenceIsNoAuthAndClearsTheStoredLease()
        {
            LeaseManager other = UserStatus.Status.LeaseManagerFromData("OtherApp", OtherAppUuid, "1.0.0", null, true);
            // A stored lease with status 409 must count as refused and be removed from the
            // settings, not kept.
            StoreLease(OtherAppUuid, new { status = 409 });

            Assert.Equal(LeaseState.NoAuth, await other.CheckLicense());
            Assert.Null(StoredLease(OtherAppUuid));
        }

        [Fact]
        public async Task OlderVersionThanPublishedIsOutdated()
        {
            // No lease is stored and nobody is signed in, yet the published 2.0.0 against this
            // build's older version already decides the state.
            Assert.Equal(LeaseState.Outdated, await DynaOne().CheckLicense());
        }

        [Fact]
        public async Task WithoutServerTheStoredLeaseIsKeptAndCheckedAgain()
        {
            LicenceServer.UseNoServer();
            // Unlike the refused case above, a 409 lease is kept when no server answers, and the
            // version check still gives Outdated.
            StoreLease(LicenceServer.DynaOneUuid, new { status = 409 });
            Assert.Equal(LeaseState.Outdated, await DynaOne().CheckLicense());
            Assert.NotNull(StoredLease(LicenceServer.DynaOneUuid));

            // A lease whose proof is not signed with the product's key is refused, and still kept.
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                // Issuer and audience are right and only the signing key is wrong: it is made
                // here, not the product's.
                string proof = JWT.Encode(new { iss = WebClient.LicensingHost, aud = LicenceServer.DynaOneUuid }, rsa, JwsAlgorithm.RS512);
                StoreLease(LicenceServer.DynaOneUuid, new { status = 200, lease_proof = proof });
            }
            Assert.Equal(LeaseState.NoAuth, await DynaOne().CheckLicense());
            Assert.Contains("lease_proof", StoredLease(LicenceServer.DynaOneUuid));
            // A stored 403 status is refused as well.
            StoreLease(LicenceServer.DynaOneUuid, new { status = 403 });
            Assert.Equal(LeaseState.NoAuth, await DynaOne().CheckLicense());
        }

        /// <summary>
        /// A product made up for this test, with a key made here: each lease breaks one rule of
        /// CheckLicense (times outside the 90-minute skew, issuer, audience, product uuid).
        /// </summary>
        [Fact]
        public async Task LeaseBreakingAClaimRuleIsNoAuth()
        {
            LicenceServer.UseNoServer();
            // A uuid the server does not know; with the closed port the check can use only the
            // stored lease and the key passed in below.
            const string uuid = "0a1b2c3d-0000-4000-8000-0000000000ff";
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                RSAParameters p = rsa.ExportParameters(false);
                // The public half of the key made here, as a JWK with base64url modulus and
                // exponent, so every proof signed below has a valid signature and only its claims
                // decide.
                string jwk = JsonConvert.SerializeObject(new { kty = "RSA", n = Base64Url.Encode(p.Modulus), e = Base64Url.Encode(p.Exponent) });
                LeaseManager test = UserStatus.Status.LeaseManagerFromData("TestProduct", uuid, "1.0.0", jwk, true);
                // Times are in seconds, which is why the minute offsets below are multiplied by
                // 60.
                double now = Brimeto.Utils.DateHelper.CurrentTimestamp();
                Func<double, double, double, string, string, string, object> claims = (exp, iat, nbf, iss, aud, product) =>
                    new { exp, iat, nbf, iss, aud, product = new { uuid = product }, client = new { name = "C" } };
                // One broken rule per row: expired 91 minutes ago (5460 s, past the 5400 s skew),
                // issued 91 minutes ahead, not valid for another 91 minutes, wrong issuer,
                // OtherApp as audience, OtherApp as product uuid.
                var leases = new[]
                {
                    claims(now - 91 * 60, now - 7200, now - 7200, WebClient.LicensingHost, uuid, uuid),
                    claims(now + 3600, now + 91 * 60, now - 60, WebClient.LicensingHost, uuid, uuid),
                    claims(now + 3600, now - 60, now + 91 * 60, WebClient.LicensingHost, uuid, uuid),
                    claims(now + 3600, now - 60, now - 60, "elsewhere.example", uuid, uuid),
                    claims(now + 3600, now - 60, now - 60, WebClient.LicensingHost, OtherAppUuid, uuid),
                    claims(now + 3600, now - 60, now - 60, WebClient.LicensingHost, uuid, OtherAppUuid),
                };
                foreach (object payload in leases)
                {
                    // Each payload overwrites the previous lease, so each check sees only one
                    // broken rule.
                    StoreLease(uuid, new { status = 200, lease_proof = JWT.Encode(payload, rsa, JwsAlgorithm.RS512) });
                    Assert.Equal(LeaseState.NoAuth, await test.CheckLicense());
                }
            }
        }

        [Fact]
        public async Task LoginLogoutAndTheAppListCache()
        {
            // A wrong token is refused: the flow goes back to the token step, nobody is signed in.
            LoginFlowModel refused = Login("000000");
            Assert.Equal(LoginFlowState.Token, refused.Status);
            Assert.Equal("000000", refused.Token);
            Assert.Null(UserStatus.Status.Person);
            // A token that cannot be one is refused before asking, with the library's message.
            Assert.Equal(Texts.InvalidToken, new TokenValidationRule().Validate("42 42", null).ErrorContent);

            // An address the server knows no user for gets no token: the flow goes back to the email step.
            var unknown = new LoginFlowModel { Email = "nobody@127.0.0.1", Status = LoginFlowState.Email };
            unknown.GetTokenCommand.Execute(null);
            // Asking for a token also runs in the background; IsEnabled returning marks its end.
            WaitFor(() => unknown.IsEnabled);
            Assert.Equal(LoginFlowState.Email, unknown.Status);

            // With the right token the flow finishes, clears the token, signs the user in, lists
            // both apps by name and writes them to the AppListCache setting.
            LoginFlowModel flow = Login(LicenceServer.Token);
            Assert.Equal(LoginFlowState.Finished, flow.Status);
            Assert.Equal("", flow.Token);
            Assert.Equal(LicenceServer.Email, UserStatus.Status.Person.Email);
            Assert.Equal(new[] { "DynaOne", "OtherApp" }, UserStatus.Status.SortedApplications.Select(a => a.Name));
            Assert.Contains("OtherApp", UserStatus.LicensingProduct.GetProductSetting("AppListCache"));
            // Signed in, the licence is still refused.
            Assert.Equal(LeaseState.NoAuth, await UserStatus.Status.LeaseManagerFromData("OtherApp", OtherAppUuid, "1.0.0").CheckLicense());

            // Without a server the listing comes from the cache.
            LicenceServer.UseNoServer();
            // Update with no server answering falls back to the cache: ReadFromRegistry turns true
            // and the same person stays signed in.
            await UserStatus.Status.Update();
            Assert.True(UserStatus.Status.ReadFromRegistry);
            Assert.Equal(LicenceServer.Email, UserStatus.Status.Person.Email);

            // The server is restored before signing out, so sign-out runs against a listening
            // server.
            server.Use();
            SignOut();
            Assert.Null(UserStatus.Cookie);
            // Signing out leaves the cross-process cookie lock free for others.
            Assert.True(await Task.Run(() => { using (Mutex m = UserStatus.GetGlobalCookieLock()) { m?.ReleaseMutex(); return m != null; } }));
            // Signing out removes the user's address from the cached app list.
            Assert.DoesNotContain(LicenceServer.Email, UserStatus.LicensingProduct.GetProductSetting("AppListCache"));
        }

        [Fact]
        public async Task TrialIsRefusedAndTheDialogStaysUsable()
        {
            Login(LicenceServer.Token);
            // OtherApp is offered a trial; the singleton trial model is aimed at it before the
            // command runs.
            CMLApplication app = UserStatus.Status.AppFromUUID(OtherAppUuid);
            Assert.True(app.IsTrialAvailable);
            TrialFlowModel.Model.Application = app;

            TrialFlowModel.Model.StartTrialCommand.Execute(null);
            // Waiting for both the dialog's IsEnabled and the status's IsBusy is what checks that
            // the refused trial leaves the dialog usable.
            WaitFor(() => TrialFlowModel.Model.IsEnabled && !UserStatus.Status.IsBusy);

            // Asking for the trial directly is refused too, and the licence stays NoAuth.
            Assert.False(await UserStatus.Status.UseTrialForApp(app));
            Assert.Equal(LeaseState.NoAuth, await UserStatus.Status.LeaseManagerFromUUID(OtherAppUuid, "OtherApp").CheckLicense());
        }

        [Fact]
        public void ReportHoldsTheUserWordsAndTheExceptionChain()
        {
            var error = new InvalidOperationException("outer", new FormatException("inner cause"));
            // Nobody is signed in and Email is empty, so the text names AnonymousUser and the flow
            // starts at the login step.
            var report = new ReporterModel { Exception = error, Email = "", UserMessage = "It stopped.", WindowTitle = "Error Report: DynaOne" };

            string text = report.ToString();

            Assert.Contains("AnonymousUser said", text);
            Assert.Contains("It stopped.", text);
            Assert.Contains("outer", text);
            Assert.Contains("inner cause", text);
            Assert.True(report.IsException);
            Assert.Equal(ReportFlowState.Step1Login, report.Status);
            // Closing an error report sends it.
            report.DialogClosing(null, EventArgs.Empty);
            // Sending ends at the thank-you step; by then the server has appended the report to
            // its reports file.
            WaitFor(() => report.Status == ReportFlowState.Step3ThankYou);
            Assert.Contains("=== Report: Error Report: DynaOne", server.Reports);
            Assert.Contains("inner cause", server.Reports);
        }

        [Fact]
        public void FeedbackOfASignedInUserReachesTheServer()
        {
            Login(LicenceServer.Token);
            // Signed in, the report skips the login step and starts at the message step.
            var report = new ReporterModel { WindowTitle = "Feedback Report: DynaOne", UserMessage = "Please add a filter." };
            Assert.Equal(ReportFlowState.Step2Message, report.Status);
            bool ended = false;
            // FlowEnding is the signal that sending has finished.
            report.FlowEnding += (s, e) => ended = true;

            report.SendReportCommand.Execute(null);
            WaitFor(() => ended);

            Assert.Equal(ReportFlowState.Step3ThankYou, report.Status);
            Assert.Contains("=== Report: Feedback Report: DynaOne", server.Reports);
            // The sent text puts the signed-in address, " said", a newline and the user's words
            // together in that order.
            Assert.Contains(LicenceServer.Email + " said" + Environment.NewLine + "Please add a filter.", server.Reports);
        }
    }
}
