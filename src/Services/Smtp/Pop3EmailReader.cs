using System.Buffers.Text;
using System.Globalization;
using System.Text;
using CalriRel.Interfaces;
using CalriRel.Models;
using MailKit;
using MailKit.Net.Pop3;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MimeKit;

namespace CalriRel.Services.Smtp;

/// <summary>
/// Acceso a un buzón por POP3.
/// </summary>
/// <remarks>
/// POP3 solo contempla una carpeta, así que todas las operaciones que juegan
/// con carpetas o estado no se pueden emular:
/// <list type="bullet">
/// <item><description><see cref="GetFoldersAsync"/> devuelve solo INBOX.</description></item>
/// <item><description><see cref="MoveAsync"/> y <see cref="MarkAsReadAsync"/>
/// no se pueden hacer y lanzan <see cref="NotSupportedException"/>.</description></item>
/// <item><description>El borrado es definitivo: el mensaje se elimina del
/// servidor al cerrar la sesión, sin papelera; por eso
/// <see cref="DeletePermanentlyAsync"/> es el único borrado posible.</description></item>
/// </list>
/// <para>
/// Además no consulta varios mensajes por sesión como IMAP: cada operación
/// abre una conexión nueva, así que funciona pero es mucho más lenta en
/// buzones grandes.
/// </para>
/// </remarks>
public sealed partial class Pop3EmailReader : IEmailReader
{
    /// <summary>
    /// Único identificador de carpeta válido en POP3, que tiene una sola: la
    /// bandeja de entrada.
    /// </summary>
    private const string InboxId = "INBOX";

    private readonly IPop3ClientFactory _clientFactory;
    private readonly CalriRelOptions _options;
    private readonly ILogger _logger;

    /// <summary>
    /// Crea un lector POP3.
    /// </summary>
    /// <param name="clientFactory">Fábrica de clientes POP3.</param>
    /// <param name="options">Configuración de CalriRel.</param>
    /// <param name="logger">Logger. Si es <c>null</c>, se usa un NullLogger.</param>
    public Pop3EmailReader(
        IPop3ClientFactory clientFactory,
        CalriRelOptions options,
        ILogger<Pop3EmailReader>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(clientFactory);
        ArgumentNullException.ThrowIfNull(options);

        _clientFactory = clientFactory;
        _options = options;
        // The logger is optional. Without one, logging is discarded.
        _logger = logger ?? NullLogger<Pop3EmailReader>.Instance;
    }

    /// <inheritdoc />
    public EmailProvider Provider => EmailProvider.Smtp;

    /// <inheritdoc />
    public EmailCapabilities Capabilities => EmailCapabilities.Delete;

    /// <inheritdoc />
    public Task<IReadOnlyList<EmailFolder>> GetFoldersAsync(
        CancellationToken ct = default)
        => ExecuteAsync(
            "folders",
            async (client, token) =>
            {
                // Each call opens its own session, so this count reflects the mailbox only at that
                // moment.
                var total = await client.GetMessageCountAsync(token)
                    .ConfigureAwait(false);

                // The cast fixes the lambda's return type, so T is inferred as
                // IReadOnlyList<EmailFolder> and the collection expression has a target type.
                return (IReadOnlyList<EmailFolder>)
                    [
                        new EmailFolder
                        {
                            Id = InboxId,
                            Name = "Bandeja de entrada",
                            WellKnown = WellKnownFolder.Inbox,
                            TotalCount = total,
                        },
                    ];
            },
            ct);

    /// <inheritdoc />
    public Task<string?> ResolveFolderAsync(
        WellKnownFolder folder,
        CancellationToken ct = default)
        => Task.FromResult<string?>(
            folder == WellKnownFolder.Inbox ? InboxId : null);

