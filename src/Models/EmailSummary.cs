namespace CalriRel.Models;

/// <summary>
/// Resumen de un mensaje tal como se lista en una bandeja: remitente, asunto, fecha e indicadores, con el inicio
/// como vista previa. El mensaje completo es <see cref="EmailMessageDetail"/>.
/// </summary>
public class EmailSummary
{
    /// <summary>Identificador del mensaje en el proveedor.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Hilo del mensaje, cuando el proveedor lo agrupa. Es lo que sirve para mostrar una conversación como una
    /// entrada y no como una lista de mensajes sueltos.
    /// </summary>
    public string? ThreadId { get; set; }

    /// <summary>Proveedor del que procede el mensaje.</summary>
    public EmailProvider Provider { get; set; }

    /// <summary>Si es un borrador.</summary>
    public bool IsDraft { get; set; }

    /// <summary>Identificador de la carpeta en que está el mensaje.</summary>
    public string? FolderId { get; set; }

    /// <summary>
    /// Identificador RFC 822 del mensaje, el que llega como <c>Message-ID</c>. Sirve para reconstruir hilos y para
    /// localizar respuestas.
    /// </summary>
    public string? MessageId { get; set; }

    /// <summary>Remitente.</summary>
    public EmailAddress? From { get; set; }

    /// <summary>Destinatarios directos.</summary>
    public IList<EmailAddress> To { get; init; } = [];

    /// <summary>Destinatarios en copia.</summary>
    public IList<EmailAddress> Cc { get; init; } = [];

    /// <summary>Asunto, tal como llegó. Puede estar vacío.</summary>
    public string Subject { get; set; } = string.Empty;

    /// <summary>Fecha del mensaje.</summary>
    public DateTimeOffset Date { get; set; }

    /// <summary>Si ya se ha leído.</summary>
    public bool IsRead { get; set; }

    /// <summary>Si lleva adjuntos.</summary>
    public bool HasAttachments { get; set; }

    /// <summary>Tamaño en bytes. 0 si el servidor no lo ha indicado.</summary>
    public long Size { get; set; }

    /// <summary>Inicio del cuerpo, sin formato y acortado. Para el listado: no hace falta bajar el mensaje para mostrarlo.</summary>
    public string? Preview { get; set; }
}
