/*
 * Settings of an outgoing mail connection: which route OutgoingMailSender takes (SMTP, Exchange
 * Web Services or Microsoft Graph), the server, the account and the app registration it signs in
 * with.
 */
namespace LantaNix.Settings;

/// <summary>One outgoing mail connection as configured by the user.</summary>
public class OutgoingMailSettings
{
    /// <summary>Identifies the connection; names its token cache and device sign-in record.</summary>
    public Guid Id { get; set; }
    public string Name { get; set; }
    public OutgoingMailTypes ConnectionType { get; set; }
    /// <summary>The SMTP host, or the EWS URL for Exchange.</summary>
    public string HostName { get; set; }
    public int Port { get; set; }
    public string UserName { get; set; }
    public string PassWord { get; set; }
    public string Domain { get; set; }
    public bool IsWindowsAuthentication { get; set; }
    /// <summary>The sender address; the mailbox that app-only Exchange and Graph requests act for.</summary>
    public string From { get; set; }
    public ExchangeMailProtocols ExchangeMailProtocol { get; set; }
    public ExchangeAuthTypes ExchangeAuthType { get; set; }
    public MsGraphAuthTypes MsGraphAuthType { get; set; }
    public string TenantId { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
}

public enum OutgoingMailTypes
{
    Smtp,
    Exchange
}

public enum ExchangeMailProtocols
{
    Ews,
    MsGraph
}

public enum ExchangeAuthTypes
{
    /// <summary>User name and password, or the Windows account.</summary>
    Basic,
    /// <summary>A delegated token for the user, got with the user's password.</summary>
    ApiOwnerUser,
    /// <summary>An app-only token acting for the From mailbox.</summary>
    ApiAppUser
}

public enum MsGraphAuthTypes
{
    ClientCredentialsApplication,
    ResourceOwnerPasswordCredentials,
    DeviceCodeOAuth2
}