    /// <inheritdoc />
    public Task<EmailPage<EmailSummary>> GetMessagesAsync(
        EmailQuery query,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        // An empty FolderId means the inbox. Otherwise only "INBOX" is accepted, in any case.
        if (query.Folder != WellKnownFolder.Inbox
            || (!string.IsNullOrWhiteSpace(query.FolderId)
                && !string.Equals(query.FolderId, InboxId, StringComparison.OrdinalIgnoreCase)))
        {
            throw new NotSupportedException(
                "POP3 solo da acceso a la bandeja de entrada. Configura IMAP " +
                "si necesitas carpetas.");
        }

        return ExecuteAsync(
            "list",
            async (client, token) =>
            {
                // POP3 no filtra en servidor: hay que leer las cabeceras una a
                // una. El UID es el identificador estable del mensaje; el
                // orden por defecto es del más antiguo al más reciente, así
                // que se invierte para los más nuevos primero.
                var uids = await GetUidsAsync(client, token).ConfigureAwait(false);
                // Positions are the 0-based POP3 indexes, in the same order as the UID list, so
                // uids[index] and GetMessageHeadersAsync(index) refer to the same message.
                var indexes = Enumerable.Range(0, uids.Count).ToList();
                if (query.NewestFirst)
                {
                    indexes.Reverse();
                }

                // Se pagina por posición en la lista, no por UID, porque los
                // UIDs no garantizan ningún orden.
                var first = DecodeOffset(query.PageToken);
                var items = new List<EmailSummary>();
                var examined = 0;

                // The offset counts positions in the list after any reversal. A token is only
                // meaningful for a call with the same NewestFirst value and an unchanged mailbox,
                // because messages added or removed between calls shift the positions.
                foreach (var index in indexes.Skip(first))
                {
                    // Each header costs a network round trip, so cancellation is checked between
                    // them.
                    token.ThrowIfCancellationRequested();

                    // Every header read counts, whether it matches or not, so the next page
                    // resumes right after the last message examined rather than after the last one
                    // returned.
                    examined++;
                    var headers = await client.GetMessageHeadersAsync(index, token)
                        .ConfigureAwait(false);
                    var summary = ToSummary(headers, uids[index]);

                    if (Matches(summary, query))
                    {
                        items.Add(summary);
                    }

                    // The check runs after the message is added, so a PageSize of zero or less
                    // still reads one header and returns at most one message.
                    if (items.Count >= query.PageSize)
                    {
                        break;
                    }
                }

                // Quedan mensajes si no se llegó al final de la lista.
                var next = first + examined;
                return new EmailPage<EmailSummary>(
                    items,
                    next < indexes.Count ? EncodeOffset(next) : null);
            },
            ct);
    }

    /// <inheritdoc />
    public Task<EmailMessageDetail> GetMessageAsync(
        string messageId,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);

