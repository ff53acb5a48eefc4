/*
 * Stand-in for the paid mail library's Exchange Web Services client. Only sending is written:
 * GetEWSClient keeps the EWS URL and the credentials; Send posts an EWS CreateItem request that
 * carries the message's MIME.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace Aspose.Email.Clients.Exchange.WebService;

/// <summary>A client of one Exchange mailbox.</summary>
public interface IEWSClient : IDisposable
{
    void Send(MailMessage message);
}

public static class EWSClient
{
    /// <summary>A client for the EWS URL, e.g. https://outlook.office365.com/EWS/Exchange.asmx.</summary>
    public static IEWSClient GetEWSClient(string mailboxUri, ICredentials credentials) => new Client(mailboxUri, credentials);

    private sealed class Client(string mailboxUri, ICredentials credentials) : IEWSClient
    {
        // A plain credential answers the server's HTTP authentication challenge; an OAuth one is sent as a bearer token.
        private readonly HttpClient http = new(new HttpClientHandler { Credentials = credentials is OAuthNetworkCredential ? null : credentials });

        /// <summary>Sends the message with CreateItem (SendOnly); throws with the server's message when it is refused.</summary>
        public void Send(MailMessage message)
        {
            using var mime = new MemoryStream();
            message.Save(mime, SaveOptions.DefaultEml);
            var impersonation = "";
            using var request = new HttpRequestMessage(HttpMethod.Post, mailboxUri);
            if (credentials is OAuthNetworkCredential oauth)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", oauth.TokenProvider.GetAccessToken().Token);
                if (!string.IsNullOrEmpty(oauth.UserName))
                {
                    // The mailbox acted for: a delegated token names it itself, an app-only token needs it.
                    request.Headers.Add("X-AnchorMailbox", oauth.UserName);
                    impersonation = "<t:ExchangeImpersonation><t:ConnectingSID><t:SmtpAddress>" + SecurityElement.Escape(oauth.UserName)
                        + "</t:SmtpAddress></t:ConnectingSID></t:ExchangeImpersonation>";
                }
            }
            request.Content = new StringContent(
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\""
                + " xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\" xmlns:m=\"http://schemas.microsoft.com/exchange/services/2006/messages\">"
                + "<soap:Header><t:RequestServerVersion Version=\"Exchange2013_SP1\"/>" + impersonation + "</soap:Header>"
                + "<soap:Body><m:CreateItem MessageDisposition=\"SendOnly\"><m:Items><t:Message><t:MimeContent CharacterSet=\"UTF-8\">"
                + Convert.ToBase64String(mime.ToArray()) + "</t:MimeContent></t:Message></m:Items></m:CreateItem></soap:Body></soap:Envelope>",
                Encoding.UTF8, "text/xml");

            using var response = http.Send(request);
            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"EWS request failed ({(int)response.StatusCode} {response.ReasonPhrase}): {text}");
            }
            var answer = XDocument.Parse(text).Descendants().First(e => e.Attribute("ResponseClass") != null);
            if (answer.Attribute("ResponseClass")!.Value != "Success")
            {
                string Element(string name) => answer.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value ?? "";
                throw new InvalidOperationException("EWS CreateItem failed: " + Element("ResponseCode") + ": " + Element("MessageText"));
            }
        }

        public void Dispose() => http.Dispose();
    }
}
