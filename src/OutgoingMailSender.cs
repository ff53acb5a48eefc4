/*
 * Sends one prepared mail message through the transport chosen by the settings: Aspose SMTP,
 * Aspose EWS, or a direct Microsoft Graph sendMail HTTP call. Send is the only public entry point
 * and picks the path; the SMTP and EWS paths just build a client and send. The Graph path resolves
 * the sender mailbox, builds an Azure.Identity credential, serialises the message to EML and posts
 * it, retrying transient HTTP failures. Device-code sign-in persists an authentication record
 * under local application data so later non-interactive sends can reuse the token cache. Graph
 * error bodies and authentication exceptions are turned into readable exception messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Aspose.Email;
using Aspose.Email.Clients;
using Aspose.Email.Clients.Exchange.WebService;
using Aspose.Email.Clients.Smtp;
using Azure.Core;
using Azure.Identity;
using LantaNix.Settings;
using CECommon;

namespace LantaNix
{
  public static class OutgoingMailSender
  {
    /// <summary>
    /// One client is shared by every Graph send for the life of the process; each attempt builds
    /// its own request message.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new HttpClient();
    private const string GraphBaseUrl = "https://graph.microsoft.com/v1.0";

    /// <summary>
    /// Blocks until the send finishes or throws. The optional report callback receives progress
    /// text. allowInteractiveGraphDeviceCode is used only by the Graph device-code flow: when
    /// false, a missing sign-in raises an error rather than prompting.
    /// </summary>
    public static void Send(
      OutgoingMailSettings settings,
      MailMessage message,
      CancellationToken cancellationToken,
      Action<string> report = null,
      bool allowInteractiveGraphDeviceCode = false)
    {
      ArgumentNullException.ThrowIfNull(settings);
      ArgumentNullException.ThrowIfNull(message);
      cancellationToken.ThrowIfCancellationRequested();

      switch (settings.ConnectionType)
      {
        case OutgoingMailTypes.Smtp:
          if (report != null)
            report("Logging in to SmtpClient");
          // The client is disposed as soon as the single message has been sent.
          using (SmtpClient client = CreateSmtpClient(settings))
            client.Send(message);
          break;
        case OutgoingMailTypes.Exchange:
          // Exchange settings go to Graph only when the protocol is MsGraph; any other protocol
          // value falls through to EWS.
          if (settings.ExchangeMailProtocol == ExchangeMailProtocols.MsGraph)
          {
            if (report != null)
              report("Logging in to Microsoft Graph");
            SendWithMsGraph(settings, message, cancellationToken, report, allowInteractiveGraphDeviceCode);
            break;
          }

          if (report != null)
            report("Logging in to EWS client");
          using (IEWSClient client = CreateEwsClient(settings))
            client.Send(message);
          break;
        default:
          throw new Exception("Unhandled OutgoingMailTypes: " + settings.ConnectionType.ToString());
      }
    }

    private static SmtpClient CreateSmtpClient(OutgoingMailSettings settings)
    {
      return new SmtpClient
      {
        Host = settings.HostName,
        Port = settings.Port,
        Username = settings.UserName,
        Password = settings.PassWord,
        DeliveryMethod = SmtpDeliveryMethod.Network,
        SecurityOptions = SecurityOptions.Auto
      };
    }

    /// <summary>
    /// Builds the credential for EWS from ExchangeAuthType, then asks Aspose for a client bound to
    /// HostName.
    /// </summary>
    private static IEWSClient CreateEwsClient(OutgoingMailSettings settings)
    {
      ICredentials credential;
      switch (settings.ExchangeAuthType)
      {
        case ExchangeAuthTypes.Basic:
          // With Windows authentication the process's own network identity is used, and UserName,
          // PassWord and Domain are ignored.
          credential = settings.IsWindowsAuthentication
            ? CredentialCache.DefaultNetworkCredentials
            : new NetworkCredential(settings.UserName, settings.PassWord, settings.Domain);
          break;
        case ExchangeAuthTypes.ApiOwnerUser:
          string[] ewsScopes = { "EWS.AccessAsUser.All" };
          // Delegated OAuth for the user named in the settings, requesting only the EWS
          // impersonation scope; tenant, client id and secret are trimmed first.
          ITokenProvider userTokenProvider = new AzureROPCTokenProvider(settings.TenantId?.Trim(), settings.ClientId?.Trim(), settings.ClientSecret?.Trim(), settings.UserName, settings.PassWord, ewsScopes);
          credential = new OAuthNetworkCredential(userTokenProvider)
          {
            UserName = settings.UserName
          };
          break;
        case ExchangeAuthTypes.ApiAppUser:
          // App-only OAuth. UserName is set to From rather than the login name, and unlike the
          // branch above these values are passed without trimming.
          ITokenProvider appTokenProvider = new AzureClientCredsTokenProvider(settings.TenantId, settings.ClientId, settings.ClientSecret);
          credential = new OAuthNetworkCredential(appTokenProvider)
          {
            UserName = settings.From
          };
          break;
        default:
          throw new Exception("Unhandled ExchangeAuthType: " + settings.ExchangeAuthType.ToString());
      }

      return EWSClient.GetEWSClient(settings.HostName, credential);
    }

    /// <summary>
    /// Credential and EML bytes are built once; only the token and the request are rebuilt on each
    /// attempt.
    /// </summary>
    private static void SendWithMsGraph(
      OutgoingMailSettings settings,
      MailMessage message,
      CancellationToken cancellationToken,
      Action<string> report,
      bool allowInteractiveDeviceCode)
    {
      string senderMailbox = ResolveGraphSender(settings);
      string[] scopes = GetGraphScopes(settings.MsGraphAuthType);
      TokenCredential credential = CreateGraphCredential(settings, scopes, cancellationToken, report, allowInteractiveDeviceCode);
      byte[] emlBytes = ToEmlBytes(message);
      string requestUri = GraphBaseUrl + "/users/" + Segment(senderMailbox) + "/sendMail";
      int attempts = 0;

      // At most four requests are sent: attempts 1 to 3 retry on a transient status, while a
      // transient status on attempt 4 fails the success check and is thrown as an error.
      while (true)
      {
        cancellationToken.ThrowIfCancellationRequested();
        attempts++;
        HttpResponseMessage response;
        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, requestUri))
        {
          // A token is requested per attempt, so a token that expires during a long throttling
          // wait is refreshed from the credential.
          request.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer",
            GetGraphToken(credential, scopes, settings.MsGraphAuthType, cancellationToken));
          request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
          // The whole MIME message travels as base64 text with a text/plain content type, not as a
          // JSON message object.
          request.Content = new StringContent(Convert.ToBase64String(emlBytes), Encoding.UTF8, "text/plain");

          // The async call is blocked on synchronously to keep Send synchronous; cancellation also
          // aborts the HTTP call.
          response = SharedHttpClient.SendAsync(request, cancellationToken).GetAwaiter().GetResult();
        }

        // Disposing here also covers the retry path, so throttled responses are released before
        // the next attempt.
        using (response)
        {
          if (IsGraphTransientStatusCode(response.StatusCode) && attempts < 4)
          {
            TimeSpan delay = GetRetryDelay(response.Headers);
            if (report != null)
              report("Microsoft Graph throttled or returned a transient error. Retrying in " + delay.TotalSeconds.ToString("0") + " seconds.");
            // The wait honours cancellation, so a cancelled send stops during a throttling delay.
            Task.Delay(delay, cancellationToken).GetAwaiter().GetResult();
            continue;
          }

          if (response.IsSuccessStatusCode)
          {
            if (report != null)
              report(BuildGraphAcceptedMessage(response));
            return;
          }

          string responseText = response.Content.ReadAsStringAsync(cancellationToken).GetAwaiter().GetResult();
          throw new Exception(BuildGraphFailureMessage(response.StatusCode, response.ReasonPhrase, responseText));
        }
      }
    }

    /// <summary>
    /// Maps the Graph auth type to an Azure.Identity credential; client-secret and password
    /// credentials share the same persistent token cache naming as device code.
    /// </summary>
    private static TokenCredential CreateGraphCredential(
      OutgoingMailSettings settings,
      string[] scopes,
      CancellationToken cancellationToken,
      Action<string> report,
      bool allowInteractiveDeviceCode)
    {
      switch (settings.MsGraphAuthType)
      {
        case MsGraphAuthTypes.ClientCredentialsApplication:
          return new ClientSecretCredential(
            settings.TenantId?.Trim(),
            settings.ClientId?.Trim(),
            settings.ClientSecret,
            new ClientSecretCredentialOptions
            {
              TokenCachePersistenceOptions = CreateTokenCacheOptions(settings)
            });
        case MsGraphAuthTypes.ResourceOwnerPasswordCredentials:
          return new UsernamePasswordCredential(
            settings.UserName,
            settings.PassWord,
            settings.TenantId?.Trim(),
            settings.ClientId?.Trim(),
            new UsernamePasswordCredentialOptions
            {
              TokenCachePersistenceOptions = CreateTokenCacheOptions(settings)
            });
        case MsGraphAuthTypes.DeviceCodeOAuth2:
          return CreateDeviceCodeCredential(settings, scopes, cancellationToken, report, allowInteractiveDeviceCode);
        default:
          throw new Exception("Unhandled MsGraphAuthType: " + settings.MsGraphAuthType.ToString());
      }
    }

    /// <summary>
    /// Only the first interactive call signs in; later calls load the saved record and get tokens
    /// silently from the persistent cache.
    /// </summary>
    private static DeviceCodeCredential CreateDeviceCodeCredential(
      OutgoingMailSettings settings,
      string[] scopes,
      CancellationToken cancellationToken,
      Action<string> report,
      bool allowInteractiveDeviceCode)
    {
      AuthenticationRecord authenticationRecord = LoadAuthenticationRecord(settings);
      // Without a saved record a non-interactive caller cannot sign in at all, so this fails
      // before any network call.
      if (!allowInteractiveDeviceCode && authenticationRecord == null)
        throw new InvalidOperationException("MS Graph device-code token is not available. Send a test mail from Designer once to sign in and populate the delegated token cache.");

      DeviceCodeCredential credential = new DeviceCodeCredential(
        new DeviceCodeCredentialOptions
        {
          TenantId = settings.TenantId?.Trim(),
          ClientId = settings.ClientId?.Trim(),
          TokenCachePersistenceOptions = CreateTokenCacheOptions(settings),
          AuthenticationRecord = authenticationRecord,
          DeviceCodeCallback = (code, cancellation) =>
          {
            // This also guards the case where a record exists but the cache can no longer yield a
            // token silently: a non-interactive call throws instead of waiting for a user.
            if (!allowInteractiveDeviceCode)
              throw new InvalidOperationException("MS Graph device-code token is not available. Send a test mail from Designer once to sign in and populate the delegated token cache.");
            // The prompt text (URL and user code) reaches the user only through report; with no
            // callback the user never sees it.
            report?.Invoke(code.Message);
            return Task.CompletedTask;
          }
        });

      if (allowInteractiveDeviceCode && authenticationRecord == null)
      {
        // Forces the interactive sign-in now so the resulting record can be written to disk for
        // later non-interactive sends.
        AuthenticationRecord authentication = credential.Authenticate(new TokenRequestContext(scopes), cancellationToken);
        SaveAuthenticationRecord(settings, authentication);
      }

      return credential;
    }

    /// <summary>
    /// Returns the raw access token string. Only the listed AuthenticationFailedException cases are
    /// rewrapped; any other failure, including every client-credentials failure, propagates
    /// unchanged.
    /// </summary>
    private static string GetGraphToken(
      TokenCredential credential,
      string[] scopes,
      MsGraphAuthTypes authType,
      CancellationToken cancellationToken)
    {
      try
      {
        return credential.GetToken(new TokenRequestContext(scopes), cancellationToken).Token;
      }
      catch (AuthenticationFailedException ex) when (authType == MsGraphAuthTypes.ResourceOwnerPasswordCredentials && ContainsExceptionText(ex, "AADSTS50076"))
      {
        throw new InvalidOperationException(
          "MS Graph ROPC authentication failed: Microsoft Entra ID requires multi-factor authentication for this user (AADSTS50076). ROPC cannot complete MFA or other interactive Conditional Access challenges. Use device-code authentication for delegated MFA sign-in, or use client credentials for app-only mailbox access.",
          ex);
      }
      catch (AuthenticationFailedException ex) when (authType == MsGraphAuthTypes.DeviceCodeOAuth2 && ContainsExceptionText(ex, "AADSTS7000218"))
      {
        throw new InvalidOperationException(
          "MS Graph device-code authentication failed: Microsoft Entra ID returned AADSTS7000218 because the app registration is not enabled as a public client. In Azure Portal > Microsoft Entra ID > App registrations > Authentication > Advanced settings, set 'Allow public client flows' to 'Yes'. Device-code authentication does not use a client secret.",
          ex);
      }
      catch (AuthenticationFailedException ex) when (authType == MsGraphAuthTypes.DeviceCodeOAuth2)
      {
        throw new InvalidOperationException("MS Graph device-code authentication failed: " + GetExceptionMessages(ex), ex);
      }
    }

    /// <summary>
    /// Order matters: an explicit From always wins, and UserName is a fallback only for the
    /// password flow, since the other flows have no user login to stand in for a mailbox.
    /// </summary>
    private static string ResolveGraphSender(OutgoingMailSettings settings)
    {
      if (!string.IsNullOrWhiteSpace(settings.From))
        return settings.From;
      if (settings.MsGraphAuthType == MsGraphAuthTypes.ResourceOwnerPasswordCredentials && !string.IsNullOrWhiteSpace(settings.UserName))
        return settings.UserName;
      throw new InvalidOperationException("MS Graph outgoing mail requires a From address to select the sender mailbox.");
    }

    /// <summary>
    /// App-only tokens must use the resource's .default scope; the delegated flows ask for send
    /// rights on own and shared mailboxes plus offline_access for refresh tokens.
    /// </summary>
    private static string[] GetGraphScopes(MsGraphAuthTypes authType)
    {
      return authType == MsGraphAuthTypes.ClientCredentialsApplication
        ? new[] { "https://graph.microsoft.com/.default" }
        : new[] { "Mail.Send", "Mail.Send.Shared", "offline_access" };
    }

    private static TokenCachePersistenceOptions CreateTokenCacheOptions(OutgoingMailSettings settings)
    {
      // The cache name combines the settings Id and the trimmed client id, so each outgoing-mail
      // configuration and app registration gets its own cache.
      return new TokenCachePersistenceOptions
      {
        Name = "Octobox.MsGraph.OutgoingMail." + settings.Id.ToString() + "." + settings.ClientId?.Trim(),
        UnsafeAllowUnencryptedStorage = true
      };
    }

    /// <summary>
    /// Returns null when no record has been saved yet, which CreateDeviceCodeCredential treats as
    /// "not signed in".
    /// </summary>
    private static AuthenticationRecord LoadAuthenticationRecord(OutgoingMailSettings settings)
    {
      string path = GetAuthenticationRecordFile(settings);
      if (!File.Exists(path))
        return null;

      using (FileStream input = File.OpenRead(path))
        return AuthenticationRecord.Deserialize(input, CancellationToken.None);
    }

    private static void SaveAuthenticationRecord(OutgoingMailSettings settings, AuthenticationRecord authenticationRecord)
    {
      string path = GetAuthenticationRecordFile(settings);
      // The folder may not exist on first sign-in; File.Create would fail without it.
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      using (FileStream output = File.Create(path))
        authenticationRecord.Serialize(output, CancellationToken.None);
    }

    private static string GetAuthenticationRecordFile(OutgoingMailSettings settings)
    {
      // Any character that is not a letter or digit becomes an underscore, so a client id "ab-12"
      // gives "ab_12"; a null client id gives an empty segment.
      string safeClientId = new string((settings.ClientId ?? "").Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
      // An empty Guid Id falls back to the sanitised Name, or "OutgoingMail" when Name is null, so
      // records of unsaved settings can still be stored.
      string outgoingId = settings.Id != Guid.Empty
        ? settings.Id.ToString()
        : new string((settings.Name ?? "OutgoingMail").Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
      return Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Octobox",
        "MsGraphOutgoing",
        outgoingId + "." + safeClientId + ".authrecord");
    }

    /// <summary>
    /// Serialises the whole message, headers and attachments included, to EML bytes in memory.
    /// </summary>
    private static byte[] ToEmlBytes(MailMessage message)
    {
      using (MemoryStream stream = new MemoryStream())
      {
        message.Save(stream, SaveOptions.DefaultEml);
        return stream.ToArray();
      }
    }

    private static bool IsGraphTransientStatusCode(HttpStatusCode statusCode)
    {
      // Status 408 and 429 are transient, and so is every status of 500 or above.
      return statusCode == HttpStatusCode.TooManyRequests
        || statusCode == HttpStatusCode.ServiceUnavailable
        || statusCode == HttpStatusCode.GatewayTimeout
        || statusCode == HttpStatusCode.RequestTimeout
        || (int) statusCode >= 500;
    }

    /// <summary>
    /// A Retry-After delta is used as is; a Retry-After date becomes the time remaining from now.
    /// With no header the wait is two seconds.
    /// </summary>
    private static TimeSpan GetRetryDelay(HttpResponseHeaders headers)
    {
      RetryConditionHeaderValue retryAfter = headers.RetryAfter;
      if (retryAfter != null)
      {
        if (retryAfter.Delta.HasValue)
          return NormalizeDelay(retryAfter.Delta.Value);
        if (retryAfter.Date.HasValue)
          return NormalizeDelay(retryAfter.Date.Value - DateTimeOffset.UtcNow);
      }

      return TimeSpan.FromSeconds(2);
    }

    private static TimeSpan NormalizeDelay(TimeSpan delay)
    {
      // A Retry-After date already in the past gives a negative span, which is clamped to zero so
      // Task.Delay does not throw.
      return delay < TimeSpan.Zero ? TimeSpan.Zero : delay;
    }

    private static string Segment(string value)
    {
      // Null becomes an empty string, which leaves an empty user segment in the URL.
      return Uri.EscapeDataString(value ?? "");
    }

    private static string BuildGraphFailureMessage(HttpStatusCode statusCode, string reasonPhrase, string responseText)
    {
      string detail = BuildErrorDetail(responseText);
      // A 404 with a blank reason phrase becomes "404 NotFound" from the enum name instead of the
      // server text.
      string statusText = (int) statusCode + " " + (string.IsNullOrWhiteSpace(reasonPhrase) ? statusCode.ToString() : reasonPhrase);
      if (statusCode == HttpStatusCode.Unauthorized)
        return $"MS Graph authentication failed ({statusText}): {detail}. Check the tenant/client settings and delegated token sign-in.";
      if (statusCode == HttpStatusCode.Forbidden)
        return $"MS Graph authorization failed ({statusText}): {detail}. Check Graph API permissions, admin consent, mailbox access and application access policies.";
      // This message alone begins with a fixed error-code token before the readable text.
      if (statusCode == HttpStatusCode.NotFound)
        return "ErrorItemNotFound: MS Graph resource not found (" + statusText + "): " + detail;
      if (statusCode == HttpStatusCode.TooManyRequests)
        return $"MS Graph throttling limit reached ({statusText}): {detail}. Retry later or reduce sending rate.";
      // Checked after 429, so throttling gets its own advice and every other 5xx status lands
      // here.
      if ((int) statusCode >= 500)
        return "MS Graph service/transient error (" + statusText + "): " + detail;
      return "MS Graph request failed (" + statusText + "): " + detail;
    }

    private static string BuildGraphAcceptedMessage(HttpResponseMessage response)
    {
      // Graph's own request-id header is preferred; client-request-id is used only if it is
      // missing.
      string requestId = GetHeaderValue(response, "request-id") ?? GetHeaderValue(response, "client-request-id");
      string ids = string.IsNullOrWhiteSpace(requestId) ? "" : " Request id: " + requestId + ".";
      return $"Microsoft Graph accepted the sendMail request ({(int) response.StatusCode} {response.StatusCode}). This confirms submission, not final delivery.{ids}";
    }

    private static string GetHeaderValue(HttpResponseMessage response, string headerName)
    {
      if (!response.Headers.TryGetValues(headerName, out IEnumerable<string> values))
        return null;
      return values.FirstOrDefault();
    }

    /// <summary>
    /// Combines the Graph error code and message without repeating the code: for code "X" and
    /// message "bad X", the result is "bad X"; for message "bad" it is "X: bad"; with no message it
    /// is just "X".
    /// </summary>
    private static string BuildErrorDetail(string text)
    {
      string message = ExtractErrorMessage(text);
      string code = ExtractErrorCode(text);
      if (string.IsNullOrWhiteSpace(code))
        return message;
      if (!string.IsNullOrWhiteSpace(message) && message.Contains(code, StringComparison.OrdinalIgnoreCase))
        return message;
      return string.IsNullOrWhiteSpace(message) ? code : code + ": " + message;
    }

    /// <summary>
    /// A body that is not JSON or lacks error.message is returned whole, so the raw server text
    /// still reaches the caller.
    /// </summary>
    private static string ExtractErrorMessage(string text)
    {
      if (string.IsNullOrWhiteSpace(text))
        return "";
      try
      {
        using JsonDocument document = JsonDocument.Parse(text);
        if (document.RootElement.TryGetProperty("error", out JsonElement error) && error.TryGetProperty("message", out JsonElement message))
          return message.GetString();
      }
      catch
      {
      }
      return text;
    }

    /// <summary>
    /// Returns an empty string for empty, non-JSON or code-less bodies, which makes
    /// BuildErrorDetail use the message alone.
    /// </summary>
    private static string ExtractErrorCode(string text)
    {
      if (string.IsNullOrWhiteSpace(text))
        return "";
      try
      {
        using JsonDocument document = JsonDocument.Parse(text);
        if (document.RootElement.TryGetProperty("error", out JsonElement error) && error.TryGetProperty("code", out JsonElement code))
          return code.GetString() ?? "";
      }
      catch
      {
      }
      return "";
    }

    /// <summary>
    /// Walks from the outer exception through each inner one and matches case-insensitively.
    /// </summary>
    private static bool ContainsExceptionText(Exception ex, string value)
    {
      for (; ex != null; ex = ex.InnerException)
      {
        if (ex.Message?.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0)
          return true;
      }
      return false;
    }

    /// <summary>
    /// Collects non-blank messages from outer to innermost, drops exact duplicates and joins them
    /// with spaces.
    /// </summary>
    private static string GetExceptionMessages(Exception ex)
    {
      List<string> messages = new List<string>();
      for (; ex != null; ex = ex.InnerException)
      {
        if (!string.IsNullOrWhiteSpace(ex.Message))
          messages.Add(ex.Message);
      }
      return string.Join(" ", messages.Distinct());
    }
  }
}
