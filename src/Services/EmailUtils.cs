using System.Text;
using CalriRel.Models;
using MimeKit;
using MimeKit.Text;

namespace CalriRel.Services;

/// <summary>
/// Utilidades compartidas entre los proveedores.
/// </summary>
public static class EmailUtils
{
    private static readonly HtmlTagId[] BlockTags =
    [
        HtmlTagId.P,
        HtmlTagId.Div,
        HtmlTagId.Br,
        HtmlTagId.HR,
        HtmlTagId.LI,
        HtmlTagId.TR,
        HtmlTagId.TD,
        HtmlTagId.TH,
        HtmlTagId.Table,
        HtmlTagId.H1,
        HtmlTagId.H2,
        HtmlTagId.H3,
        HtmlTagId.H4,
        HtmlTagId.H5,
        HtmlTagId.H6
    ];

    private static readonly HtmlTagId[] IgnoredTags =
    [
        HtmlTagId.Script,
        HtmlTagId.Style
    ];

    /// <summary>
    /// Headers are matched by name after trimming and ignoring case, so "subject " and "SUBJECT"
    /// are both refused as extras.
    /// </summary>
    private static readonly string[] ReservedHeaders =
    [
        "Content-Type",
        "Content-Transfer-Encoding",
        "Content-Disposition",
        "Content-ID",
        "Subject",
        "From",
        "To",
        "Cc",
        "Bcc",
        "Date",
        "Message-ID",
        "MIME-Version",
        // Gmail recompone la cadena al enviar, y lo aceptado en silencio es difícil de diagnosticar.
        "References",
        "In-Reply-To"
    ];

    /// <summary>Indica si la cadena es una dirección de correo bien formada.</summary>
    /// <param name="address">Dirección a comprobar.</param>
    /// <returns>Cierto si es una dirección válida.</returns>
    public static bool IsValidAddress(string? address)
    {
        // Null, empty or whitespace-only input is rejected before parsing, so it never reaches
        // MailboxAddress.
        if (string.IsNullOrWhiteSpace(address))
        {
            return false;
        }

        // MailboxAddress.TryParse acepta nombres con caracteres exóticos, así que se comprueba además
        // que la dirección contenga un @ y que no termine en él.
        return MailboxAddress.TryParse(address, out MailboxAddress? mailbox)
            && mailbox.Address.Contains('@', StringComparison.Ordinal)
            && !mailbox.Address.EndsWith('@');
    }

    /// <summary>Adivina el tipo MIME a partir de la extensión del fichero.</summary>
    /// <param name="fileName">Nombre del fichero.</param>
    /// <returns>Tipo MIME, o <c>application/octet-stream</c> si no se reconoce.</returns>
    public static string GuessContentType(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return "application/octet-stream";
        }

