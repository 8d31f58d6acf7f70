using System.Net;

namespace CalriRel.Models;

/// <summary>
/// Excepción base de la biblioteca. Captura <see cref="CalriRelException"/> cuando no importe qué ha fallado;
/// capturar una concreta solo donde se vaya a actuar distinto — reintentar, degradar, avisar.
/// </summary>
public class CalriRelException : Exception
{
    /// <summary>
    /// These two constructors leave Provider at the enum's default value and leave Operation,
    /// ErrorCode and StatusCode null.
    /// </summary>
    public CalriRelException(string message) : base(message) { }

    public CalriRelException(string message, Exception innerException) : base(message, innerException) { }

    /// <summary>
    /// IsTransient and RetryAfter are init-only and default to false and null, so a thrower that
    /// wants a retry must set them explicitly.
    /// </summary>
    public CalriRelException(string message, EmailProvider provider, string? operation, string? errorCode = null, HttpStatusCode? statusCode = null, Exception? innerException = null)
        : base(message, innerException)
    {
        Provider = provider;
        Operation = operation;
        ErrorCode = errorCode;
        StatusCode = statusCode;
    }

    /// <summary>Proveedor que devolvió el error.</summary>
    public EmailProvider Provider { get; }

    /// <summary>Operación que se estaba ejecutando, por si el llamador quiere reintentar.</summary>
    public string? Operation { get; }

    /// <summary>Código de error del proveedor. En SMTP, por ejemplo, <c>454</c> o <c>5.7.1</c>.</summary>
    public string? ErrorCode { get; }

    /// <summary>Estado HTTP, si el error lo trae.</summary>
    public HttpStatusCode? StatusCode { get; }

    /// <summary>True si el error es temporal y reintentar puede funcionar; false si es permanente y reintentar solo reproduce el fallo.</summary>
    public bool IsTransient { get; init; }

    /// <summary>Pausa indicada por el proveedor antes de volver a intentarlo, si la dio.</summary>
    public TimeSpan? RetryAfter { get; init; }
}

/// <summary>
/// Configuración ausente o incoherente. Precede a cualquier conexión y no se beneficia de reintentos, por eso tiene
/// su tipo propio para no ser confundida con un fallo transitorio al automatizar reintentos.
/// </summary>
public sealed class EmailConfigurationException : CalriRelException
{
    /// <summary>
    /// Without a provider, Operation stays null rather than "configuration".
    /// </summary>
    public EmailConfigurationException(string message) : base(message) { }

    public EmailConfigurationException(string message, EmailProvider provider, Exception? innerException = null)
        : base(message, provider, operation: "configuration", errorCode: null, statusCode: null, innerException) { }
}

/// <summary>
/// El proveedor rechazó las credenciales.
/// </summary>
public sealed class EmailAuthenticationException : CalriRelException
{
    /// <summary>
    /// Every authentication failure reports 401, whatever status the provider actually returned.
    /// </summary>
    public EmailAuthenticationException(string message, EmailProvider provider, string? operation = null, Exception? innerException = null)
        : base(message, provider, operation, errorCode: null, statusCode: HttpStatusCode.Unauthorized, innerException) { }
}

/// <summary>
/// El servidor no llegó a contestar o la conexión cayó a mitad de operación.
/// </summary>
public sealed class EmailTransportException : CalriRelException
{
    public EmailTransportException(string message, EmailProvider provider, string? operation = null, string? errorCode = null, HttpStatusCode? statusCode = null, Exception? innerException = null)
        : base(message, provider, operation, errorCode, statusCode, innerException) { }
}

/// <summary>Para cuando se pide un mensaje por su identificador y no existe.</summary>
public sealed class EmailMessageNotFoundException : CalriRelException
{
    /// <summary>
    /// The message id is kept as its own property so callers can act on it without parsing the
    /// text.
    /// </summary>
    public EmailMessageNotFoundException(string messageId, EmailProvider provider, Exception? innerException = null)
        : base($"No se encontró el mensaje '{messageId}'.", provider, operation: "get", errorCode: null, statusCode: HttpStatusCode.NotFound, innerException)
    {
        MessageId = messageId;
    }

    public string MessageId { get; }
}
