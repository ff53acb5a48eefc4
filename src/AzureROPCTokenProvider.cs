/*
 * Gets a user-delegated token by posting the user's name and password straight to the tenant's
 * token endpoint as a form. The result is cached until it expires or a refresh is forced. The
 * request body includes a client secret only when one is configured. A failed response becomes an
 * exception built from the JSON error fields. A successful response is read into a small response
 * class, and its lifetime sets the cached token's local expiry.
 */
using Aspose.Email.Clients;

using Newtonsoft.Json;

using System;
using System.Net.Http;
using System.Text;
using System.Web;

namespace LantaNix;

/// <summary>
/// Token provider using the OAuth 2.0 Resource Owner Password Credentials (ROPC) grant flow.
/// See: https://learn.microsoft.com/en-us/azure/active-directory/develop/v2-oauth-ropc
/// </summary>
public class AzureROPCTokenProvider : ITokenProvider
{
    private const string UriFormat = "https://login.microsoftonline.com/{0}/oauth2/v2.0/token";
    /// <summary>
    /// The client_secret field is appended only when a secret is configured; otherwise the shorter
    /// format below is used.
    /// </summary>
    private const string BodyFormatWithSecret = "client_id={0}&scope={1}&username={2}&password={3}&grant_type={4}&client_secret={5}";
    private const string BodyFormatNoSecret = "client_id={0}&scope={1}&username={2}&password={3}&grant_type={4}";
    private const string GrantType = "password";
    /// <summary>
    /// Static, so one client and its connections are shared by every provider instance.
    /// </summary>
    private static readonly HttpClient HttpClient = new(); // reused HTTP client
    private readonly string _scope;
    private OAuthToken? _token;
    private readonly string _tenant;
    private readonly string _clientId;
    private readonly string _clientSecret; // not a SecureString because it's the value that's submited as application/x-www-form-urlencoded
    private readonly string _userName;
    private readonly string _password; // not a SecureString because it's the value that's submited as application/x-www-form-urlencoded
    private readonly object _tokenSyncObj = new();

    public AzureROPCTokenProvider(string tenant, string clientId, string clientSecret, string userName, string password, string[] scopeAr)
    {
        _tenant = tenant;
        _clientId = clientId;
        _clientSecret = clientSecret;
        _userName = userName;
        _password = password;
        // OAuth expects a space-separated scope list; the space is later URL-encoded to '+' in the
        // body.
        _scope = string.Join(" ", scopeAr);
    }

    public virtual OAuthToken GetAccessToken(bool ignoreExistingToken)
    {
        lock (_tokenSyncObj)
        {
            // A cached token is returned only while it is unexpired and the caller has not forced
            // a refresh.
            if (_token != null && !_token.Expired && !ignoreExistingToken)
            {
                return _token;
            }

            // Cleared first, so an exception below leaves no token cached and the next call tries
            // again.
            _token = null;

            // A blank tenant falls back to the "common" endpoint instead of producing an empty
            // path segment.
            var urlPath = string.Format(UriFormat, string.IsNullOrWhiteSpace(_tenant) ? "common" : _tenant);
            var requestBody = "";
            if (!string.IsNullOrWhiteSpace(_clientSecret))
            {
                // Every value is URL-encoded so reserved characters cannot split or corrupt form
                // fields, e.g. a password "a&b=c" is sent as "a%26b%3dc".
                requestBody = string.Format(BodyFormatWithSecret, HttpUtility.UrlEncode(_clientId), HttpUtility.UrlEncode(_scope), HttpUtility.UrlEncode(_userName), HttpUtility.UrlEncode(_password), HttpUtility.UrlEncode(GrantType), HttpUtility.UrlEncode(_clientSecret));
            }
            else
            {
                requestBody = string.Format(BodyFormatNoSecret, HttpUtility.UrlEncode(_clientId), HttpUtility.UrlEncode(_scope), HttpUtility.UrlEncode(_userName), HttpUtility.UrlEncode(_password), HttpUtility.UrlEncode(GrantType));
            }

            // ASCII is enough because URL encoding has already turned every non-ASCII character
            // into %XX sequences.
            using var content = new StringContent(requestBody, Encoding.ASCII, "application/x-www-form-urlencoded");
            // Blocks synchronously while the lock is held, so concurrent callers queue behind this
            // request.
            using var response = HttpClient.PostAsync(urlPath, content).GetAwaiter().GetResult();
            var responseContent = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

            if (!response.IsSuccessStatusCode)
            {
                // On failure the body is read as JSON, and its error and error_description fields
                // become the exception message.
                dynamic errorObj = JsonConvert.DeserializeObject(responseContent)!;
                throw new Exception((string)errorObj.error + " - " + (string)errorObj.error_description);
            }

            var parsed = JsonConvert.DeserializeObject<AzureTokenResponse>(responseContent)
                ?? throw new InvalidOperationException("Token response could not be parsed.");
            // Expiry counts from the local clock when the response is handled, e.g. expires_in
            // 3599 gives a token valid for about an hour from now.
            _token = new OAuthToken(parsed.access_token, TokenType.Bearer, DateTime.Now.AddSeconds(parsed.expires_in));
            return _token;
        }
    }

    public OAuthToken GetAccessToken() => GetAccessToken(false);

    public virtual void Dispose()
    {
    }
}

/// <summary>
/// Property names match the JSON field names exactly, so Newtonsoft binds them without attributes.
/// </summary>
internal class AzureTokenResponse
{
    public string token_type { get; set; }
    public string scope { get; set; }
    public int expires_in { get; set; }
    public int ext_expires_in { get; set; }
    public string access_token { get; set; }
}
