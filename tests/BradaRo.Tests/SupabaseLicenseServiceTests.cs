/*
 * Starts a StandInServer on a loopback port and points the license service at it through the
 * BRADARO_SERVER_URL environment variable. It then takes one new account through sign-in, a second
 * sign-in with the wrong password, a token refresh and a licence claim. The variable is reset in
 * finally so that later tests never reach this server.
 */
using BradaRo.LicenseServer;
using BradaRo.Services;

namespace BradaRo.Tests;

public class SupabaseLicenseServiceTests
{
    [Fact]
    public async Task SignInAndRefresh_WorkThroughTheStandIn_WhileEveryLicenceIsRefused()
    {
        // Port 0 lets the operating system pick a free port, so server.Urls gives the real address
        // only after StartAsync.
        await using var server = StandInServer.Build(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        Environment.SetEnvironmentVariable("BRADARO_SERVER_URL", server.Urls.Single());
        try
        {
            // A random address each run makes the first CreateOrSignInAsync call create the
            // account.
            var email = $"{Guid.NewGuid():N}@example.test";
            var signedIn = await SupabaseLicenseService.CreateOrSignInAsync(email, "right password");
            Assert.True(signedIn.Success, signedIn.Error);

            var wrongPassword = await SupabaseLicenseService.CreateOrSignInAsync(email, "wrong password");
            Assert.Equal("This account already exists. Switch to Login instead.", wrongPassword.Error);

            var refreshed = await SupabaseLicenseService.RefreshSessionAsync(signedIn.RefreshToken!);
            Assert.True(refreshed.Success, refreshed.Error);
            // Refresh must rotate tokens: the new refresh token differs, and reusing the old one
            // is refused.
            Assert.NotEqual(signedIn.RefreshToken, refreshed.RefreshToken);
            Assert.False((await SupabaseLicenseService.RefreshSessionAsync(signedIn.RefreshToken!)).Success);

            var licence = await SupabaseLicenseService.ClaimAndActivateAsync(refreshed.AccessToken!, "ANY-KEY-AT-ALL");
            Assert.False(licence.Success);
            // FriendlyLicenseError turns the raw refusal into the message users see.
            Assert.Equal("This license key is invalid.", SupabaseLicenseService.FriendlyLicenseError(licence.Error));
        }
        finally
        {
            Environment.SetEnvironmentVariable("BRADARO_SERVER_URL", null);
        }
    }
}
