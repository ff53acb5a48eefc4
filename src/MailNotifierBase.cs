/*
 * Provides shared helpers for workflow activities that send notification e-mails.
 * GenerateLinkedResources rewrites local image references in the HTML body into inline cid
 * resources attached to the message. CreateAttachments gathers the imported originals, the media
 * files of each exported document and the main object. It temporarily sets the process's selected
 * document so FieldPop can resolve the attachment name format. The SaveMessageToPath overloads
 * write the finished message to disk with an extension chosen by save type. Subclasses implement
 * Execute, and their constructors store the progress reporter, process ID and cancellation token
 * for it.
 */
using Aspose.Email;
using Aspose.Email.Clients;

using LantaNix.Settings;

using CECommon;
using CECommon.Interfaces;
using CECommon.Settings;
using CECommon.Structures;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace LantaNix;

public abstract class MailNotifierBase : IActivity, IDisposable
{
    protected IProgress<CECommon.Structures.ProgressMessage>? progress;
    protected int processId;
    protected CancellationToken ct;

    /// <summary>
    /// Must be assigned before CreateAttachments runs with IncludeDocuments on, because attachment
    /// names are built through it.
    /// </summary>
    public IFieldPopulator FieldPop { get; set; }

    public MailNotifierBase(IProgress<CECommon.Structures.ProgressMessage>? progress, int processId, CancellationToken ct)
    {
        this.progress = progress;
        this.processId = processId;
        this.ct = ct;
    }

