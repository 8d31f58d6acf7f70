/*
 * Sends an EmailMessage over SMTP with MailKit. It first checks that a host is configured, then
 * validates and builds the MIME message. In test mode it returns a simulated accepted result at
 * that point; otherwise it takes a new client from the factory, connects, authenticates and sends.
 * SendCoreAsync chooses between MailKit's header-derived envelope and an explicit envelope sender,
 * and it turns a mid-send IO or protocol failure into a transport exception that says delivery is
 * uncertain. Exceptions that MailKitErrorMapper.ShouldMap accepts are logged and rethrown in
 * mapped form, and the finally block disconnects the client quietly on both success and failure.
 */
using CalriRel.Interfaces;
using CalriRel.Models;
using MailKit;
using MailKit.Net.Smtp;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace CalriRel.Services.Smtp;

/// <summary>
/// Envía correo a través de un servidor SMTP usando MailKit. Un cliente para la
/// conexión: <see cref="ISmtpClient"/> no admite llamadas simultáneas.
/// </summary>
public sealed partial class SmtpEmailSender : IEmailSender
{
    private readonly ISmtpClientFactory _clientFactory;
    private readonly CalriRelOptions _options;
    private readonly ILogger _logger;

    public SmtpEmailSender(
        ISmtpClientFactory clientFactory,
        CalriRelOptions options,
        ILogger<SmtpEmailSender>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(clientFactory);
        ArgumentNullException.ThrowIfNull(options);

        _clientFactory = clientFactory;
        _options = options;
        // The logger is optional and falls back to a no-op instance, so the log calls below never
        // need a null check.
        _logger = logger ?? NullLogger<SmtpEmailSender>.Instance;
    }

    /// <inheritdoc />
    public EmailProvider Provider => EmailProvider.Smtp;

    /// <inheritdoc />
    public async Task<SendEmailResult> SendAsync(EmailMessage message, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(message);

        // The configuration is checked before the message is validated, so a missing host is
        // reported even when the message itself is also invalid.
        if (!_options.Smtp.IsConfigured())
        {
            throw new EmailConfigurationException(
                "No hay servidor SMTP configurado. Indica CalriRel:Smtp:Host.",
                EmailProvider.Smtp);
        }

        MimeMessageBuilder.Validate(message, _options);
        var mime = await MimeMessageBuilder.BuildAsync(message, _options, ct).ConfigureAwait(false);

        // This count is used only for logging, and Bcc is included so it covers every envelope
        // recipient: 2 To, 1 Cc and 0 Bcc give 3.
        var recipientCount = mime.To.Count + mime.Cc.Count + mime.Bcc.Count;

        // Test mode returns after validation and building, so message errors still surface, but no
        // client is created and no connection is opened. WasSimulated lets callers tell this
        // result apart from a real acceptance.
        if (_options.TestMode)
        {
            LogTestModeSkip(_logger, recipientCount, mime.MessageId);
            return new SendEmailResult
            {
                Status = EmailSendStatus.Accepted,
                MessageId = mime.MessageId,
                Provider = EmailProvider.Smtp,
                WasSimulated = true,
                ProviderResponse = "Modo de pruebas: el mensaje no se ha entregado.",
            };
        }

        LogSendStarted(_logger, recipientCount, _options.Smtp.Host);

        // A fresh client is created for each send because one ISmtpClient cannot serve concurrent
        // calls. The using declaration disposes it after the finally block has disconnected it.
        using var client = _clientFactory.Create();

        try
        {
            await MailKitConnection.ConnectAndAuthenticateAsync(
                client, _options.Smtp, _options.TimeoutSeconds, ct).ConfigureAwait(false);

            var providerResponse = await SendCoreAsync(client, mime, ct).ConfigureAwait(false);

            LogSendSucceeded(_logger, mime.MessageId);

            return new SendEmailResult
            {
                Status = EmailSendStatus.Accepted,
                MessageId = mime.MessageId,
                ProviderResponse = providerResponse,
                Provider = EmailProvider.Smtp,
            };
        }
        catch (Exception ex) when (MailKitErrorMapper.ShouldMap(ex))
        {
            // The log entry records the original exception, while the caller receives the mapped
            // one.
            var mapped = MailKitErrorMapper.Map(ex, "send", EmailProvider.Smtp);
            LogSendFailed(_logger, mime.MessageId, ex);
            throw mapped;
        }
        finally
        {
            // Despedida acotada y tragada por seguridad: se ejecuta en la ruta de
            // error y éxito, y un fallo al desconectar no puede tapar lo que importa.
            await MailKitConnection.DisconnectQuietlyAsync(client).ConfigureAwait(false);
        }
    }