        return ExecuteAsync(
            "get",
            async (client, token) =>
            {
                var index = await FindIndexAsync(client, messageId, token).ConfigureAwait(false);
                var mime = await client.GetMessageAsync(index, token).ConfigureAwait(false);
                // The public identifier is the UID, not the POP3 index, which is only valid for
                // this session.
                var detail = MimeMessageMapper.ToDetail(mime, messageId);
                detail.FolderId = InboxId;
                return detail;
            },
            ct);
    }

    /// <inheritdoc />
    public Task<EmailAttachment> DownloadAttachmentAsync(
        string messageId,
        string attachmentId,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);
        ArgumentException.ThrowIfNullOrWhiteSpace(attachmentId);

        return ExecuteAsync(
            "download-attachment",
            async (client, token) =>
            {
                // The index is looked up again in this session, because indexes from earlier
                // sessions may no longer match.
                var index = await FindIndexAsync(client, messageId, token).ConfigureAwait(false);

                // POP3 no permite pedir un adjunto por separado: se descarga
                // el mensaje entero y se extrae de él.
                var mime = await client.GetMessageAsync(index, token).ConfigureAwait(false);
                return await MimeMessageMapper.ExtractAttachmentAsync(mime, attachmentId, token)
                    .ConfigureAwait(false);
            },
            ct);
    }

    /// <inheritdoc />
    public Task MarkAsReadAsync(
        string messageId,
        bool read = true,
        CancellationToken ct = default)
        => throw new NotSupportedException(
            "POP3 no guarda el estado de lectura de los mensajes. Usa IMAP si lo necesitas.");

    /// <inheritdoc />
    public Task<string?> MoveAsync(
        string messageId,
        string destinationFolderId,
        CancellationToken ct = default)
        => throw new NotSupportedException(
            "POP3 no tiene carpetas, así que no se pueden mover mensajes.");

    /// <inheritdoc />
    public Task MoveToTrashAsync(
        string messageId,
        CancellationToken ct = default)
        => throw new NotSupportedException(
            "POP3 no tiene papelera. Usa DeletePermanentlyAsync, que borra el mensaje del servidor.");

    /// <inheritdoc />
    public Task DeletePermanentlyAsync(
        string messageId,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);

        // The bool result only satisfies the generic ExecuteAsync. Callers see a plain Task.
        return ExecuteAsync<bool>(
            "delete",
            async (client, token) =>
            {
                var index = await FindIndexAsync(client, messageId, token).ConfigureAwait(false);
                // This only marks the message. The server removes it when the session ends with a
                // normal disconnect, which ExecuteAsync performs in its finally block.
                await client.DeleteMessageAsync(index, token).ConfigureAwait(false);
                return true;
            },
            ct);
    }

    /// <summary>
    /// Conecta, autentica, ejecuta <paramref name="action"/> y desconecta.
    /// </summary>
    private async Task<T> ExecuteAsync<T>(
        string operation,
        Func<IPop3Client, CancellationToken, Task<T>> action,
        CancellationToken ct)
    {
        // This is checked before a client is created, so a missing configuration never opens a
        // connection.
        if (!_options.Pop3.IsConfigured())
        {
            throw new EmailConfigurationException(
                "No hay servidor POP3 configurado. Indica CalriRel:Pop3:Host.",
                EmailProvider.Smtp);
        }

        var client = _clientFactory.Create();
        try
        {
            await MailKitConnection.ConnectAndAuthenticateAsync(
                client,
                _options.Pop3,
                _options.TimeoutSeconds,
                ct).ConfigureAwait(false);

            return await action(client, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (MailKitErrorMapper.ShouldMap(ex))
        {
            LogOperationFailed(_logger, operation, ex);
            throw MailKitErrorMapper.Map(ex, operation, EmailProvider.Smtp);
        }
        finally
        {
            // Disconnect comes before Dispose, and it runs even when the action fails. This is
            // also where pending deletions are confirmed.
            await MailKitConnection.DisconnectQuietlyAsync(client).ConfigureAwait(false);
            client.Dispose();
        }
    }

    /// <summary>
    /// Lista los UIDs de la bandeja, porque POP3 no filtra nada en servidor.
    /// </summary>
    private static async Task<IList<string>> GetUidsAsync(
        IPop3Client client,
        CancellationToken ct)
    {
        // Without UIDL there is no stable identifier, and indexes change between sessions, so
        // listing is refused rather than returning ids that later point to other messages.
        if (!client.Capabilities.HasFlag(Pop3Capabilities.UIDL))
        {
            throw new EmailTransportException(
                "El servidor POP3 no admite UIDL, así que no puede identificar " +
                "los mensajes de forma estable entre sesiones. Configura IMAP " +
                "para leer este buzón.",
                EmailProvider.Smtp,
                "list");
        }

        return await client.GetMessageUidsAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Traduce un UID suelto al índice de POP3, que usan todos los comandos
    /// de descarga y borrado.
    /// </summary>
    private static async Task<int> FindIndexAsync(
        IPop3Client client,
        string messageId,
        CancellationToken ct)
    {
        var uids = await GetUidsAsync(client, ct).ConfigureAwait(false);
        // The UID must match exactly, including case. Any other value gives -1, which is reported
        // as not found.
        var index = uids.IndexOf(messageId);

        return index < 0
            ? throw new EmailMessageNotFoundException(messageId, EmailProvider.Smtp)
            : index;
    }

    /// <summary>
    /// Construye el resumen a partir de solo cabeceras, sin descargar el
    /// cuerpo del mensaje.
    /// </summary>
    private static EmailSummary ToSummary(HeaderList headers, string uid)
    {
        var summary = new EmailSummary
        {
            Id = uid,
            FolderId = InboxId,
            MessageId = headers[HeaderId.MessageId],
            Subject = headers[HeaderId.Subject] ?? string.Empty,
            From = ParseFirst(headers[HeaderId.From]),
            Date = MimeKit.Utils.DateUtils.TryParse(
                headers[HeaderId.Date], out var date)
                    ? date
                    : default,
        };

        AddAll(summary.To, headers[HeaderId.To]);
        AddAll(summary.Cc, headers[HeaderId.Cc]);

        return summary;
    }

    private static void AddAll(IList<EmailAddress> target, string? value)
    {
        // An empty or unparseable header leaves the list untouched rather than failing the
        // summary.
        if (string.IsNullOrWhiteSpace(value)
            || !InternetAddressList.TryParse(value, out var parsed))
        {
            return;
        }

        foreach (var mailbox in parsed.Mailboxes)
        {
            // Mailboxes that ToAddress cannot convert are skipped, so To and Cc may hold fewer
            // entries than the header lists.
            if (MimeMessageMapper.ToAddress(mailbox) is { } address)
            {
                target.Add(address);
            }
        }
    }

    private static EmailAddress? ParseFirst(string? value)
    {
        // Only the first mailbox is kept. Groups and later addresses in From are ignored.
        if (string.IsNullOrWhiteSpace(value)
            || !InternetAddressList.TryParse(value, out var parsed))
        {
            return null;
        }

        return MimeMessageMapper.ToAddress(parsed.Mailboxes.FirstOrDefault());
    }

    /// <summary>
    /// POP3 no filtra en servidor, así que los criterios se comprueban
    /// localmente una vez leídas las cabeceras.
    /// </summary>
    private static bool Matches(EmailSummary summary, EmailQuery query)
    {
        // POP3 no registra lecturas: todos los mensajes se consideran
        // siempre leídos, de modo que ese criterio deja pasar a todos.
        if (!string.IsNullOrWhiteSpace(query.From)
            && !ContainsAddress(summary.From, query.From))
        {
            return false;
        }

        // The To filter passes if any recipient matches. Cc is not considered.
        if (!string.IsNullOrWhiteSpace(query.To)
            && !summary.To.Any(address => ContainsAddress(address, query.To)))
        {
            return false;
        }

        // Subject is never null here because ToSummary substitutes an empty string.
        if (!string.IsNullOrWhiteSpace(query.SubjectContains)
            && !summary.Subject.Contains(
                query.SubjectContains, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Since is inclusive and Before is exclusive. A message whose Date could not be parsed
        // keeps the default value, so any Since drops it and any Before keeps it.
        if (query.Since is { } since && summary.Date < since)
        {
            return false;
        }

        return query.Before is not { } before || summary.Date < before;
    }

    private static bool ContainsAddress(EmailAddress? address, string value)
        => address is not null
            && (address.Address.Contains(value, StringComparison.OrdinalIgnoreCase)
                || (address.Name?.Contains(
                        value, StringComparison.OrdinalIgnoreCase) ?? false));

    /// <summary>
    /// El token es solo el desplazamiento en la lista de mensajes, codificado
    /// en Base64Url para que sea opaco para el consumidor.
    /// </summary>
    private static int DecodeOffset(string? pageToken)
    {
        // An empty, malformed or negative token falls back to offset 0 and silently restarts from
        // the first page instead of failing.
        if (string.IsNullOrWhiteSpace(pageToken))
        {
            return 0;
        }

        try
        {
            var bytes = Base64Url.DecodeFromChars(pageToken.AsSpan());
            var text = Encoding.UTF8.GetString(bytes);
            // Example: offset 25 is encoded as the text "25", giving the token "MjU", which
            // decodes back to 25.
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var offset)
                && offset >= 0
                ? offset
                : 0;
        }
        catch (FormatException)
        {
            return 0;
        }
    }

    private static string EncodeOffset(int offset)
        => Base64Url.EncodeToString(
            Encoding.UTF8.GetBytes(offset.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// The level is Debug because the exception is rethrown and the consumer decides how to report
    /// it.
    /// </summary>
    [LoggerMessage(
        EventId = 1310,
        EventName = "Pop3OperationFailed",
        Level = LogLevel.Debug,
        Message = "Falló la operación POP3 '{operation}'. La excepción se propagará al consumidor")]
    private static partial void LogOperationFailed(ILogger logger, string operation, Exception exception);
}
