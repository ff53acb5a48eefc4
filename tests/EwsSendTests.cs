// OutgoingMailSender.Send by Exchange Web Services to the cloud stand-in.
using LantaNix.Settings;

namespace LantaNix.Mail.Tests;

[Collection("cloud")]
public class EwsSendTests(CloudFixture cloud)
{
    private void Send(ExchangeAuthTypes auth, string subject, Action<OutgoingMailSettings>? change = null)
    {
        var settings = cloud.Settings();
        settings.ExchangeAuthType = auth;
        change?.Invoke(settings);
        OutgoingMailSender.Send(settings, CloudFixture.Message(subject), CancellationToken.None);
    }

    [Fact]
    public void BasicPutsTheMessageInTheUsersOutbox()
    {
        Send(ExchangeAuthTypes.Basic, "ews basic");

        var sent = cloud.Sent("alice@contoso.test", "ews basic");
        Assert.Equal("carol@fabrikam.test", sent.To.Mailboxes.Single().Address);
        Assert.Equal("report.pdf", sent.Attachments.Single().ContentDisposition.FileName);
    }

    [Fact]
    public void BasicWithAWrongPasswordThrows()
    {
        var ex = Assert.Throws<InvalidOperationException>(() => Send(ExchangeAuthTypes.Basic, "ews wrong", s => s.PassWord = "wrong"));
        Assert.Contains("401", ex.Message);
    }
}