    private async Task<string> SendCoreAsync(ISmtpClient client, MimeKit.MimeMessage mime, CancellationToken ct)
    {
        try
        {
            // With no explicit envelope sender, MailKit takes the sender and recipients from the
            // message headers.
            if (string.IsNullOrWhiteSpace(_options.Smtp.EnvelopeFrom))
            {
                return await client.SendAsync(mime, ct).ConfigureAwait(false);
            }

            // Sobre SMTP explícito: el remitente del sobre va separado del
            // cabecero From. Se conserva el cabecero que el cliente eligió a
            // propósito.
            var envelopeFrom = MimeKit.MailboxAddress.Parse(_options.Smtp.EnvelopeFrom);
            // An explicit envelope needs an explicit recipient list. Bcc mailboxes are appended so
            // they still receive the message: To a, Cc b and Bcc c give [a, b, c].
            var recipients = mime.To.Mailboxes.Concat(mime.Cc.Mailboxes).Concat(mime.Bcc.Mailboxes).ToArray();

            return await client.SendAsync(mime, envelopeFrom, recipients, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or SmtpProtocolException)
        {
            // La conexión se cortó o el protocolo se rompió a mitad del envío: el
            // mensaje pudo haber llegado a entregarse aunque no haya confirmación.
            // Reintentarlo a ciegas arriesgaría un duplicado, así que la excepción
            // deja constancia explícita de ese estado incierto.
            LogSendOutcomeUnknown(_logger, mime.MessageId, ex);
            throw new EmailTransportException(
                $"La conexión se interrumpió durante el envío y el servidor no llegó a confirmarlo. El mensaje {mime.MessageId} puede haberse entregado: comprueba el buzón antes de reintentar.",
                EmailProvider.Smtp,
                "send",
                innerException: ex);
        }
    }

    /// <summary>
    /// These logging methods are source-generated from the LoggerMessage attribute, with event ids
    /// 1100 to 1104. The Debug-level entries are emitted only when Debug is enabled.
    /// </summary>
    [LoggerMessage(
        EventId = 1100,
        EventName = "SendStarted",
        Level = LogLevel.Debug,
        Message = "Enviando correo por SMTP a {recipientCount} destinatarios mediante {host}")]
    private static partial void LogSendStarted(
        ILogger logger, int recipientCount, string host);

    [LoggerMessage(
        EventId = 1101,
        EventName = "SendSucceeded",
        Level = LogLevel.Debug,
        Message = "El servidor SMTP aceptó el mensaje {messageId}")]
    private static partial void LogSendSucceeded(
        ILogger logger, string messageId);

    [LoggerMessage(
        EventId = 1102,
        EventName = "SendFailed",
        Level = LogLevel.Debug,
        Message = "Falló el envío del mensaje {messageId}. La excepción se propagará al consumidor")]
    private static partial void LogSendFailed(
        ILogger logger, string messageId, Exception exception);

    /// <summary>
    /// This entry is logged at Warning level, unlike the Debug-level failure entry, because an
    /// uncertain delivery needs a person to check the mailbox before any retry.
    /// </summary>
    [LoggerMessage(
        EventId = 1103,
        EventName = "SendOutcomeUnknown",
        Level = LogLevel.Warning,
        Message = "La conexión se interrumpió tras transmitir el mensaje {messageId}; puede haberse entregado")]
    private static partial void LogSendOutcomeUnknown(
        ILogger logger, string messageId, Exception exception);

    /// <summary>
    /// The parameter order is the recipient count followed by the message id, and the call in the
    /// test-mode branch passes them in that order.
    /// </summary>
    [LoggerMessage(
        EventId = 1104,
        EventName = "TestModeSkip",
        Level = LogLevel.Information,
        Message = "Modo de pruebas activo: no se entrega el mensaje {messageId} a sus {recipientCount} destinatarios")]
    private static partial void LogTestModeSkip(
        ILogger logger, int recipientCount, string messageId);
}
