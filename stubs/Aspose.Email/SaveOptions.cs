/*
 * Stand-in for the paid mail library's save options: each kind names the file format that
 * MailMessage.Save writes. The Preserve flags are kept as set; they do not change the output.
 */
namespace Aspose.Email;

public enum MailMessageSaveType
{
    EmlFormat,
    OutlookMessageFormatUnicode,
    MHtmlFormat,
    HtmlFormat
}

/// <summary>Says in which format a message is saved.</summary>
public abstract class SaveOptions
{
    public static SaveOptions DefaultEml => new EmlSaveOptions(MailMessageSaveType.EmlFormat);

    public MailMessageSaveType MailMessageSaveType { get; set; }
}

public class EmlSaveOptions : SaveOptions
{
    public EmlSaveOptions(MailMessageSaveType saveType) => MailMessageSaveType = saveType;

    public bool PreserveSignedContent { get; set; }
    public bool PreserveEmbeddedMessageFormat { get; set; }
}

public class MsgSaveOptions : SaveOptions
{
    public MsgSaveOptions(MailMessageSaveType saveType) => MailMessageSaveType = saveType;

    public bool PreserveOriginalDates { get; set; }
    public bool PreserveSignature { get; set; }
}

/// <summary>Saves the HTML body alone as an HTML file.</summary>
public class HtmlSaveOptions : SaveOptions
{
    public HtmlSaveOptions() => MailMessageSaveType = MailMessageSaveType.HtmlFormat;
}

/// <summary>Saves the HTML body with its linked resources as one MHTML file.</summary>
public class MhtSaveOptions : SaveOptions
{
    public MhtSaveOptions() => MailMessageSaveType = MailMessageSaveType.MHtmlFormat;

    public bool PreserveOriginalBoundaries { get; set; }
    public bool PreserveOriginalDate { get; set; }
}
