using CalriRel.Models;
using MailKit;
using MailKit.Security;

namespace CalriRel.Services.Smtp;

/// <summary>Shared connection and authentication steps for the MailKit transports.</summary>
internal static class MailKitConnection
{
    /// <summary>
    /// Connects to the server, authenticates against the first mechanism it advertises
    /// and leaves it ready. Every MailKit client (SMTP, IMAP, POP3) derives from
    /// <see cref="IMailService"/>, which is the type that exposes authentication.
    /// </summary>
    public static async Task ConnectAndAuthenticateAsync(IMailService client, MailServerOptions server, int timeoutSeconds, CancellationToken ct)
    {
        // MailKit's Timeout is in milliseconds, e.g. 30 seconds becomes 30000.
        client.Timeout = timeoutSeconds * 1000;
        client.CheckCertificateRevocation = false;

        if (server.AcceptAllCertificates)
        {
            client.ServerCertificateValidationCallback = static (_, _, _, _) => true;
        }

        await client.ConnectAsync(server.Host, server.Port, ToSecureSocketOptions(server.Security), ct).ConfigureAwait(false);

        // Without a username the client stays connected but unauthenticated.
        if (string.IsNullOrWhiteSpace(server.Username))
        {
            return;
        }

        // XOAUTH2 expects an access token instead of a password and is not supported here,
        // so it is removed from the advertised mechanisms to avoid attempting it.
        client.AuthenticationMechanisms.Remove("XOAUTH2");

        // The advertised mechanisms are only known after ConnectAsync, and IsSecure reflects the
        // TLS state once connected, so these checks must follow it.
        if (client.IsSecure && (client.AuthenticationMechanisms.Contains("PLAIN") || client.AuthenticationMechanisms.Contains("LOGIN")))
        {
            // Both mechanisms send the credentials in cleartext, which the encrypted channel
            // protects, so removing the challenge-response ones keeps the negotiated flow simple.
            // Without encryption they stay, so the password does not cross the network in clear.
            client.AuthenticationMechanisms.Remove("CRAM-MD5");
            client.AuthenticationMechanisms.Remove("DIGEST-MD5");
        }

        // Authenticates with the mechanisms left in the list; a rejection surfaces as
        // AuthenticationException.
        await client.AuthenticateAsync(server.Username, server.Password, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Unknown values fall back to Auto, which leaves MailKit to choose the mode from the port.
    /// </summary>
    public static SecureSocketOptions ToSecureSocketOptions(EmailSecurity security) => security switch
    {
        EmailSecurity.None => SecureSocketOptions.None,
        EmailSecurity.SslOnConnect => SecureSocketOptions.SslOnConnect,
        EmailSecurity.StartTls => SecureSocketOptions.StartTls,
        EmailSecurity.StartTlsWhenAvailable => SecureSocketOptions.StartTlsWhenAvailable,
        _ => SecureSocketOptions.Auto
    };

    /// <summary>Releases the connection without masking the error that made the caller bail out.</summary>
    public static async Task DisconnectQuietlyAsync(IMailService client)
    {
        try
        {
            if (client.IsConnected)
            {
                // Passing true sends the protocol's quit command first; CancellationToken.None
                // lets the release run even when the caller's token is already cancelled.
                await client.DisconnectAsync(true, CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The session is already broken; the caller already got the original failure.
        }
    }
}
