/*
 * Stand-in for the paid mail library's SMTP client, sending through MailKit.
 */
using MailKit.Security;

namespace Aspose.Email.Clients.Smtp;

public enum SmtpDeliveryMethod
{
    Network
}

/// <summary>Sends messages to an SMTP server.</summary>
public class SmtpClient : IDisposable
{
    public string Host { get; set; }
    public int Port { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public SmtpDeliveryMethod DeliveryMethod { get; set; }
    public SecurityOptions SecurityOptions { get; set; }

    /// <summary>Connects, signs in when a user name is set, sends and disconnects.</summary>
    public void Send(MailMessage message)
    {
        using var client = new MailKit.Net.Smtp.SmtpClient();
        client.Connect(Host, Port, SecureSocketOptions.Auto);
        if (!string.IsNullOrEmpty(Username))
        {
            client.Authenticate(Username, Password);
        }
        client.Send(message.ToMime());
        client.Disconnect(true);
    }

    public void Dispose()
    {
    }
}
