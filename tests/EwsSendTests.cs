// OutgoingMailSender.Send by Exchange Web Services to the cloud stand-in.
using LantaNix.Settings;

namespace LantaNix.Mail.Tests;

/// <summary>
/// The "cloud" collection gives every test class in it one shared CloudFixture and one shared
/// outbox. Each test therefore uses its own subject, because Sent picks the message with Single and
/// would throw on a repeated subject.
/// </summary>
[Collection("cloud")]
public class EwsSendTests(CloudFixture cloud)
{
    /// <summary>
    /// Builds alice's Exchange settings from the fixture and sets the auth type. The optional
    /// change runs last, so its values override both of those.
    /// </summary>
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

    /// <summary>
    /// Each InlineData runs as a separate case. The auth name goes into the subject so the two
    /// cases never match each other's message.
    /// </summary>
    [Theory]
    [InlineData(ExchangeAuthTypes.ApiOwnerUser)]
    [InlineData(ExchangeAuthTypes.ApiAppUser)]
    public void TokensSendForTheirMailbox(ExchangeAuthTypes auth)
    {
        // The app token acts for From, the user token for the user signed in (alice).
        Send(auth, "ews " + auth, s => s.From = "bob@contoso.test");

        // ApiAppUser lands in bob's folder, taken from From. ApiOwnerUser lands in alice's, even
        // though From names bob.
        var mailbox = auth == ExchangeAuthTypes.ApiAppUser ? "bob@contoso.test" : "alice@contoso.test";
        Assert.Equal("report.pdf", cloud.Sent(mailbox, "ews " + auth).Attachments.Single().ContentDisposition.FileName);
    }

    [Fact]
    public void BasicWithAWrongPasswordThrows()
    {
        var ex = Assert.Throws<InvalidOperationException>(() => Send(ExchangeAuthTypes.Basic, "ews wrong", s => s.PassWord = "wrong"));
        Assert.Contains("401", ex.Message);
    }
}
