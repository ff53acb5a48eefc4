/*
 * Stand-in for the paid mail library's message model: a message with its text and HTML bodies,
 * attachments and inline linked resources, saved as EML, Outlook MSG, MHTML or HTML. The MIME
 * work is handed to MimeKit and the MSG work to MsgKit.
 */
using MimeKit;

namespace Aspose.Email;

/// <summary>An e-mail message.</summary>
public class MailMessage
{
    public MailMessage(string from, string to, string subject, string body)
    {
        From = from;
        To = to;
        Subject = subject;
        Body = body;
    }

    public string From { get; set; }
    /// <summary>One or more addresses, separated by commas.</summary>
    public string To { get; set; }
    public string Subject { get; set; }
    public string Body { get; set; }
    public string? HtmlBody { get; set; }
    public List<Attachment> Attachments { get; } = new();
    public List<LinkedResource> LinkedResources { get; } = new();

    public void Save(string fileName, SaveOptions options)
    {
        using var stream = File.Create(fileName);
        Save(stream, options);
    }

    public void Save(Stream stream, SaveOptions options)
    {
        switch (options.MailMessageSaveType)
        {
            case MailMessageSaveType.OutlookMessageFormatUnicode:
                SaveMsg(stream);
                break;
            case MailMessageSaveType.MHtmlFormat:
                // MHTML is the HTML body with its linked resources, without text body or attachments.
                ToMime(false).WriteTo(stream);
                break;
            case MailMessageSaveType.HtmlFormat:
                stream.Write(System.Text.Encoding.UTF8.GetBytes(HtmlBody ?? Body));
                break;
            default:
                ToMime(true).WriteTo(stream);
                break;
        }
    }

    /// <summary>The message as MIME; linked resources go inline under their Content-ID.</summary>
    internal MimeMessage ToMime(bool complete = true)
    {
        var builder = new BodyBuilder { HtmlBody = HtmlBody };
        if (complete)
        {
            builder.TextBody = Body;
            foreach (var attachment in Attachments)
            {
                builder.Attachments.Add(attachment.Name, attachment.Content);
            }
        }
        foreach (var resource in LinkedResources)
        {
            var part = builder.LinkedResources.Add(resource.FileName, resource.Content, ContentType.Parse(resource.ContentType));
            part.ContentId = resource.ContentId;
        }

        var mime = new MimeMessage { Subject = Subject, Body = builder.ToMessageBody() };
        mime.From.Add(MailboxAddress.Parse(From));
        mime.To.AddRange(InternetAddressList.Parse(To));
        return mime;
    }

    private void SaveMsg(Stream stream)
    {
        using var msg = new MsgKit.Email(new MsgKit.Sender(From, From), Subject);
        foreach (var to in InternetAddressList.Parse(To).Mailboxes)
        {
            msg.Recipients.AddTo(to.Address, to.Name);
        }
        msg.BodyText = Body;
        msg.BodyHtml = HtmlBody;
        foreach (var resource in LinkedResources)
        {
            msg.Attachments.Add(new MemoryStream(resource.Content), resource.FileName, -1, true, resource.ContentId);
        }
        foreach (var attachment in Attachments)
        {
            msg.Attachments.Add(new MemoryStream(attachment.Content), attachment.Name);
        }
        msg.Save(stream);
    }
}

/// <summary>A file attached to a message; its content is read when it is created.</summary>
public class Attachment
{
    public Attachment(string fileName)
    {
        Content = File.ReadAllBytes(fileName);
        Name = Path.GetFileName(fileName);
    }

    /// <summary>The name the recipient sees.</summary>
    public string Name { get; set; }
    internal byte[] Content { get; }
}

/// <summary>A file shown inside the HTML body, referenced there as cid:ContentId.</summary>
public class LinkedResource
{
    public LinkedResource(string fileName, string contentType)
    {
        Content = File.ReadAllBytes(fileName);
        FileName = Path.GetFileName(fileName);
        ContentType = contentType;
    }

    public string? ContentId { get; set; }
    internal string FileName { get; }
    internal string ContentType { get; }
    internal byte[] Content { get; }
}
