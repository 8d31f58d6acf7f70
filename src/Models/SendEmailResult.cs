namespace CalriRel.Models;

/// <summary>
/// Resultado del intento de envío. <see cref="IsSuccess"/> significa que <b>el proveedor lo aceptó para
/// enviar</b>, no que lo haya entregado: el rebote puede llegar después.
///
/// En modo test (<see cref="WasSimulated"/>) el envío se simula, para que al llamador le sirva el mismo código
/// en producción y en pruebas.
/// </summary>
public sealed class SendEmailResult
{
    /// <summary>Mensaje aceptado por el proveedor. Es el atajo habitual en el código que envía.</summary>
    public bool IsSuccess => Status == EmailSendStatus.Accepted;

    /// <summary>Cómo acabó el envío.</summary>
    public EmailSendStatus Status { get; init; }

    /// <summary>Identificador del mensaje, el de la cabecera <c>Message-ID</c>.</summary>
    public string? MessageId { get; init; }

    /// <summary>Identificador que asignó el proveedor para este envío, distinto del de la cabecera MIME.</summary>
    public string? ProviderMessageId { get; init; }

    /// <summary>Respuesta literal del proveedor, para el registro.</summary>
    public string? ProviderResponse { get; init; }

    /// <summary>Proveedor que recibió el envío.</summary>
    public EmailProvider Provider { get; init; }

    /// <summary>Destinatarios que el servidor no aceptó. Vacío si se aceptaron todos.</summary>
    public IReadOnlyList<string> RejectedRecipients { get; init; } = [];

    /// <summary>Explicación cuando no se envía. Es la que se debe registrar.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Momento del resultado, en UTC.</summary>
    public DateTimeOffset SentAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>Si el envío fue simulado y el mensaje no salió de verdad.</summary>
    public bool WasSimulated { get; init; }
}
