// OutgoingMailSender.Send by SMTP, to a local SMTP server started by the test.
using Aspose.Email;
using LantaNix.Settings;
using MimeKit;
using netDumbster.smtp;

namespace LantaNix.Mail.Tests;

/// <summary>
/// Not in the cloud collection: the test starts its own netDumbster server on a port that the
/// server picks.
/// </summary>
public class SmtpSendTests
{
    [Fact]
    public void SendDeliversTheMessageWithItsAttachment()
    {
        using var server = SimpleSmtpServer.Start();
        // GetTempFileName creates an empty file. Only its presence matters, and it is attached
        // under the name Invoice.pdf.
        var file = Path.GetTempFileName();
        var msg = new MailMessage("from@contoso.test", "to@contoso.test", "Hello", "body");
        msg.Attachments.Add(new Aspose.Email.Attachment(file) { Name = "Invoice.pdf" });
        var reports = new List<string>();

        // Only the connection type, host and port are set, with no user or password.
        OutgoingMailSender.Send(new OutgoingMailSettings { ConnectionType = OutgoingMailTypes.Smtp, HostName = "127.0.0.1", Port = server.Configuration.Port }, msg, CancellationToken.None, reports.Add);

        var received = Assert.Single(server.ReceivedEmail);
        Assert.Equal("from@contoso.test", received.FromAddress.Address);
        Assert.Equal("to@contoso.test", Assert.Single(received.ToAddresses).Address);
        // received.Data is the raw message text, parsed with MimeKit to check the subject and the
        // attachment name.
        var mime = MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(received.Data)));
        Assert.Equal("Hello", mime.Subject);
        Assert.Equal("Invoice.pdf", Assert.Single(mime.Attachments).ContentDisposition.FileName);
        // A plain SMTP send reports exactly one progress line.
        Assert.Equal(new[] { "Logging in to SmtpClient" }, reports);
        File.Delete(file);
    }
}
