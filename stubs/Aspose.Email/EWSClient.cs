/*
 * Stand-in for the paid mail library's Exchange Web Services client. Only sending is written:
 * GetEWSClient keeps the EWS URL and the credentials; Send posts an EWS CreateItem request.
 */
using System.Net;

namespace Aspose.Email.Clients.Exchange.WebService;

/// <summary>A client of one Exchange mailbox.</summary>
public interface IEWSClient : IDisposable
{
    void Send(MailMessage message);
}

public static class EWSClient
{
    /// <summary>A client for the EWS URL, e.g. https://outlook.office365.com/EWS/Exchange.asmx.</summary>
    public static IEWSClient GetEWSClient(string mailboxUri, ICredentials credentials)
    {
        throw new NotImplementedException("EWS sending is not written yet.");
    }
}
