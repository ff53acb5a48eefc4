/*
 * Stand-in for Microsoft's cloud on this machine: Exchange Web Services (sending with CreateItem),
 * Microsoft identity platform sign-in (v2 token and device-code endpoints) and Graph's sendMail.
 * It listens on one local port, both as a plain HTTP server and as an HTTP proxy: a CONNECT to
 * any host is answered with TLS under a certificate for that host, signed by a CA created at start
 * (written as PEM to the --ca file), and the requests inside reach the same handlers. Users, app
 * registrations and the device sign-in user are given at start; messages sent are written as .eml
 * files to OUTBOX/<mailbox>/. Tokens are random strings remembered with their app, user, scopes
 * and expiry.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace MicrosoftCloud;

/// <summary>
/// Serve handles one request per connection, each connection on its own task, and routes it by
/// method and path segments. Token, DeviceCode and Issue fill the shared token dictionaries, and
/// Bearer reads them when GraphSendMail or Ews checks a request. The listener starts only after the
/// options and the CA are set up. Port is read from the bound endpoint, so with port 0 the caller
/// can learn the free port that was picked.
/// </summary>
public sealed class Cloud : IDisposable
{
    private record User(string Password, bool NeedsMfa);
    private record App(string Secret, bool IsPublic);
    private record Grant(string App, string? User, string Scope, DateTime Expires);
    private record Response(int Status, string Body, string ContentType = "application/json", string? Header = null);

    private readonly TcpListener listener;
    private readonly string outbox;
    private readonly Dictionary<string, User> users = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, App> apps = new();
    private readonly string? deviceUser;
    private readonly ConcurrentDictionary<string, Grant> tokens = new();
    private readonly ConcurrentDictionary<string, Grant> refreshTokens = new();
    private readonly ConcurrentDictionary<string, Grant> deviceCodes = new();
    private readonly RSA key = RSA.Create(2048);
    private readonly X509Certificate2 ca;
    private readonly ConcurrentDictionary<string, X509Certificate2> hostCertificates = new();

    public Cloud(string[] args)
    {
        int port = 0;
        string? caFile = null;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            var parts = args[i + 1].Split(':');
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--outbox": outbox = args[i + 1]; break;
                case "--ca": caFile = args[i + 1]; break;
                case "--user": users[parts[0]] = new User(parts[1], parts.Length > 2 && parts[2] == "mfa"); break;
                case "--app": apps[parts[0]] = new App(parts.ElementAtOrDefault(1) ?? "", parts.Length > 2 && parts[2] == "public"); break;
                case "--device-user": deviceUser = args[i + 1]; break;
                default: throw new ArgumentException("Unknown option " + args[i]);
            }
        }
        if (outbox == null)
        {
            throw new ArgumentException("--outbox is required");
        }

        var request = new CertificateRequest("CN=Microsoft cloud stand-in CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        if (caFile != null)
        {
            File.WriteAllText(caFile, ca.ExportCertificatePem());
        }

        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = Task.Run(AcceptLoop);
    }

    public int Port { get; }

    /// <summary>The scopes an issued access token was granted, or null for a token never issued.</summary>
    public string? ScopeOf(string accessToken) => tokens.TryGetValue(accessToken, out var grant) ? grant.Scope : null;

    public void Dispose() => listener.Stop();

    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() =>
            {
                using (client)
                {
                    try { Serve(client.GetStream()); }
                    catch (Exception ex) when (ex is IOException or System.Security.Authentication.AuthenticationException) { }
                }
            });
        }
    }

    /// <summary>Answers one request, or for a CONNECT opens TLS for the host and answers the request inside.</summary>
    private void Serve(Stream stream)
    {
        var head = ReadHead(stream);
        if (head == null)
        {
            return;
        }
        var lines = head.Split("\r\n");
        var (method, target) = (lines[0].Split(' ')[0], lines[0].Split(' ')[1]);
        var headers = lines.Skip(1).Where(l => l.Contains(':')).ToDictionary(l => l[..l.IndexOf(':')].Trim(), l => l[(l.IndexOf(':') + 1)..].Trim(), StringComparer.OrdinalIgnoreCase);
        if (method == "CONNECT")
        {
            stream.Write("HTTP/1.1 200 Connection Established\r\n\r\n"u8);
            using var tls = new SslStream(stream);
            tls.AuthenticateAsServer(CertificateFor(target.Split(':')[0]));
            Serve(tls);
            return;
        }

        var body = new byte[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
        stream.ReadExactly(body);
        var path = target.StartsWith("http") ? new Uri(target).AbsolutePath : target.Split('?')[0];
        var segments = path.Trim('/').Split('/');
        headers.TryGetValue("Authorization", out var authorization);
        Response response;
        try
        {
            response = (method, segments) switch
            {
                ("GET", [_, "discovery", "instance"]) => Discovery(),
                ("GET", [_, "userrealm", _]) => new(200, "{\"ver\":\"1.0\",\"account_type\":\"Managed\",\"domain_name\":\"contoso.test\"}"),
                ("POST", [var tenant, "oauth2", "v2.0", "token"]) => Token(tenant, Form(body)),
                ("POST", [_, "oauth2", "v2.0", "devicecode"]) => DeviceCode(Form(body)),
                ("POST", ["v1.0", "users", var mailbox, "sendMail"]) => GraphSendMail(Uri.UnescapeDataString(mailbox), authorization, body),
                ("POST", ["EWS", "Exchange.asmx"]) => Ews(authorization, body),
                _ => new(404, "{\"error\":\"not_found\"}"),
            };
        }
        catch (Exception ex) when (ex is FormatException or System.Xml.XmlException)
        {
            response = new(400, "{\"error\":\"invalid_request\",\"error_description\":\"" + JsonEncodedText.Encode(ex.Message) + "\"}");
        }
        var payload = Encoding.UTF8.GetBytes(response.Body);
        stream.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {response.Status} {(HttpStatusCode)response.Status}\r\nContent-Type: {response.ContentType}; charset=utf-8\r\n"
            + $"Content-Length: {payload.Length}\r\nConnection: close\r\n{(response.Header == null ? "" : response.Header + "\r\n")}\r\n"));
        stream.Write(payload);
    }

    private static string? ReadHead(Stream stream)
    {
        var head = new List<byte>();
        while (head.Count < 4 || head[^1] != '\n' || head[^3] != '\n')
        {
            int b = stream.ReadByte();
            if (b < 0)
            {
                return null;
            }
            head.Add((byte)b);
        }
        return Encoding.ASCII.GetString(head.ToArray());
    }

    private static Dictionary<string, string> Form(byte[] body) =>
        Encoding.UTF8.GetString(body).Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
            .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => WebUtility.UrlDecode(p.ElementAtOrDefault(1) ?? ""));

    private X509Certificate2 CertificateFor(string host) => hostCertificates.GetOrAdd(host, _ =>
    {
        using var hostKey = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + host, hostKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var certificate = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddMonths(1), RandomNumberGenerator.GetBytes(16));
        return certificate.CopyWithPrivateKey(hostKey);
    });

    private static Response Discovery() => new(200, """
        {"tenant_discovery_endpoint":"https://login.microsoftonline.com/common/v2.0/.well-known/openid-configuration","api-version":"1.1",
         "metadata":[{"preferred_network":"login.microsoftonline.com","preferred_cache":"login.windows.net","aliases":["login.microsoftonline.com","login.windows.net","login.microsoft.com","sts.windows.net"]}]}
        """);

    /// <summary>What Entra ID answers a confidential client that sends no secret.</summary>
    private static readonly Response NoSecret = SignInError(401, "invalid_client", "AADSTS7000218: The request body must contain the following parameter: 'client_assertion' or 'client_secret'.");

    private static Response SignInError(int status, string error, string description) =>
        new(status, JsonSerializer.Serialize(new { error, error_description = description }));

    /// <summary>
    /// The tenant segment is only echoed into error messages, the issuer and the client info, so
    /// any tenant name is accepted here, unlike Entra ID, which rejects an unknown tenant.
    /// </summary>
    private Response Token(string tenant, Dictionary<string, string> form)
    {
        form.TryGetValue("client_id", out var clientId);
        if (clientId == null || !apps.TryGetValue(clientId, out var app))
        {
            return SignInError(400, "unauthorized_client", $"AADSTS700016: Application with identifier '{clientId}' was not found in the directory '{tenant}'.");
        }
        if (form.TryGetValue("client_secret", out var secret) && secret != app.Secret)
        {
            return SignInError(401, "invalid_client", "AADSTS7000215: Invalid client secret provided.");
        }
        var scope = form.GetValueOrDefault("scope", "");
        switch (form.GetValueOrDefault("grant_type"))
        {
            case "client_credentials":
                return secret == null
                    ? NoSecret
                    : Issue(tenant, new Grant(clientId, null, scope, DateTime.UtcNow.AddHours(1)));
            case "password":
                var user = form.GetValueOrDefault("username", "");
                if (!users.TryGetValue(user, out var account) || account.Password != form.GetValueOrDefault("password"))
                {
                    return SignInError(400, "invalid_grant", "AADSTS50126: Error validating credentials due to invalid username or password.");
                }
                return account.NeedsMfa
                    ? SignInError(400, "invalid_grant", "AADSTS50076: Due to a configuration change made by your administrator, or because you moved to a new location, you must use multi-factor authentication to access the resource.")
                    : Issue(tenant, new Grant(clientId, user, scope, DateTime.UtcNow.AddHours(1)));
            case "device_code" or "urn:ietf:params:oauth:grant-type:device_code":
                if (!app.IsPublic && secret == null)
                {
                    return NoSecret;
                }
                return deviceCodes.TryRemove(form.GetValueOrDefault("device_code", ""), out var device) && device.App == clientId
                    ? Issue(tenant, device with { Expires = DateTime.UtcNow.AddHours(1) })
                    : SignInError(400, "expired_token", "AADSTS70019: Verification code expired.");
            case "refresh_token":
                return refreshTokens.TryRemove(form.GetValueOrDefault("refresh_token", ""), out var refresh) && refresh.App == clientId
                    ? Issue(tenant, refresh with { Scope = scope, Expires = DateTime.UtcNow.AddHours(1) })
                    : SignInError(400, "invalid_grant", "AADSTS70000: The provided refresh token is invalid or has expired.");
            default:
                return SignInError(400, "unsupported_grant_type", "AADSTS70003: The app requested an unsupported grant type.");
        }
    }

    /// <summary>The device user signs in at once, standing in for the person at the browser.</summary>
    private Response DeviceCode(Dictionary<string, string> form)
    {
        var clientId = form.GetValueOrDefault("client_id", "");
        if (!apps.ContainsKey(clientId) || deviceUser == null)
        {
            return SignInError(400, "unauthorized_client", $"AADSTS700016: Application with identifier '{clientId}' was not found, or no device user was given.");
        }
        var code = NewToken();
        var userCode = code[..8].ToUpperInvariant();
        deviceCodes[code] = new Grant(clientId, deviceUser, form.GetValueOrDefault("scope", ""), DateTime.UtcNow.AddMinutes(15));
        return new(200, JsonSerializer.Serialize(new
        {
            device_code = code, user_code = userCode, verification_uri = "https://microsoft.com/devicelogin", expires_in = 900, interval = 1,
            message = $"To sign in, use a web browser to open the page https://microsoft.com/devicelogin and enter the code {userCode} to authenticate.",
        }));
    }

    /// <summary>Remembers a new access token; a user sign-in also gets a refresh token, an ID token and client info.</summary>
    private Response Issue(string tenant, Grant grant)
    {
        var accessToken = NewToken();
        var scope = string.Join(' ', grant.Scope.Split(' ').Except(["openid", "profile", "offline_access"]));
        tokens[accessToken] = grant with { Scope = scope };
        var answer = new Dictionary<string, object> { ["token_type"] = "Bearer", ["scope"] = scope, ["expires_in"] = 3600, ["ext_expires_in"] = 3600, ["access_token"] = accessToken };
        if (grant.User != null)
        {
            // The object ID is an MD5 hash of the lowercased user name, so a user gets the same
            // oid on every sign-in and every start here, while Entra ID assigns it in the
            // directory.
            var oid = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(grant.User.ToLowerInvariant()))).ToString();
            var refreshToken = NewToken();
            refreshTokens[refreshToken] = grant;
            var claims = JsonSerializer.Serialize(new
            {
                aud = grant.App, iss = $"https://login.microsoftonline.com/{tenant}/v2.0", iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(), tid = tenant, oid, sub = oid, preferred_username = grant.User, name = grant.User, ver = "2.0",
            });
            answer["refresh_token"] = refreshToken;
            // This ID token is unsigned, with alg none and an empty signature part, whereas Entra
            // ID signs its ID tokens.
            answer["id_token"] = Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Base64Url(claims) + ".";
            answer["client_info"] = Base64Url(JsonSerializer.Serialize(new { uid = oid, utid = tenant }));
        }
        return new(200, JsonSerializer.Serialize(answer));
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    private static string Base64Url(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Only two things are checked: that the token was issued and that it has not expired. Its
    /// scope and app are never looked at, unlike Graph and EWS, which refuse a token without the
    /// needed permission.
    /// </summary>
    private Grant? Bearer(string? authorization) =>
        authorization?.StartsWith("Bearer ") == true && tokens.TryGetValue(authorization[7..], out var grant) && grant.Expires > DateTime.UtcNow ? grant : null;

    private Response GraphSendMail(string mailbox, string? authorization, byte[] body)
    {
        if (Bearer(authorization) == null)
        {
            return new(401, "{\"error\":{\"code\":\"InvalidAuthenticationToken\",\"message\":\"Access token is empty, invalid or expired.\"}}");
        }
        if (!users.ContainsKey(mailbox))
        {
            return new(404, JsonSerializer.Serialize(new { error = new { code = "ErrorInvalidUser", message = $"The requested user '{mailbox}' is invalid." } }));
        }
        // Only a MIME message sent as base64 text is accepted here. Graph's sendMail also takes a
        // JSON message, but such a body throws FormatException in this code and gets a 400.
        Deliver(mailbox, Convert.FromBase64String(Encoding.ASCII.GetString(body)));
        return new(202, "", "text/plain", "request-id: " + Guid.NewGuid());
    }

    /// <summary>EWS CreateItem: Basic credentials of a user, or a bearer token (an app-only one acts for the impersonated mailbox).</summary>
    private Response Ews(string? authorization, byte[] body)
    {
        string? mailbox = null;
        var grant = Bearer(authorization);
        if (authorization?.StartsWith("Basic ") == true)
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..])).Split(':', 2);
            var name = pair[0][(pair[0].IndexOf('\\') + 1)..];
            mailbox = users.TryGetValue(name, out var user) && user.Password == pair[1] ? name : null;
        }
        if (mailbox == null && grant == null)
        {
            return new(401, "The request failed with HTTP status 401: Unauthorized.", "text/plain", "WWW-Authenticate: Basic realm=\"EWS\"");
        }

        var request = XDocument.Parse(Encoding.UTF8.GetString(body));
        var impersonated = request.Descendants().FirstOrDefault(e => e.Name.LocalName == "SmtpAddress")?.Value;
        var mime = request.Descendants().FirstOrDefault(e => e.Name.LocalName == "MimeContent")?.Value;
        (string Code, string Text)? error = null;
        if (grant != null)
        {
            mailbox = grant.User ?? impersonated;
            if (mailbox == null || !users.ContainsKey(mailbox))
            {
                error = ("ErrorNonExistentMailbox", $"No mailbox with such guid or smtp address '{mailbox}'.");
            }
            else if (impersonated != null && !impersonated.Equals(mailbox, StringComparison.OrdinalIgnoreCase))
            {
                error = ("ErrorImpersonateUserDenied", "The account does not have permission to impersonate the requested user.");
            }
        }
        if (error == null && mime == null)
        {
            error = ("ErrorInvalidRequest", "The request has no MimeContent.");
        }
        if (error == null)
        {
            Deliver(mailbox!, Convert.FromBase64String(mime!));
        }
        var result = error is (var code, var text)
            ? $"Error\"><m:MessageText>{System.Security.SecurityElement.Escape(text)}</m:MessageText><m:ResponseCode>{code}</m:ResponseCode>"
            : "Success\"><m:ResponseCode>NoError</m:ResponseCode>";
        return new(200, "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>"
            + "<m:CreateItemResponse xmlns:m=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><m:ResponseMessages>"
            + "<m:CreateItemResponseMessage ResponseClass=\"" + result + "<m:Items/></m:CreateItemResponseMessage></m:ResponseMessages></m:CreateItemResponse></s:Body></s:Envelope>", "text/xml");
    }

    private void Deliver(string mailbox, byte[] mime)
    {
        var folder = Directory.CreateDirectory(Path.Combine(outbox, mailbox.ToLowerInvariant())).FullName;
        File.WriteAllBytes(Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N")[..6] + ".eml"), mime);
    }
}
