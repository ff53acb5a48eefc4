// OutgoingMailSender.Send by Microsoft Graph, signing in at the cloud stand-in.
using LantaNix.Settings;

namespace LantaNix.Mail.Tests;

[Collection("cloud")]
public class GraphSendTests(CloudFixture cloud)
{
    /// <summary>
    /// Collects each progress line that Send reports through its callback. xUnit builds a new
    /// instance for each test, so the list starts empty in every test.
    /// </summary>
    private readonly List<string> reports = new();

    /// <summary>
    /// Switches any settings the caller built to the Graph protocol. The interactive flag is passed
    /// straight through, and only the device-code test sets it.
    /// </summary>
    private void Send(OutgoingMailSettings settings, string subject, bool interactive = false)
    {
        settings.ExchangeMailProtocol = ExchangeMailProtocols.MsGraph;
        OutgoingMailSender.Send(settings, CloudFixture.Message(subject), CancellationToken.None, reports.Add, interactive);
    }

    /// <summary>
    /// clientId defaults to mail-app, registered with a secret. The device-code test passes
    /// device-app, which the fixture registers as public with an empty secret.
    /// </summary>
    private OutgoingMailSettings Settings(MsGraphAuthTypes auth, string clientId = "mail-app")
    {
        var settings = cloud.Settings();
        settings.MsGraphAuthType = auth;
        settings.ClientId = clientId;
        return settings;
    }

    [Theory]
    [InlineData(MsGraphAuthTypes.ClientCredentialsApplication)]
    [InlineData(MsGraphAuthTypes.ResourceOwnerPasswordCredentials)]
    public void SendsToTheSenderMailbox(MsGraphAuthTypes auth)
    {
        Send(Settings(auth), "graph " + auth);

        Assert.Equal("report.pdf", cloud.Sent("alice@contoso.test", "graph " + auth).Attachments.Single().ContentDisposition.FileName);
        Assert.StartsWith("Microsoft Graph accepted the sendMail request (202 Accepted).", reports.Last());
    }

    [Fact]
    public void SignInAndMailboxErrorsAreExplained()
    {
        // bob is registered with :mfa, so a password sign-in for him must fail with the
        // AADSTS50076 code in the message.
        var mfa = Settings(MsGraphAuthTypes.ResourceOwnerPasswordCredentials);
        (mfa.UserName, mfa.PassWord, mfa.From) = ("bob@contoso.test", "Secret2", null);
        Assert.Contains("(AADSTS50076)", Assert.Throws<InvalidOperationException>(() => Send(mfa, "mfa")).Message);

        var unknown = Settings(MsGraphAuthTypes.ClientCredentialsApplication);
        // Sign-in succeeds with the app's token, but no such mailbox exists. The failure therefore
        // arrives as a plain Exception whose message starts with the error code.
        unknown.From = "nobody@contoso.test";
        Assert.StartsWith("ErrorItemNotFound:", Assert.Throws<Exception>(() => Send(unknown, "unknown")).Message);
    }

    [Fact]
    public void DeviceCodeSignsInOnceThenUsesTheSavedRecord()
    {
        var settings = Settings(MsGraphAuthTypes.DeviceCodeOAuth2, "device-app");
        // With no saved record and interactive off, the device-code flow refuses to start.
        Assert.Contains("not available", Assert.Throws<InvalidOperationException>(() => Send(settings, "device 0")).Message);

        Send(settings, "device 1", interactive: true);
        Assert.Contains(reports, r => r.Contains("enter the code"));
        // The saved record is one file named after the settings Id. It sits under XDG_DATA_HOME,
        // which the fixture pointed at its own folder.
        Assert.Single(Directory.GetFiles(Path.Combine(cloud.Dir, "Octobox", "MsGraphOutgoing"), settings.Id + ".*"));

        reports.Clear();
        // Interactive is off again, so this send can only succeed through the saved record, and no
        // code prompt is reported.
        Send(settings, "device 2");
        Assert.DoesNotContain(reports, r => r.Contains("enter the code"));
        Assert.NotNull(cloud.Sent("alice@contoso.test", "device 2"));
    }
}
