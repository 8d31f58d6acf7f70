/*
 * Turns MailKit, socket and I/O failures into the application's exception types, with a Spanish
 * user-facing message that names the operation and keeps the original exception as the inner one.
 * Callers are expected to check ShouldMap first, so that exceptions that are already translated,
 * and cancellations, pass through unchanged. SMTP replies also carry their numeric status, when it
 * matches an HttpStatusCode value, and a transient flag taken from the reply class.
 */
using CalriRel.Models;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;
using System.Globalization;
using System.Net;

namespace CalriRel.Services.Smtp;

/// <summary>Translates MailKit exceptions into the application's error model.</summary>
internal static class MailKitErrorMapper
{
    /// <summary>
    /// The provider defaults to SMTP, so IMAP and POP3 callers must pass their own provider for the
    /// resulting error to be attributed correctly.
    /// </summary>
    public static CalriRelException Map(Exception exception, string operation, EmailProvider provider = EmailProvider.Smtp)
    {
        // Arms are tested from top to bottom and the first type match wins, so a more specific
        // exception type must stay above any base type it derives from. Anything unmatched becomes
        // a plain CalriRelException that is not marked transient.
        return exception switch
        {
            AuthenticationException ex => new EmailAuthenticationException(
                $"El servidor rechazó las credenciales al ejecutar '{operation}'. Comprueba el usuario y la contraseña; si la cuenta tiene verificación en dos pasos, necesitas una contraseña de aplicación.",
                provider, operation, ex),

            ServiceNotAuthenticatedException ex => new EmailAuthenticationException(
                $"El servidor exige autenticación para '{operation}' y no se han indicado credenciales.",
                provider, operation, ex),

            SslHandshakeException ex => new EmailTransportException(
                $"No se pudo establecer el canal TLS en '{operation}'. Revisa el puerto y el modo de cifrado configurados: un puerto de TLS implícito con STARTTLS, o al revés, produce este error.",
                provider, operation, innerException: ex),

            SmtpCommandException ex => new EmailTransportException(
                $"El servidor SMTP rechazó la operación '{operation}': {ex.Message}",
                provider, operation,
                errorCode: ex.ErrorCode.ToString(),
                statusCode: ToHttpStatusCode(ex.StatusCode),
                innerException: ex)
            { IsTransient = IsTransientSmtpStatus(ex.StatusCode) },

            ImapCommandException ex => new EmailTransportException(
                $"El servidor IMAP rechazó la operación '{operation}': {ex.Message}",
                provider, operation, errorCode: ex.Response.ToString(), innerException: ex),

            Pop3CommandException ex => new EmailTransportException(
                $"El servidor POP3 rechazó la operación '{operation}': {ex.Message}",
                provider, operation, innerException: ex),

            ProtocolException ex => new EmailTransportException(
                $"El servidor interrumpió el protocolo durante '{operation}'.",
                provider, operation, innerException: ex)
            { IsTransient = true },

            ServiceNotConnectedException ex => new EmailTransportException(
                $"La conexión con el servidor se perdió durante '{operation}'.",
                provider, operation, innerException: ex)
            { IsTransient = true },

            System.Net.Sockets.SocketException ex => new EmailTransportException(
                $"No se pudo conectar con el servidor para '{operation}': {ex.SocketErrorCode}.",
                provider, operation, errorCode: ex.SocketErrorCode.ToString(), innerException: ex)
            { IsTransient = true },

            IOException ex => new EmailTransportException(
                $"Fallo de entrada/salida durante '{operation}'.",
                provider, operation, innerException: ex)
            { IsTransient = true },

            _ => new CalriRelException($"Error inesperado durante '{operation}'.", provider, operation, innerException: exception)
        };
    }

    /// <summary>
    /// Returning false for CalriRelException avoids wrapping an already mapped error twice.
    /// Returning false for OperationCanceledException lets cancellation propagate as cancellation.
    /// </summary>
    public static bool ShouldMap(Exception exception) => exception is not CalriRelException and not OperationCanceledException;

    private static HttpStatusCode? ToHttpStatusCode(SmtpStatusCode statusCode)
    {
        // This reuses the SMTP reply number as an HTTP code. For example, 550 has no
        // HttpStatusCode member, so the result is null.
        var status = (HttpStatusCode)statusCode;
        return Enum.IsDefined(status) ? status : null;
    }

    /// <summary>
    /// Only 4xx SMTP replies count as transient. For example, 450 gives "450", which starts with
    /// '4' and so returns true, while 550 returns false.
    /// </summary>
    private static bool IsTransientSmtpStatus(SmtpStatusCode statusCode)
        => ((int)statusCode).ToString(CultureInfo.InvariantCulture).StartsWith('4');
}
