namespace CalriRel.Models;

/// <summary>Provider implementations supported by CalriRel.</summary>
public enum EmailProvider
{
    /// <summary>Generic SMTP sender.</summary>
    Smtp,
    /// <summary>Google Gmail API.</summary>
    Gmail,
    /// <summary>Microsoft 365 through Microsoft Graph.</summary>
    Microsoft365
}

/// <summary>TLS modes accepted for SMTP transports.</summary>
public enum EmailSecurity
{
    /// <summary>Use automatic TLS negotiation.</summary>
    Auto,
    /// <summary>Do not use TLS.</summary>
    None,
    /// <summary>Use implicit TLS from connection establishment.</summary>
    SslOnConnect,
    /// <summary>Require StartTLS.</summary>
    StartTls,
    /// <summary>Use StartTLS when the server offers it.</summary>
    StartTlsWhenAvailable
}

/// <summary>Portable mailbox folder aliases resolved by each provider.</summary>
public enum WellKnownFolder
{
    /// <summary>Mailbox inbox.</summary>
    Inbox,
    /// <summary>Sent mail folder.</summary>
    Sent,
    /// <summary>Draft messages.</summary>
    Drafts,
    /// <summary>Deleted or trash messages.</summary>
    Trash,
    /// <summary>Spam or junk messages.</summary>
    Junk,
    /// <summary>Archived messages.</summary>
    Archive
}

/// <summary>Kinds of reader implementations.</summary>
public enum EmailReaderKind
{
    /// <summary>IMAP reader.</summary>
    Imap,
    /// <summary>POP3 reader.</summary>
    Pop3,
    /// <summary>No reader configured.</summary>
    None
}

/// <summary>Result status reported for accepted or rejected recipients.</summary>
public enum EmailSendStatus
{
    /// <summary>The recipient was accepted for delivery.</summary>
    Accepted,
    /// <summary>The recipient was rejected by the transport.</summary>
    Rejected,
    /// <summary>The transport did not report a definitive recipient status.</summary>
    Unknown
}
