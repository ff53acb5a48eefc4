// Tests of MailNotifierBase's helpers: embedded images, attachments and saved message files.
using Aspose.Email;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using LantaNix;
using LantaNix.Settings;
using MimeKit;
using MsgReader.Outlook;

namespace LantaNix.Mail.Tests;

/// <summary>The host's part: an activity that only exposes the base class's helpers.</summary>
internal class TestNotifier() : MailNotifierBase(null, 1, CancellationToken.None)
{
    /// <summary>
    /// Does nothing; only the inherited helpers are under test.
    /// </summary>
    public override bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop) => true;

    /// <summary>
    /// Public wrapper so the tests can reach the base class's CreateAttachments.
    /// </summary>
    public List<Aspose.Email.Attachment> Attachments(IDocumentProcess process, EmailNotificationSettings settings, bool originals = true)
        => CreateAttachments(process, settings, originals);
}

/// <summary>
/// xUnit makes a new instance for each test, so each test gets its own temp folder, and Dispose
/// deletes it with everything in it.
/// </summary>
public class MailNotifierBaseTests : IDisposable
{
    // Lower case throughout: GenerateLinkedResources lowercases image paths.
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    private readonly TestNotifier notifier = new() { FieldPop = new FieldPopulator() };

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Writes the text into the test folder and returns the full path. The method's name hides
    /// System.IO.File, hence the full name inside it.
    /// </summary>
    private string File(string name, string text = "data")
    {
        var path = Path.Combine(dir, name);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// logo.png is written beside body.html, the External body file. That keeps the relative src in
    /// the HTML next to it. The attachment keeps the file a.pdf but is shown as Invoice.pdf.
    /// </summary>
    private MailMessage Message()
    {
        File("logo.png", "png");
        var msg = new MailMessage("from@contoso.test", "to@contoso.test", "Report", "plain");
        var settings = new EmailNotificationSettings { BodyType = NotificationBodyType.External, OutgoingMailBody = File("body.html") };
        msg.HtmlBody = notifier.GenerateLinkedResources(msg, "<img src=\"logo.png\"><img src=\"https://x.test/a.png\">", settings);
        msg.Attachments.Add(new Aspose.Email.Attachment(File("a.pdf")) { Name = "Invoice.pdf" });
        return msg;
    }

    [Fact]
    public void GenerateLinkedResourcesEmbedsLocalImagesOnly()
    {
        var msg = Message();

        // The local image becomes cid:logo, its file name without the extension and without
        // quotes. The https image is left exactly as written and is not embedded.
        Assert.Equal("<img src=cid:logo><img src=\"https://x.test/a.png\">", msg.HtmlBody);
        Assert.Equal("logo", Assert.Single(msg.LinkedResources).ContentId);
    }

    [Fact]
    public void GenerateLinkedResourcesRejectsMissingAndUnknownImages()
    {
        var msg = new MailMessage("from@contoso.test", "to@contoso.test", "s", "b");
        var settings = new EmailNotificationSettings { BodyType = NotificationBodyType.Internal };
        // Internal body type with an absolute path to a file that was never written.
        var missing = Assert.Throws<Exception>(() => notifier.GenerateLinkedResources(msg, $"<img src=\"{dir}/none.png\">", settings));
        Assert.Contains("does not exist", missing.Message);
        // The file exists, but .svg is not an image type the helper recognises.
        var unknown = Assert.Throws<Exception>(() => notifier.GenerateLinkedResources(msg, $"<img src=\"{File("x.svg")}\">", settings));
        Assert.StartsWith("Unknown embedded image type", unknown.Message);
    }

    [Fact]
    public void CreateAttachmentsNamesOriginalsDocumentsAndMainObject()
    {
        // Two export documents: order.xml has two media and memo.txt has one.
        var process = new DocumentProcess
        {
            OriginalImportedFiles = { new WorkflowDocument { StoredFullName = File("stored.bin"), OriginalFileName = "/in/scan.tif" } },
            CurrentExportDocuments =
            {
                new WorkflowDocument { OriginalFileName = "order.xml", Media = { new Medium { FileName = File("1.pdf") }, new Medium { FileName = File("2.xml") } } },
                new WorkflowDocument { OriginalFileName = "memo.txt", Media = { new Medium { FileName = File("3.pdf") } } },
            },
            CurrentMainObjectPath = File("main.bin"),
            CurrentMainObjectName = "Mail",
            CurrentMessagePath = "/in/mail.eml",
        };
        var settings = new EmailNotificationSettings { IncludeOriginalAttachments = true, IncludeDocuments = true, DocumentNameFormat = "Doc {DocumentName}", IncludeOrgObjectAsAttachment = true };

        // Each name traced: the original uses the file part of OriginalFileName (scan.tif), not
        // the stored name. order's two media become order_1 and order_2, each keeping its medium's
        // extension. memo has one medium, so it gets no suffix. The main object takes
        // CurrentMainObjectName plus the extension of CurrentMessagePath (Mail.eml).
        Assert.Equal(new[] { "scan.tif", "Doc order_1.pdf", "Doc order_2.xml", "Doc memo.pdf", "Mail.eml" }, notifier.Attachments(process, settings).Select(a => a.Name));
        // Walking the documents leaves SelectedDocument null.
        Assert.Null(process.SelectedDocument);
        // With originals off, scan.tif drops out, leaving 4 of the 5.
        Assert.Equal(4, notifier.Attachments(process, settings, originals: false).Count);

        // Pointing the main object at a folder must fail with exactly this message.
        process.CurrentMainObjectPath = dir;
        Assert.Equal("Original object is a directory and cannot be added", Assert.Throws<Exception>(() => notifier.Attachments(process, settings)).Message);
    }

    [Fact]
    public void SaveMessageToPathWritesEachFormat()
    {
        var msg = Message();
        var name = Path.Combine(dir, "saved");

        // SaveMessageToPath returns the path it wrote. Each format is read back by a different
        // reader to check that the subject, the attachment and the embedded logo survive.
        var eml = MimeMessage.Load(notifier.SaveMessageToPath(msg, MessageSaveFormats.eml, name));
        Assert.Equal("Report", eml.Subject);
        Assert.Equal("Invoice.pdf", Assert.Single(eml.Attachments).ContentDisposition.FileName);
        Assert.Equal("logo", eml.BodyParts.Single(p => p.ContentType.MimeType == "image/png").ContentId);

        // In the msg file, the linked logo shows up as an attachment ahead of Invoice.pdf and
        // keeps its content id.
        using (var msgFile = new Storage.Message(notifier.SaveMessageToPath(msg, MessageSaveFormats.msg, name)))
        {
            Assert.Equal("Report", msgFile.Subject);
            Assert.Contains("cid:logo", msgFile.BodyHtml);
            var parts = msgFile.Attachments.Cast<Storage.Attachment>().ToList();
            Assert.Equal(new[] { "logo.png", "Invoice.pdf" }, parts.Select(a => a.FileName));
            Assert.Equal("logo", parts[0].ContentId);
        }

        // The mhtml body is multipart/related, with the HTML first and then the PNG.
        var mhtml = MimeMessage.Load(notifier.SaveMessageToPath(msg, MessageSaveFormats.mhtml, name));
        var related = Assert.IsType<MultipartRelated>(mhtml.Body);
        Assert.Equal(new[] { "text/html", "image/png" }, related.Select(p => p.ContentType.MimeType));

        // Casting 9 to the enum is expected to reach the NotImplementedException branch.
        Assert.Throws<NotImplementedException>(() => notifier.SaveMessageToPath(msg, (MessageSaveFormats)9, name));
    }

    [Fact]
    public void SaveMessageToPathWithOptionsTakesTheExtensionFromTheOptionsType()
    {
        var msg = Message();
        var name = Path.Combine(dir, "saved");

        // The extension comes from the options type: .html, .mhtml and .msg. The html and msg
        // files share one base name, while the mht one gets a 2.
        notifier.SaveMessageToPath(msg, new HtmlSaveOptions(), name);
        notifier.SaveMessageToPath(msg, new MhtSaveOptions(), name + "2");
        notifier.SaveMessageToPath(msg, new MsgSaveOptions(MailMessageSaveType.OutlookMessageFormatUnicode), name);

        // The html file holds exactly the HtmlBody, cid reference included.
        Assert.Equal(msg.HtmlBody, System.IO.File.ReadAllText(name + ".html"));
        Assert.IsType<MultipartRelated>(MimeMessage.Load(name + "2.mhtml").Body);
        // Exactly three files start with "saved". Order sorts them so the check does not depend on
        // listing order.
        Assert.Equal(new[] { "saved.html", "saved.msg", "saved2.mhtml" }, Directory.GetFiles(dir, "saved*").Select(Path.GetFileName).Order());
    }
}
