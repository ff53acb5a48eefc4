/*
 * Caches an app-only bearer token from MSAL for any scopes the caller chooses, using a client ID
 * and secret against a tenant in the public cloud. GetAccessToken hands back the cached token
 * until it expires or a refresh is forced. Only then does it call GetNewAccessToken under the
 * lock, so concurrent callers share one fetch.
 */
using Aspose.Email.Clients;

using Microsoft.Identity.Client;


namespace LantaNix;

/// <summary>
/// Token provider using the OAuth 2.0 Client Credentials Grant flow through MSAL, with configurable scopes.
///
/// See: https://learn.microsoft.com/en-us/azure/active-directory/develop/v2-oauth2-client-creds-grant-flow
/// </summary>
public class AzureTokenProvider : ITokenProvider
{
    private readonly object _tokenSyncObj = new();
    private readonly string _tenantId;
    private readonly string _clientId;
    private readonly string _clientSecret; // Not really a SecureString since we need to pass it to MSAL
    /// <summary>
    /// Passed to MSAL unchanged on each fetch; client-credential requests normally use
    /// "&lt;resource&gt;/.default" scopes.
    /// </summary>
    private readonly string[] _scopes;
    private OAuthToken? _token;

    public AzureTokenProvider(string tenant, string clientId, string clientSecret, string[] scopes)
    {
        _tenantId = tenant;
        _clientId = clientId;
        _clientSecret = clientSecret;
        _scopes = scopes;
    }

    /// <summary>
    /// Gets or refreshes an access token for the configured scopes.
    /// </summary>
    public virtual OAuthToken GetAccessToken(bool ignoreExistingToken)
    {
        lock (_tokenSyncObj)
        {
            // Returns the cache only while it is unexpired and the caller has not asked for a
            // refresh.
            if (_token != null && !_token.Expired && !ignoreExistingToken)
            {
                return _token;
            }

            // Assigned only after a successful fetch, so if GetNewAccessToken throws, the previous
            // token stays cached.
            _token = GetNewAccessToken();
            return _token;
        }
    }

    /// <summary>
    /// Gets the access token, reusing a valid cached one.
    /// </summary>
    public OAuthToken GetAccessToken()
    {
        return GetAccessToken(false);
    }

    /// <summary>
    /// Acquires a new OAuth token from Azure AD using MSAL ConfidentialClientApplication.
    /// </summary>
    /// <returns>An OAuthToken containing the access token and expiration time.</returns>
    private OAuthToken GetNewAccessToken()
    {
        // The authority comes from the public cloud instance plus the tenant ID, so no login URL
        // is hard-coded here.
        var app = ConfidentialClientApplicationBuilder.Create(_clientId)
            .WithAuthority(AzureCloudInstance.AzurePublic, _tenantId)
            .WithClientSecret(_clientSecret)
            .Build();

        // Blocks on the async call; any failure surfaces wrapped in an AggregateException from
        // Task.Result.
        var result = app
            .AcquireTokenForClient(_scopes)
            .ExecuteAsync()
            .Result;

        // LocalDateTime converts the offset expiry into local time for the cached token.
        return new OAuthToken(result.AccessToken, TokenType.Bearer, result.ExpiresOn.LocalDateTime);
    }

    public virtual void Dispose()
    {
        // Nothing to dispose - token is managed by MSAL
    }
}
