// Starts the Microsoft cloud stand-in in-process for the tests that send by Exchange or Graph or
// sign in: its users and apps, its CA trusted and every HttpClient sent through it as a proxy.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Aspose.Email;
using LantaNix.Settings;
using MicrosoftCloud;
using MimeKit;

namespace LantaNix.Mail.Tests;

public sealed class CloudFixture : IDisposable
{
    public const string Tenant = "7d9f3a62-1c4b-4e8e-9a51-2f6d0c8b4e10";
    public readonly string Dir = Directory.CreateTempSubdirectory().FullName;
    public readonly Cloud Cloud;
    private readonly X509Certificate2 ca;

    public CloudFixture()
    {
        Cloud = new Cloud(["--outbox", Path.Combine(Dir, "outbox"), "--ca", Path.Combine(Dir, "ca.pem"),
            "--user", "alice@contoso.test:Secret1", "--user", "bob@contoso.test:Secret2:mfa",
            "--app", "mail-app:app-secret", "--app", "device-app::public", "--device-user", "alice@contoso.test"]);
        ca = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(Dir, "ca.pem")));
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser, OpenFlags.ReadWrite))
        {
            store.Add(ca);
        }
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + Cloud.Port);
        // Token caches and device sign-in records go below the test's own folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);
    }

    public string EwsUrl => $"http://127.0.0.1:{Cloud.Port}/EWS/Exchange.asmx";

    public OutgoingMailSettings Settings(OutgoingMailTypes type = OutgoingMailTypes.Exchange) => new()
    {
        Id = Guid.NewGuid(), ConnectionType = type, HostName = EwsUrl, TenantId = Tenant, ClientId = "mail-app", ClientSecret = "app-secret",
        UserName = "alice@contoso.test", PassWord = "Secret1", From = "alice@contoso.test",
    };

    public static MailMessage Message(string subject)
    {
        var msg = new MailMessage("alice@contoso.test", "carol@fabrikam.test", subject, "body");
        msg.Attachments.Add(new Aspose.Email.Attachment(typeof(CloudFixture).Assembly.Location) { Name = "report.pdf" });
        return msg;
    }

    /// <summary>The message with this subject in the mailbox's outbox.</summary>
    public MimeMessage Sent(string mailbox, string subject) =>
        Directory.GetFiles(Path.Combine(Dir, "outbox", mailbox)).Select(f => MimeMessage.Load(f)).Single(m => m.Subject == subject);

    public void Dispose()
    {
        Cloud.Dispose();
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser, OpenFlags.ReadWrite);
        store.Remove(ca);
    }
}

[CollectionDefinition("cloud")]
public class CloudCollection : ICollectionFixture<CloudFixture>
{
}
