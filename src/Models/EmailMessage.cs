namespace CalriRel.Models;

/// <summary>
/// Mensaje saliente. Construido por el llamador; el emisor lo traduce al formato de su proveedor.
/// </summary>
public sealed class EmailMessage
{
    /// <summary>Remitente. Puede quedar null.</summary>
    public EmailAddress? From { get; set; }

    /// <summary>
    /// Destinatarios directos. Puede quedar vacío si <see cref="Bcc"/> los contiene, que es el caso habitual de
    /// los avisos masivos: así los destinatarios no se ven entre sí.
    /// </summary>
    public IList<EmailAddress> To { get; } = [];

    /// <summary>Copia visible a terceros.</summary>
    public IList<EmailAddress> Cc { get; } = [];

    /// <summary>Copia oculta. Invisible para TODOS los destinatarios, incluidos los otros Bcc — por eso para
    /// avisos masivos.</summary>
    public IList<EmailAddress> Bcc { get; } = [];

    /// <summary>Asunto. Por defecto vacío.</summary>
    public string Subject { get; set; } = string.Empty;

    /// <summary>Cuerpo en formato HTML. Es el principal.</summary>
    public string? HtmlBody { get; set; }

    /// <summary>
    /// Cuerpo en texto plano, para los clientes que no interpretan HTML. Ver
    /// <see cref="CalriRelOptions.GenerateTextAlternative"/>.
    /// </summary>
    public string? TextBody { get; set; }

    /// <summary>Archivos adjuntos.</summary>
    public IList<EmailAttachment> Attachments { get; } = [];

    /// <summary>Destinos para las respuestas, cuando no deben ir al remitente.</summary>
    public IList<EmailAddress> ReplyTo { get; } = [];

    /// <summary>Cabeceras adicionales no estándar, por ejemplo para etiquetar la plantilla usada.</summary>
    public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Prioridad del mensaje.</summary>
    public EmailPriority Priority { get; set; } = EmailPriority.Normal;

    /// <summary>Fecha del mensaje. Null si no se indica.</summary>
    public DateTimeOffset? Date { get; set; }

    /// <summary>Crea un constructor fluido para este tipo.</summary>
    public static EmailMessageBuilder Create() => new();

    /// <summary>Todos los destinatarios, sea cual sea la cabecera en la que aparecen.</summary>
    public IEnumerable<EmailAddress> AllRecipients() => To.Concat(Cc).Concat(Bcc);

    /// <summary>Si se pide acuse de lectura.</summary>
    public bool RequestReadReceipt { get; set; }

    /// <summary>Identificador del mensaje al que este responde, para que el cliente los agrupe en hilo.</summary>
    public string? InReplyTo { get; set; }

    /// <summary>Identificadores de los mensajes de la conversación, para los clientes que no usan <see cref="InReplyTo"/>.</summary>
    public string? References { get; set; }
}
