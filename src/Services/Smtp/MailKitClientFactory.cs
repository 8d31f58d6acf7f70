using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;

namespace CalriRel.Services.Smtp;

/// <summary>
/// Default implementation of the protocol factories, backed by MailKit.
/// Inject a different implementation to replace the transport in tests.
/// </summary>
public sealed class MailKitClientFactory : ISmtpClientFactory, IImapClientFactory, IPop3ClientFactory
{
    /// <summary>
    /// Each call returns a new, unconnected client that the caller owns and disposes.
    /// </summary>
    ISmtpClient ISmtpClientFactory.Create() => new SmtpClient();

    IImapClient IImapClientFactory.Create() => new ImapClient();

    IPop3Client IPop3ClientFactory.Create() => new Pop3Client();
}
