namespace CalriRel.Models;

/// <summary>
/// Adjunto de un mensaje. Se puede aportar el contenido en memoria o la ruta de un fichero en disco.
/// </summary>
public sealed class EmailAttachment
{
    /// <summary>Nombre con el que verá el destinatario. Es el dato que siempre hace falta.</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>Tipo MIME. Null si no se indicó.</summary>
    public string? ContentType { get; set; }

    /// <summary>Contenido en memoria. Null si el adjunto se aporta por ruta.</summary>
    public byte[]? Content { get; set; }

    /// <summary>Ruta del fichero en disco. Null si el adjunto va en memoria.</summary>
    public string? FilePath { get; set; }

    /// <summary>Identificador de contenido para referenciarlo con cid: desde el HTML. Ver <see cref="IsInline"/>.</summary>
    public string? ContentId { get; set; }

    /// <summary>Identificador del adjunto en el mensaje original. Lo rellena el lector para descargarlo; al enviar se ignora.</summary>
    public string? Id { get; set; }

    /// <summary>Tamaño en bytes.</summary>
    public long Size { get; set; }

    /// <summary>
    /// Si el adjunto es incrustado (figura dentro del HTML) en vez de un fichero aparte. Lo determina <see cref="ContentId"/>,
    /// que es como el cuerpo HTML lo referencia.
    /// </summary>
    public bool IsInline => !string.IsNullOrWhiteSpace(ContentId);

    /// <summary>Crea un adjunto a partir de un fichero del disco.</summary>
    public static EmailAttachment FromFile(string filePath, string? fileName = null, string? contentType = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // When no fileName is given, the recipient sees the file's own name, taken from the last
        // path segment. Size stays 0 because the file is not read here.
        return new EmailAttachment
        {
            FilePath = filePath,
            FileName = fileName ?? Path.GetFileName(filePath),
            ContentType = contentType
        };
    }

    /// <summary>Crea un adjunto a partir de bytes en memoria.</summary>
    public static EmailAttachment FromBytes(byte[] content, string fileName, string? contentType = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

        // Size is taken from the array length, so a 2048-byte array gives Size 2048.
        return new EmailAttachment { Content = content, FileName = fileName, ContentType = contentType, Size = content.Length };
    }

    /// <summary>
    /// Crea un adjunto leyendo todo el flujo y guardándolo como bytes en memoria. Para ficheros grandes es preferible
    /// usar <see cref="FromFile"/>.
    /// </summary>
    public static async Task<EmailAttachment> FromStreamAsync(Stream content, string fileName, string? contentType = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

        using var buffer = new MemoryStream();
        // The whole stream is buffered, and ToArray makes a second copy, so peak memory is about
        // twice the stream length.
        await content.CopyToAsync(buffer, ct).ConfigureAwait(false);

        return FromBytes(buffer.ToArray(), fileName, contentType);
    }

    /// <summary>
    /// Crea un adjunto incrustado: un fichero del disco que el cuerpo HTML referencia con <c>cid:&lt;contentId&gt;</c>
    /// y que por tanto se muestra dentro del mensaje en vez de como adjunto.
    /// </summary>
    public static EmailAttachment Inline(string filePath, string contentId, string? contentType = null)
    {
        // contentId is checked first, so a blank id is reported even when the path is also
        // invalid.
        ArgumentException.ThrowIfNullOrWhiteSpace(contentId);

        var attachment = FromFile(filePath, contentType: contentType);
        attachment.ContentId = contentId;
        return attachment;
    }

    /// <summary>Crea un adjunto incrustado a partir de bytes en memoria.</summary>
    public static EmailAttachment InlineFromBytes(byte[] content, string fileName, string contentId, string? contentType = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(contentId);

        var attachment = FromBytes(content, fileName, contentType);
        attachment.ContentId = contentId;
        return attachment;
    }
}
