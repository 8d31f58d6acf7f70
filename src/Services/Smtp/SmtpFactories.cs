using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;

namespace CalriRel.Services.Smtp;

/// <summary>Creates SMTP clients.</summary>
public interface ISmtpClientFactory
{
    /// <summary>Creates an SMTP client.</summary>
    ISmtpClient Create();
}

/// <summary>Creates IMAP clients.</summary>
public interface IImapClientFactory
{
    /// <summary>Creates an IMAP client.</summary>
    IImapClient Create();
}

/// <summary>Creates POP3 clients.</summary>
public interface IPop3ClientFactory
{
    /// <summary>Creates a POP3 client.</summary>
    IPop3Client Create();
}
