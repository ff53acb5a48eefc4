/*
 * Example: does the host's part for one notification. Reads an outgoing mail connection from a
 * JSON file, builds a message with an HTML body file and its local images embedded, attaches the
 * given files as one exported document, saves a copy and sends it.
 *
 * Usage: SendMail <settings.json> <to> <body.html> <eml|msg|mhtml> <save-folder> [file ...]
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Aspose.Email;
using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;
using LantaNix;
using LantaNix.Settings;

if (args.Length < 5)
{
    Console.Error.WriteLine("Usage: SendMail <settings.json> <to> <body.html> <eml|msg|mhtml> <save-folder> [file ...]");
    return 2;
}

var settings = JsonSerializer.Deserialize<OutgoingMailSettings>(File.ReadAllText(args[0]), new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } })!;
var process = new DocumentProcess();
if (args.Length > 5)
{
    process.CurrentExportDocuments.Add(new WorkflowDocument
    {
        OriginalFileName = Path.GetFileName(args[5]),
        Media = args[5..].Select(file => new Medium { FileName = Path.GetFullPath(file) }).ToList(),
    });
}

using var notifier = new SendMailNotifier(settings, args[1], Path.GetFullPath(args[2]), Enum.Parse<MessageSaveFormats>(args[3]), args[4]);
try
{
    return notifier.Execute(process, new SettingsProfile(), new FieldPopulator()) ? 0 : 1;
}
catch (Exception ex)
{
    for (var inner = ex; inner != null; inner = inner.InnerException)
    {
        Console.Error.WriteLine((inner == ex ? "Sending failed: " : "  ") + inner.Message);
    }
    return 1;
}

/// <summary>A notification activity as a host would run it.</summary>
internal class SendMailNotifier(OutgoingMailSettings outgoing, string to, string bodyFile, MessageSaveFormats format, string saveFolder)
    : MailNotifierBase(null, 1, CancellationToken.None)
{
    public override bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
    {
        FieldPop = pop;
        var notification = new EmailNotificationSettings
        {
            BodyType = NotificationBodyType.External,
            OutgoingMailBody = bodyFile,
            IncludeDocuments = true,
            DocumentNameFormat = "Copy of {DocumentName}",
        };
        var msg = new MailMessage(outgoing.From, to, "Notification from the SendMail example", "See the HTML body.");
        msg.HtmlBody = GenerateLinkedResources(msg, File.ReadAllText(bodyFile), notification);
        msg.Attachments.AddRange(CreateAttachments(docProcess, notification, false));

        Directory.CreateDirectory(saveFolder);
        Console.WriteLine("Saved " + SaveMessageToPath(msg, format, Path.Combine(saveFolder, "message")));
        OutgoingMailSender.Send(outgoing, msg, ct, Console.WriteLine, allowInteractiveGraphDeviceCode: true);
        Console.WriteLine("Sent to " + to);
        return true;
    }
}
