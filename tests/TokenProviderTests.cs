// The three token providers against the sign-in part of the cloud stand-in.
namespace LantaNix.Mail.Tests;

[Collection("cloud")]
public class TokenProviderTests(CloudFixture cloud)
{
    [Fact]
    public void ClientCredsProviderGetsAnExchangeToken()
    {
        // No scopes are passed, yet the token must carry the Exchange Online default scope.
        using var provider = new AzureClientCredsTokenProvider(CloudFixture.Tenant, "mail-app", "app-secret");

        Assert.Equal("https://outlook.office365.com/.default", cloud.Cloud.ScopeOf(provider.GetAccessToken().Token));
    }

    [Fact]
    public void ScopedProviderSendsItsScopesAndCachesUntilForced()
    {
        using var provider = new AzureTokenProvider(CloudFixture.Tenant, "mail-app", "app-secret", ["api://orders/.default"]);

        var token = provider.GetAccessToken();
        Assert.Equal("api://orders/.default", cloud.Cloud.ScopeOf(token.Token));
        // The second call returns the very same object from the cache.
        Assert.Same(token, provider.GetAccessToken());
        // Passing true skips the cache, and the fresh request yields a different token string.
        Assert.NotEqual(token.Token, provider.GetAccessToken(true).Token);
    }

    [Fact]
    public void PasswordProviderGetsAUserTokenOrTheSignInError()
    {
        // The password sign-in succeeds here with an empty client secret, and the token carries
        // the requested scope.
        using var provider = new AzureROPCTokenProvider(CloudFixture.Tenant, "mail-app", "", "alice@contoso.test", "Secret1", ["EWS.AccessAsUser.All"]);
        Assert.Equal("EWS.AccessAsUser.All", cloud.Cloud.ScopeOf(provider.GetAccessToken().Token));

        using var wrong = new AzureROPCTokenProvider(CloudFixture.Tenant, "mail-app", "app-secret", "alice@contoso.test", "wrong", ["EWS.AccessAsUser.All"]);
        // A wrong password makes the provider throw. The message starts with the error code, then
        // " - ", then the AADSTS description.
        Assert.StartsWith("invalid_grant - AADSTS50126:", Assert.Throws<Exception>(() => wrong.GetAccessToken()).Message);
    }
}