    public abstract bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop);

    protected internal string GenerateLinkedResources(MailMessage msg, string BodyHeader, EmailNotificationSettings settings)
    {
        // The lazy match stops at the first closing double quote; src values in single quotes are
        // not matched.
        string resolveImagePattern = "<img src=\".*?\"";
        foreach (Match match in Regex.Matches(BodyHeader, resolveImagePattern))
        {
            // Strips the tag prefix and quotes and lowercases the path, e.g. <img src="Logo.PNG"
            // becomes logo.png, so the extension switch below works regardless of case.
            var linkedImage = match.Value.Replace("<img src=", "").Replace("'", "").Replace("\"", "").ToLower();
            // Images with http or https addresses are left as remote links and not embedded.
            if (!match.Value.ToLower().Contains("http://") && !match.Value.ToLower().Contains("https://"))
            {
                // With an external body file, relative image paths are resolved against that
                // file's folder.
                if (!Path.IsPathRooted(linkedImage) && settings.BodyType == NotificationBodyType.External)
                {
                    var path = Path.GetDirectoryName(settings.OutgoingMailBody);
                    linkedImage = Path.Combine(path, linkedImage);
                }

                // A missing local image throws and stops the whole notification rather than
                // sending a broken image.
                if (!File.Exists(linkedImage))
                {
                    throw new Exception("Embedded image '" + linkedImage + "' does not exist");
                }

                var extension = Path.GetExtension(linkedImage);
                string contentType;
                // Only these extensions are embedded; any other local image type throws.
                switch (extension)
                {
                    case ".jpg":
                    case ".jpeg":
                        contentType = "image/jpeg";
                        break;
                    case ".png":
                        contentType = "image/png";
                        break;
                    case ".bmp":
                        contentType = "image/bmp";
                        break;
                    case ".gif":
                        contentType = "image/gif";
                        break;
                    case ".tif":
                    case ".tiff":
                        contentType = "image/tiff";
                        break;
                    case ".wmf":
                        contentType = "image/x-wmf";
                        break;
                    default:
                        throw new Exception("Unknown embedded image type: " + linkedImage);
                }

                LinkedResource resource = new(linkedImage, contentType);
                // The content ID is the file name without its extension, e.g. logo.png gets ID
                // "logo".
                resource.ContentId = Path.GetFileNameWithoutExtension(linkedImage);
                // Replaces every occurrence of the matched text, including its closing quote, e.g.
                // <img src="logo.png" becomes <img src=cid:logo.
                BodyHeader = BodyHeader.Replace(match.Value, "<img src=cid:" + resource.ContentId);
                msg.LinkedResources.Add(resource);
            }
        }

        // Callers must use the returned string; the HTML passed in is not modified.
        return BodyHeader;
    }

    protected virtual List<Attachment> CreateAttachments(IDocumentProcess docProcess, EmailNotificationSettings emailNotificationSettings, bool canIncludeOriginals)
    {
        List<Attachment> attachmentList = new();

        foreach (WorkflowDocument ImportedFile in docProcess.OriginalImportedFiles)
        {
            // Originals are added only when both the setting and the caller's canIncludeOriginals
            // flag are true.
            if (emailNotificationSettings.IncludeOriginalAttachments & canIncludeOriginals)
            {
                // Reads the stored copy but names the attachment after the file name the document
                // was imported with.
                Attachment att = new(ImportedFile.StoredFullName);
                att.Name = Path.GetFileName(ImportedFile.OriginalFileName);
                attachmentList.Add(att);
            }
        }

        if (emailNotificationSettings.IncludeDocuments)
        {
            foreach (WorkflowDocument Doc in docProcess.CurrentExportDocuments)
            {
                // Selects the document so ConvertPath resolves name fields against it; the
                // selection is cleared after its media are added.
                docProcess.SelectedDocument = Doc;
                int mediumNumber = 0;
                foreach (Medium Med in Doc.Media)
                {
                    mediumNumber++;
                    Attachment att = new(Med.FileName);
                    // A document with several media gets numbered names, e.g. format "Invoice"
                    // with two PDFs gives Invoice_1.pdf and Invoice_2.pdf, while a single PDF
                    // gives Invoice.pdf.
                    if (Doc.Media.Count > 1)
                    {
                        att.Name = FieldPop.ConvertPath(emailNotificationSettings.DocumentNameFormat, docProcess) + "_" + mediumNumber.ToString() + Path.GetExtension(Med.FileName);
                    }
                    else
                    {
                        att.Name = FieldPop.ConvertPath(emailNotificationSettings.DocumentNameFormat, docProcess) + Path.GetExtension(Med.FileName);
                    }

                    attachmentList.Add(att);
                }

                docProcess.SelectedDocument = null;
            }
        }

        if (emailNotificationSettings.IncludeOrgObjectAsAttachment)
        {
            // GetAttributes throws if the path does not exist; an existing directory is rejected
            // with its own message.
            if ((File.GetAttributes(docProcess.CurrentMainObjectPath) & FileAttributes.Directory) == FileAttributes.Directory)
            {
                throw new Exception("Original object is a directory and cannot be added");
            }

            Attachment att = new(docProcess.CurrentMainObjectPath);
            // The name takes its extension from CurrentMessagePath, not from the main object file
            // itself.
            att.Name = docProcess.CurrentMainObjectName + Path.GetExtension(docProcess.CurrentMessagePath);
            attachmentList.Add(att);
        }

        return attachmentList;
    }

    /// <summary>
    /// The file extension follows the runtime type of the options; options of any other type save
    /// nothing.
    /// </summary>
    protected internal void SaveMessageToPath(MailMessage msg, SaveOptions saveType, string fileName)
    {
        if (saveType is EmlSaveOptions)
        {
            msg.Save(fileName + ".eml", saveType);
        }

        if (saveType is MsgSaveOptions)
        {
            msg.Save(fileName + ".msg", saveType);
        }

        if (saveType is HtmlSaveOptions)
        {
            msg.Save(fileName + ".html", saveType);
        }

        if (saveType is MhtSaveOptions)
        {
            msg.Save(fileName + ".mhtml", saveType);
        }
    }

    /// <summary>
    /// Uses fixed preservation options for each format and returns the full path written, i.e.
    /// fileName plus the extension.
    /// </summary>
    protected internal string SaveMessageToPath(MailMessage msg, MessageSaveFormats saveType, string fileName)
    {
        switch (saveType)
        {
            case MessageSaveFormats.eml:
                EmlSaveOptions emlsave = new(MailMessageSaveType.EmlFormat) { PreserveSignedContent = true, PreserveEmbeddedMessageFormat = true };
                msg.Save(fileName + ".eml", emlsave);
                return fileName + ".eml";
            case MessageSaveFormats.msg:
                MsgSaveOptions msgsave = new(MailMessageSaveType.OutlookMessageFormatUnicode) { PreserveOriginalDates = true, PreserveSignature = true };
                msg.Save(fileName + ".msg", msgsave);
                return fileName + ".msg";
            case MessageSaveFormats.mhtml:
                MhtSaveOptions mhtsave = new() { MailMessageSaveType = MailMessageSaveType.MHtmlFormat, PreserveOriginalBoundaries = true, PreserveOriginalDate = true };
                msg.Save(fileName + ".mhtml", mhtsave);
                return fileName + ".mhtml";
            default:
                // Any enum value not handled above throws rather than silently skipping the save.
                throw new NotImplementedException("Unknown message save format " + saveType.ToString());
        }
    }

    public void Dispose()
    {
    }
}
