using CalriRel.Interfaces;
using CalriRel.Models;

namespace CalriRel.Extensions;

/// <summary>
/// Atajos encima de los métodos que reciben un <see cref="EmailMessage"/> armado.
/// Todos devuelven <see cref="Task{SendEmailResult}"/> con el resultado del envío.
/// </summary>
public static class EmailSenderExtensions
{
    /// <summary>
    /// Envío a un destinatario con asunto y cuerpo HTML.
    /// </summary>
    public static Task<SendEmailResult> SendAsync(this IEmailSender sender, string to, string subject, string htmlBody, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sender);

        // The address is parsed by the builder, so an invalid "to" throws ArgumentException before
        // the sender is called.
        return sender.SendAsync(EmailMessage.Create().To(to).Subject(subject).Html(htmlBody).Build(), ct);
    }

    /// <summary>Envío a un destinatario con asunto, cuerpo HTML y adjuntos.</summary>
    public static Task<SendEmailResult> SendAsync(
        this IEmailSender sender,
        string to,
        string subject,
        string htmlBody,
        IEnumerable<EmailAttachment> attachments,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sender);
        ArgumentNullException.ThrowIfNull(attachments);

        var builder = EmailMessage.Create().To(to).Subject(subject).Html(htmlBody);

        foreach (var attachment in attachments)
            builder.Attach(attachment);

        return sender.SendAsync(builder.Build(), ct);
    }

    /// <summary>
    /// Envío a varios destinatarios en un único mensaje, todos en el campo Para y por tanto visibles entre sí.
    /// Para que no se vean, usar <see cref="SendIndividuallyAsync"/> o copia oculta.
    /// </summary>
    public static Task<SendEmailResult> SendAsync(
        this IEmailSender sender,
        IEnumerable<string> to,
        string subject,
        string htmlBody,
        IEnumerable<EmailAttachment>? attachments = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sender);

        // A null "to" throws ArgumentNullException inside the builder, and an empty list yields a
        // message with no recipients.
        var builder = EmailMessage.Create().To(to).Subject(subject).Html(htmlBody);

        // null attachments are treated as none, unlike the single-recipient overload, which
        // throws.
        foreach (var attachment in attachments ?? [])
            builder.Attach(attachment);

        return sender.SendAsync(builder.Build(), ct);
    }

    /// <summary>
    /// Envío a un único destinatario con el cuerpo solo en texto, sin HTML.
    /// </summary>
    public static Task<SendEmailResult> SendTextAsync(this IEmailSender sender, string to, string subject, string textBody, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sender);

        return sender.SendAsync(EmailMessage.Create().To(to).Subject(subject).Text(textBody).Build(), ct);
    }

    /// <summary>
    /// Envío individual a cada destinatario, con resultado por destinatario. Cada uno recibe su propio mensaje,
    /// sin que los demás le figuren.
    /// </summary>
    public static async Task<IReadOnlyList<SendEmailResult>> SendIndividuallyAsync(
        this IEmailSender sender,
        IEnumerable<string> recipients,
        string subject,
        string htmlBody,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sender);
        ArgumentNullException.ThrowIfNull(recipients);

        var results = new List<SendEmailResult>();

        foreach (var recipient in recipients)
        {
            // Cancellation is checked between messages, so already-sent messages stay sent and
            // their results are lost when the exception escapes.
            ct.ThrowIfCancellationRequested();
            // Messages go one at a time, in order. An exception from one send stops the loop for
            // the recipients after it.
            results.Add(await sender.SendAsync(recipient, subject, htmlBody, ct).ConfigureAwait(false));
        }

        return results;
    }
}
