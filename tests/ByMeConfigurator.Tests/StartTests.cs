/*
 * UI tests of start-up and sign-in against the test cloud. One test signs in as "installer", waits
 * for each cloud plant to be listed and for one push token, then logs out and checks what logout
 * clears. Another stops the cloud so sign-in fails and the retry dialog appears, then restarts it
 * and retries. The last checks that a kept sign-in skips the sign-in page on the next start.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Android.App;
using ByMeConfigurator.Common.Service;
using ByMeConfigurator.Droid;
using Cloud;
using Xamarin.Auth;
using Xunit;

namespace ByMeConfigurator.Tests
{
    [Collection("Loopback gateways")]
    public class StartTests : AppTest
    {
        [Fact]
        public async Task SignInShowsTheCloudsPlantsAndLogoutReturnsToSignIn()
        {
            Start();

            var installer = Cloud.Store.Users.Single(u => u.Username == "installer");
            foreach (var plant in installer.Plants)
            {
                // Plant display names appear quoted in the Screen text, so the quotes stop a
                // partial match.
                WaitForText("\"" + CloudStore.Str(Cloud.Store.Plant(plant), "plantdisplayname") + "\"");
            }
            // The user is kept from before logout, so its refresh token and stored plants can
            // still be checked afterwards.
            var user = AuthenticationManager.User;
            WaitFor(() => installer.PushTokens.Count == 1);

            Tap("logoutImageButton");
            DialogButton(GetString(Resource.String.yesLogoutMB));
            WaitFor(() => Activity is WebAuthenticatorActivity);

            Assert.Empty(installer.PushTokens);
            Assert.Empty(((ByMeApplication)DeviceHost.Application).PlantRepository.GetPlants(user));
            // Posts a refresh_token grant straight to the cloud's OpenID Connect token endpoint. A
            // 400 answer means logout revoked the token.
            var refresh = await new HttpClient().PostAsync(Cloud.Url + "/auth/realms/cloudusers/protocol/openid-connect/token",
                new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = user.RefreshToken }));
            Assert.Equal(400, (int)refresh.StatusCode);
        }

        [Fact]
        public async Task SignInServerDownShowsTheRetryDialog()
        {
            // The cloud is stopped before Start, so the first sign-in attempt fails.
            await StopCloudAsync();
            Start(signIn: false);
            WaitForText(GetString(Resource.String.AuthenticationMessageRetry));

            // The cloud comes back before the retry is tapped, so the retry reaches the sign-in
            // page.
            await StartCloudAsync();
            DialogButton(GetString(Resource.String.AuthenticationMessageRetryAction));
            WaitFor(() => Activity is WebAuthenticatorActivity);
        }

        [Fact]
        public void KeptSignInSkipsTheSignInPageAtTheNextStart()
        {
            Start(keepLogged: true);
            // The second start passes signIn: false, so the plant list can only appear through the
            // sign-in kept by the first start.
            Start(signIn: false);
            WaitForPlantList();
        }
    }
}