        // MimeKit falls back to application/octet-stream for unknown extensions, matching the
        // empty-name case above.
        return MimeTypes.GetMimeType(fileName);
    }

    /// <summary>
    /// Convierte HTML a texto plano de forma razonable.
    /// </summary>
    /// <param name="html">HTML de origen.</param>
    /// <returns>Texto resultante, o cadena vacía si la entrada es nula o vacía.</returns>
    /// <remarks>
    /// Se usa el <c>HtmlTokenizer</c> de MimeKit, sin depender de
    /// AngleSharp. Elimina etiquetas y el contenido de script/style, y convierte las
    /// etiquetas de bloque en saltos de línea. No pretende ser un renderizador: la salida preserva las ideas, no el formato.
    /// </remarks>
    public static string HtmlToPlainText(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return string.Empty;
        }

        var output = new StringBuilder(html.Length);
        var tokenizer = new HtmlTokenizer(new StringReader(html))
        {
            DecodeCharacterReferences = true
        };

        // This counts open script and style tags, so text inside them is dropped even when they
        // are nested.
        int ignoredDepth = 0;

        while (tokenizer.ReadNextToken(out HtmlToken? token))
        {
            switch (token.Kind)
            {
                case HtmlTokenKind.Data:
                    if (ignoredDepth == 0)
                    {
                        AppendText(output, ((HtmlDataToken)token).Data);
                    }

                    break;

                case HtmlTokenKind.Tag:
                    var tag = (HtmlTagToken)token;

                    if (Array.IndexOf(IgnoredTags, tag.Id) >= 0)
                    {
                        if (tag.IsEndTag)
                        {
                            // The depth never goes below zero, so a stray closing tag cannot leave
                            // the rest of the text hidden.
                            ignoredDepth = Math.Max(0, ignoredDepth - 1);
                        }
                        else if (!tag.IsEmptyElement)
                        {
                            ignoredDepth++;
                        }
                    }
                    else if (ignoredDepth == 0 && Array.IndexOf(BlockTags, tag.Id) >= 0)
                    {
                        AppendLineBreak(output);
                    }

                    break;
            }
        }

        return NormalizeWhitespace(output.ToString());
    }

    /// <summary>Indica si el valor puede emplearse como cabecera sin riesgo de inyección.</summary>
    /// <param name="value">Valor a comprobar.</param>
    /// <returns>Falso si contiene saltos de línea o caracteres nulos, que permitirían escribir cabeceras arbitrarias.</returns>
    public static bool IsSafeHeaderValue(string? value) =>
        value is null || value.AsSpan().IndexOfAny('\r', '\n', '\0') < 0;

    /// <summary>Indica si el nombre pertenece a las cabeceras que gestiona la librería.</summary>
    /// <param name="name">Nombre de la cabecera.</param>
    /// <returns>Cierto si no debe aceptarse como extra.</returns>
    public static bool IsReservedHeader(string? name) =>
        !string.IsNullOrWhiteSpace(name)
        && Array.Exists(ReservedHeaders, reserved => reserved.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Calcula un tamaño aproximado del correo completo.
    /// </summary>
    /// <param name="message">Mensaje a medir.</param>
    /// <returns>Bytes estimados.</returns>
    /// <remarks>
    /// Se usa para rechazar en local un envío que el proveedor ya rechazaría, pero con un error
    /// claro. La codificación en base64 y la multiparte suman cerca de un 35 %; no es una medida exacta.
    /// </remarks>
    public static long EstimateSize(EmailMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // 2048 bytes is a fixed allowance for headers and MIME structure; the bodies are counted
        // in raw UTF-8 with no encoding overhead.
        long size = 2048L;
        size += Encoding.UTF8.GetByteCount(message.Subject ?? string.Empty);
        size += Encoding.UTF8.GetByteCount(message.HtmlBody ?? string.Empty);
        size += Encoding.UTF8.GetByteCount(message.TextBody ?? string.Empty);

        foreach (EmailAttachment attachment in message.Attachments)
        {
            // The size comes from the in-memory content first, then the file on disk if it exists,
            // then the declared Size; a missing file with no Size counts as zero.
            long raw = attachment.Content?.Length
                ?? (attachment.FilePath is not null && File.Exists(attachment.FilePath)
                    ? new FileInfo(attachment.FilePath).Length
                    : attachment.Size);

            // Base64 turns 3 bytes into 4, plus 512 bytes of part headers per attachment: for
            // example 3,000,000 bytes count as 4,000,512.
            size += raw * 4 / 3 + 512;
        }

        return size;
    }

    private static void AppendLineBreak(StringBuilder builder)
    {
        // At most one newline is added in a row, and none at the very start, so adjacent block
        // tags do not stack empty lines.
        if (builder.Length > 0 && builder[^1] != '\n')
        {
            builder.Append('\n');
        }
    }

    private static void AppendText(StringBuilder builder, string data)
    {
        // HTML colapsa el espacio en blanco: cada serie de espacios o tabuladores queda en un solo
        // espacio, los saltos de línea se conservan y los retornos de carro se descartan.
        foreach (char character in data)
        {
            if (character == '\r')
            {
                continue;
            }

            if (char.IsWhiteSpace(character) && character != '\n')
            {
                // A run of whitespace becomes one space, and no space is added at the start of the
                // output or right after a newline.
                if (builder.Length > 0 && builder[^1] != ' ' && builder[^1] != '\n')
                {
                    builder.Append(' ');
                }

                continue;
            }

            builder.Append(character);
        }
    }

    private static string NormalizeWhitespace(string text)
    {
        var builder = new StringBuilder(text.Length);
        string[] lines = text.Split('\n');

        int blankRun = 0;

        foreach (string line in lines)
        {
            string trimmed = line.Trim();

            if (trimmed.Length == 0)
            {
                blankRun++;
                continue;
            }

            if (builder.Length > 0)
            {
                // Any number of blank lines between two text lines becomes exactly one empty line,
                // and leading and trailing blank lines are dropped because nothing is added before
                // the first text line.
                builder.Append(blankRun > 0 ? "\n\n" : "\n");
            }

            blankRun = 0;
            builder.Append(trimmed);
        }

        return builder.ToString();
    }
}
