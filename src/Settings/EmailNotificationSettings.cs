/*
 * Settings of a notification e-mail: where its body comes from and which files go with it.
 */
namespace LantaNix.Settings;

/// <summary>What a notification activity puts into its message.</summary>
public class EmailNotificationSettings
{
    public NotificationBodyType BodyType { get; set; }
    /// <summary>The body text, or with an External body type the path of the body file.</summary>
    public string OutgoingMailBody { get; set; }
    public bool IncludeOriginalAttachments { get; set; }
    public bool IncludeDocuments { get; set; }
    /// <summary>The attachment name format of exported documents, with the host's name fields.</summary>
    public string DocumentNameFormat { get; set; }
    public bool IncludeOrgObjectAsAttachment { get; set; }
}

public enum NotificationBodyType
{
    Internal,
    External
}

/// <summary>The file formats a message can be saved in.</summary>
public enum MessageSaveFormats
{
    eml,
    msg,
    mhtml
}
