namespace CalriRel.Models;

/// <summary>
/// Mensaje completo: el resumen más cuerpo, destinatarios en copia oculta, respuestas, cabeceras y adjuntos.
/// </summary>
public sealed class EmailMessageDetail : EmailSummary
{
    /// <summary>
    /// These members add to the summary what only a full download provides: the bodies, blind
    /// copies, reply targets, headers and attachments.
    /// </summary>
    public string? HtmlBody { get; set; }
    public string? TextBody { get; set; }
    public IList<EmailAddress> Bcc { get; } = [];
    public IList<EmailAddress> ReplyTo { get; } = [];
    public IList<EmailAttachment> Attachments { get; } = [];
    public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public string? InReplyTo { get; set; }
    public string? References { get; set; }
}
