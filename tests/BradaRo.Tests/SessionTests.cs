using BradaRo.Services;

namespace BradaRo.Tests;

// Session is static and shared, so every test that reads it lives in this one class (xunit runs
// a class's tests one after another) and starts from a cleared session.
public class SessionTests
{
    public SessionTests() => Session.Clear();

    [Theory]
    [InlineData(null, null, false)]
    [InlineData("bradaro-pro", -1, false)]
    [InlineData("bradaro-pro", 30, true)]
    [InlineData("bradaro-pro", null, true)]
    public void HasLicense_NeedsAProductThatHasNotExpired(string? product, int? expiresInDays, bool expected)
    {
        Session.Product = product;
        Session.LicenseExpiresAt = expiresInDays is { } days ? DateTimeOffset.UtcNow.AddDays(days) : null;

        Assert.Equal(expected, Session.HasLicense);
    }

    [Theory]
    [InlineData("bradaro-booster", null, true, false)]
    [InlineData("bradaro-pro", null, false, true)]
    [InlineData("bradaro-booster", -1, false, false)]
    public void Plan_BoosterPassIsNotPro_AndAnExpiredPassIsNeither(string product, int? expiresInDays, bool booster, bool pro)
    {
        Session.Product = product;
        Session.LicenseExpiresAt = expiresInDays is { } days ? DateTimeOffset.UtcNow.AddDays(days) : null;

        Assert.Equal(booster, Session.IsBoosterSession);
        Assert.Equal(pro, Session.HasProLicense);
    }

    [Fact]
    public async Task TryRestoreAsync_WithNothingStored_FailsWithoutAReason()
    {
        // Guard: with a saved session present the restore would call the server, which no test may.
        Assert.Null(SessionStore.TryLoad());

        var result = await AutoLoginService.TryRestoreAsync();

        Assert.False(result.Success);
        Assert.Null(result.FailureReason);
        Assert.Null(Session.AccessToken);
    }

    [Fact]
    public async Task CheckForUpdateAsync_WithoutASession_RefusesBeforeAnyRequest()
    {
        var result = await AppUpdateService.CheckForUpdateAsync();

        Assert.False(result.UpdateAvailable);
        Assert.Equal("Not signed in.", result.Error);
    }
}
