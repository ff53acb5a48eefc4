/*
 * Stand-in for the paid mail library's client types: OAuth tokens, the token provider that
 * clients ask for them, and the credential that carries a provider.
 */
using System.Net;

namespace Aspose.Email.Clients;

/// <summary>Hands out OAuth access tokens, cached or new.</summary>
public interface ITokenProvider : IDisposable
{
    OAuthToken GetAccessToken(bool ignoreExistingToken);
    OAuthToken GetAccessToken();
}

public enum TokenType
{
    Bearer
}

/// <summary>An access token and the local time it expires.</summary>
public class OAuthToken
{
    public OAuthToken(string token, TokenType tokenType, DateTime expirationDate)
    {
        Token = token;
        TokenType = tokenType;
        ExpirationDate = expirationDate;
    }

    public string Token { get; }
    public TokenType TokenType { get; }
    public DateTime ExpirationDate { get; }
    public bool Expired => DateTime.Now >= ExpirationDate;
}

/// <summary>A credential whose password is the token its provider gives; UserName names the mailbox.</summary>
public class OAuthNetworkCredential : NetworkCredential
{
    public OAuthNetworkCredential(ITokenProvider tokenProvider) => TokenProvider = tokenProvider;

    public ITokenProvider TokenProvider { get; }
}

public enum SecurityOptions
{
    /// <summary>TLS as the server offers it: implicit on port 465, else STARTTLS when announced.</summary>
    Auto
}
