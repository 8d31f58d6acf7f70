namespace CalriRel.Models;

/// <summary>
/// Constructor fluido de <see cref="EmailMessage"/>. Los métodos que añaden destinatarios aceptan también una
/// colección, pensado para los avisos masivos donde ya se tiene una lista y no se quiere un bucle delante del constructor.
/// </summary>
public sealed class EmailMessageBuilder
{
    /// <summary>
    /// Build returns this same instance rather than a copy, so calls made on the builder after
    /// Build still change the message already handed out.
    /// </summary>
    private readonly EmailMessage _message = new();

    /// <summary>Remitente.</summary>
    public EmailMessageBuilder From(string address, string? name = null)
    {
        // This overload does not parse or validate the address, unlike To, Cc and Bcc given a
        // single address with no name.
        _message.From = new EmailAddress(address, name);
        return this;
    }

    /// <summary>Remitente a partir de un <see cref="EmailAddress"/>.</summary>
    public EmailMessageBuilder From(EmailAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        _message.From = address;
        return this;
    }

    /// <summary>Añade un destinatario directo.</summary>
    public EmailMessageBuilder To(string address, string? name = null) => Add(_message.To, address, name);

    /// <summary>Añade varios destinatarios directos.</summary>
    public EmailMessageBuilder To(IEnumerable<string> addresses) => AddRange(_message.To, addresses);

    /// <summary>Añade una copia visible.</summary>
    public EmailMessageBuilder Cc(string address, string? name = null) => Add(_message.Cc, address, name);

    /// <summary>Añade varias copias visibles.</summary>
    public EmailMessageBuilder Cc(IEnumerable<string> addresses) => AddRange(_message.Cc, addresses);

    /// <summary>Añade una copia oculta. Invisible para TODOS los destinatarios, incluidos los otros Bcc.</summary>
    public EmailMessageBuilder Bcc(string address, string? name = null) => Add(_message.Bcc, address, name);

    /// <summary>Añade varias copias ocultas.</summary>
    public EmailMessageBuilder Bcc(IEnumerable<string> addresses) => AddRange(_message.Bcc, addresses);

    /// <summary>Añade un destino de respuesta que no es el remitente.</summary>
    public EmailMessageBuilder ReplyTo(string address, string? name = null) => Add(_message.ReplyTo, address, name);

    /// <summary>Asunto del mensaje.</summary>
    public EmailMessageBuilder Subject(string subject)
    {
        _message.Subject = subject;
        return this;
    }

    /// <summary>Cuerpo en HTML.</summary>
    public EmailMessageBuilder Html(string html)
    {
        _message.HtmlBody = html;
        return this;
    }

    /// <summary>Cuerpo en texto plano.</summary>
    public EmailMessageBuilder Text(string text)
    {
        _message.TextBody = text;
        return this;
    }

    /// <summary>Adjunta un fichero del disco.</summary>
    public EmailMessageBuilder Attach(string filePath, string? fileName = null, string? contentType = null)
    {
        _message.Attachments.Add(EmailAttachment.FromFile(filePath, fileName, contentType));
        return this;
    }

    /// <summary>Adjunta un contenido en memoria.</summary>
    public EmailMessageBuilder Attach(byte[] content, string fileName, string? contentType = null)
    {
        _message.Attachments.Add(EmailAttachment.FromBytes(content, fileName, contentType));
        return this;
    }

    /// <summary>Adjunta un adjunto ya construido.</summary>
    public EmailMessageBuilder Attach(EmailAttachment attachment)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        _message.Attachments.Add(attachment);
        return this;
    }

    /// <summary>Adjunta un fichero incrustado, que el HTML referencia con <c>cid:&lt;contentId&gt;</c>.</summary>
    public EmailMessageBuilder Inline(string filePath, string contentId, string? contentType = null)
    {
        _message.Attachments.Add(EmailAttachment.Inline(filePath, contentId, contentType));
        return this;
    }

    /// <summary>Adjunta un contenido incrustado en memoria, que el HTML referencia con <c>cid:&lt;contentId&gt;</c>.</summary>
    public EmailMessageBuilder Inline(byte[] content, string fileName, string contentId, string? contentType = null)
    {
        _message.Attachments.Add(EmailAttachment.InlineFromBytes(content, fileName, contentId, contentType));
        return this;
    }

    /// <summary>Prioridad del mensaje.</summary>
    public EmailMessageBuilder Priority(EmailPriority priority)
    {
        _message.Priority = priority;
        return this;
    }

    /// <summary>Cabecera adicional no estándar.</summary>
    public EmailMessageBuilder Header(string name, string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Keys compare ignoring case, so "X-Tag" and "x-tag" are one header and the last value set
        // wins.
        _message.Headers[name] = value;
        return this;
    }

    /// <summary>
    /// Marca el mensaje como respuesta a otro: <c>In-Reply-To</c> es el identificador del mensaje contestado y
    /// <c>References</c> la cadena de toda la conversación. Si no se indica <paramref name="references"/>,
    /// se usa el propio identificador.
    /// </summary>
    public EmailMessageBuilder InReplyTo(string messageId, string? references = null)
    {
        _message.InReplyTo = messageId;
        // With no chain given, References equals messageId, which is correct for a reply to the
        // first message of a thread.
        _message.References = references ?? messageId;
        return this;
    }

    /// <summary>Pide acuse de lectura.</summary>
    public EmailMessageBuilder ReadReceipt(bool request = true)
    {
        _message.RequestReadReceipt = request;
        return this;
    }

    /// <summary>Devuelve el mensaje construido.</summary>
    public EmailMessage Build() => _message;

    /// <summary>
    /// Permite pasar el constructor directamente donde se espera un <see cref="EmailMessage"/>, por ejemplo
    /// <c>emailService.SendAsync(EmailMessage.Create().To(...).Subject(...), ct)</c>.
    /// </summary>
    public static implicit operator EmailMessage(EmailMessageBuilder builder)
    {
        // A null builder throws here rather than converting to a null message.
        ArgumentNullException.ThrowIfNull(builder);
        return builder.Build();
    }

    private EmailMessageBuilder Add(IList<EmailAddress> target, string address, string? name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(address);
        target.Add(name is null ? EmailAddress.Parse(address) : new EmailAddress(address, name));
        return this;
    }

    private EmailMessageBuilder AddRange(IList<EmailAddress> target, IEnumerable<string> addresses)
    {
        ArgumentNullException.ThrowIfNull(addresses);
        // Entries are added one at a time, so an invalid address in the middle throws with the
        // earlier ones already added to the message.
        foreach (var address in addresses)
            Add(target, address, null);
        return this;
    }
}
