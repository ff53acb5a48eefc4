/*
 * Fetches and caches an app-only bearer token for Exchange Online through MSAL with a client ID
 * and secret. The token is reused until it expires or the caller forces a refresh. A lock around
 * the cache makes concurrent callers wait for one fetch instead of each starting their own.
 */
using Aspose.Email.Clients;

using Microsoft.Identity.Client;

using System;
using System.Security;

namespace LantaNix;

/// <summary>
/// Token provider using the OAuth 2.0 Client Credentials Grant flow.
/// See: https://learn.microsoft.com/en-us/azure/active-directory/develop/v2-oauth2-client-creds-grant-flow
/// </summary>
public class AzureClientCredsTokenProvider : ITokenProvider
{
    /// <summary>
    /// Guards reads and writes of token, so only one thread can check or replace it at a time.
    /// </summary>
    private readonly object tokenSyncObj = new();
    private OAuthToken? token;
    private readonly string tenant;
    private readonly string clientId;
    private readonly string clientSecret; // Not really a SecureString since we need to pass it to MSAL
    private const string uriFormat = "https://login.microsoftonline.com/{0}/oauth2/v2.0/token";

    public AzureClientCredsTokenProvider(string tenant, string clientId, string clientSecret)
    {
        this.tenant = tenant;
        this.clientId = clientId;
        this.clientSecret = clientSecret;
    }

    /// <summary>
    /// Gets or refreshes an access token.
    /// </summary>
    public virtual OAuthToken GetAccessToken(bool ignoreExistingToken)
    {
        lock (tokenSyncObj)
        {
            // A cached token is reused only while it is unexpired and the caller has not forced a
            // refresh.
            if (this.token != null && !this.token.Expired && !ignoreExistingToken)
            {
                return this.token;
            }

            // The cache is cleared first, so a failed fetch leaves it empty and the next call
            // retries.
            this.token = null;
            var authorityUrl = String.Format(uriFormat, this.tenant);

            IConfidentialClientApplication app = ConfidentialClientApplicationBuilder.Create(this.clientId)
                .WithClientSecret(this.clientSecret)
                .WithAuthority(new Uri(authorityUrl))
                .Build();

            // The ".default" scope asks for whatever application permissions the app has been
            // granted for Exchange Online.
            var scopes = new[] { "https://outlook.office365.com/.default" };
            AuthenticationResult? authResult = null;
            try
            {
                // Blocks on the async call while the lock is held, so other callers wait until
                // this fetch finishes.
                authResult = app.AcquireTokenForClient(scopes).ExecuteAsync().Result;
                // DateTime taken from the offset value has Unspecified kind, which ToLocalTime
                // treats as UTC before converting to local time.
                this.token = new OAuthToken(authResult.AccessToken, TokenType.Bearer, authResult.ExpiresOn.DateTime.ToLocalTime());
            }
            catch (MsalServiceException ex) when (ex.Message.Contains("AADSTS70011")) // Having issues acquiring token, something is off with the scope and permissions setup in Entra ID
            {
                throw;
            }

            return this.token;
        }
    }

    /// <summary>
    /// Gets the access token, reusing a valid cached one.
    /// </summary>
    public OAuthToken GetAccessToken()
    {
        // Reuses a valid cached token rather than forcing a refresh.
        return GetAccessToken(false);
    }

    public virtual void Dispose()
    {
        // Nothing to dispose - token is managed by MSAL
    }
}
