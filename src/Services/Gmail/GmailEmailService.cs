using System.Buffers.Text;
using Google;
using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using CalriRel.Interfaces;
using CalriRel.Models;
using MimeKit;
using MimeKit.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace CalriRel.Services.Gmail;

/// <summary>
/// Proveedor de correo que delega en Gmail a través de su API REST oficial.
/// </summary>
/// <remarks>
/// <para><b>Autenticación:</b> la instancia de <see cref="GmailService"/> se construye en el contenedor
/// con una <c>GoogleCredential</c> de cuenta de servicio. Para actuar sobre cuentas Workspace hace
/// falta <i>delegación en todo el dominio</i> y suplantar (<c>CreateWithUser</c>) al buzón que se quiere
/// leer o desde el que se envía.</para>
/// <para><b>Superficie del portal:</b> los nombres públicos (enviar, mover, marcar como leído y leer
/// cabeceras, cuerpo y adjuntos) no dependen del proveedor. Este servicio los traduce internamente a
/// operaciones de la API de Gmail.</para>
/// <para><b>Ámbitos:</b> envío (<c>gmail.send</c>), lectura (<c>gmail.readonly</c>), marcado y
/// movimiento (<c>gmail.modify</c> o <c>https://mail.google.com/</c>) y, si se requiere borrado
/// definitivo, <c>https://mail.google.com/</c>.</para>
/// </remarks>
public sealed partial class GmailEmailService : IEmailService
{
    /// <summary>
    /// "me" is the Gmail API's alias for the authenticated mailbox, which is the impersonated
    /// account under domain-wide delegation, so no address is hard-coded here.
    /// </summary>
    private const string CurrentUser = "me";
    private const string UnreadLabel = "UNREAD";

    private static readonly string[] LocationLabels = ["INBOX", "SPAM", "TRASH"];
    private static readonly string[] SummaryHeaders = ["From", "To", "Cc", "Subject", "Date", "Message-Id"];

    /// <summary>Máximo de lecturas de metadatos que se solapan al completar un lote: la cuota de la API
    /// de Gmail se cuenta por segundo.</summary>
    private const int MaximumConcurrentReads = 4;

    private readonly GmailService _gmail;
    private readonly CalriRelOptions _options;
    private readonly ILogger _logger;

    /// <summary>Crea el proveedor con un cliente de la API ya construido (p. ej. con
    /// <c>HttpClientFactory</c> en el <i>service provider</i>).</summary>
    /// <param name="gmail">Cliente de la API de Gmail.</param>
    /// <param name="options">Configuración aplicada.</param>
    /// <param name="logger">Registro opcional; si se omite los mensajes se descartan en silencio.</param>
    public GmailEmailService(GmailService gmail, CalriRelOptions options, ILogger<GmailEmailService>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(gmail);
        ArgumentNullException.ThrowIfNull(options);
        _gmail = gmail;
        _options = options;
        // Without a logger, NullLogger is used, so the log calls below never need a null check.
        _logger = logger ?? NullLogger<GmailEmailService>.Instance;
    }

    /// <inheritdoc />
    public EmailProvider Provider => EmailProvider.Gmail;

    /// <inheritdoc />
    public EmailCapabilities Capabilities =>
        EmailCapabilities.Folders | EmailCapabilities.Flags |
        EmailCapabilities.Move | EmailCapabilities.Delete | EmailCapabilities.ServerSideSearch;

    /// <inheritdoc />
    public async Task<SendEmailResult> SendAsync(EmailMessage message, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        var mime = await MimeMessageBuilder.BuildAsync(message, _options, ct).ConfigureAwait(false);

        // The MIME message is built before the test-mode check, so a simulated send reports the
        // same MessageId that a real send would.
        if (_options.TestMode)
        {
            LogTestModeSkip(_logger, mime.MessageId);
            return new SendEmailResult
            {
                MessageId = mime.MessageId,
                Provider = EmailProvider.Gmail,
                WasSimulated = true,
                ProviderResponse = "Modo de pruebas: el mensaje no se ha entregado."
            };
        }

        // Recipients are counted only for logging, so Bcc addresses are included in the count but
        // never logged.
        LogSendStarted(_logger, mime.To.Count + mime.Cc.Count + mime.Bcc.Count);
        var raw = await ToRawAsync(mime, ct).ConfigureAwait(false);
        var response = await ExecuteAsync("send", () => _gmail.Users.Messages
            .Send(new Message { Raw = raw }, CurrentUser).ExecuteAsync(ct)).ConfigureAwait(false);
        LogSendSucceeded(_logger, response.Id);

        return new SendEmailResult
        {
            Status = EmailSendStatus.Accepted,
            MessageId = mime.MessageId,
            ProviderMessageId = response.Id,
            Provider = EmailProvider.Gmail
        };
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<EmailFolder>> GetFoldersAsync(CancellationToken ct = default)
    {
        var response = await ExecuteAsync("folders",
            () => _gmail.Users.Labels.List(CurrentUser).ExecuteAsync(ct)).ConfigureAwait(false);
        // A null label list in the response gives an empty folder list, not null.
        return response.Labels?.Select(label => new EmailFolder
        {
            Id = label.Id,
            Name = label.Name,
            Path = label.Name,
            WellKnown = ToWellKnown(label.Id),
            TotalCount = label.MessagesTotal ?? -1,
            UnreadCount = label.MessagesUnread ?? -1
        }).ToList() ?? [];
    }

    /// <inheritdoc />
    public Task<string?> ResolveFolderAsync(WellKnownFolder folder, CancellationToken ct = default)
    {
        // Folders that Gmail has no label for resolve to null, and the caller then applies no
        // folder filter.
        string? id = folder switch
        {
            WellKnownFolder.Inbox => "INBOX",
            WellKnownFolder.Sent => "SENT",
            WellKnownFolder.Drafts => "DRAFT",
            WellKnownFolder.Trash => "TRASH",
            WellKnownFolder.Junk => "SPAM",
            _ => null
        };
        return Task.FromResult(id);
    }

    /// <inheritdoc />
    public async Task<EmailPage<EmailSummary>> GetMessagesAsync(EmailQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        var request = _gmail.Users.Messages.List(CurrentUser);
        request.Q = BuildQuery(query);
        request.MaxResults = query.PageSize;
        request.PageToken = query.PageToken;
        // An explicit FolderId takes priority over the well-known folder. If neither resolves to
        // an ID, no label filter is set and the search covers every label.
        var folder = query.FolderId ?? await ResolveFolderAsync(query.Folder, ct).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(folder))
            request.LabelIds = folder;

        var response = await ExecuteAsync("list", () => request.ExecuteAsync(ct)).ConfigureAwait(false);
        // An empty listing returns straight away, without any metadata reads.
        if (response.Messages is null || response.Messages.Count == 0)
            return EmailPage.Empty<EmailSummary>();

        // At most four metadata reads run at once, and the rest wait on the semaphore. The
        // semaphore is disposed only after Task.WhenAll finishes, when no task can still be
        // waiting on it.
        using var limiter = new SemaphoreSlim(MaximumConcurrentReads);
        // Task.WhenAll returns the results in listing order, not completion order, so the page
        // keeps Gmail's ordering.
        var messages = await Task.WhenAll(response.Messages.Select(async item =>
        {
            await limiter.WaitAsync(ct).ConfigureAwait(false);
            try { return await GetSummaryAsync(item.Id, ct).ConfigureAwait(false); }
            finally { limiter.Release(); }
        })).ConfigureAwait(false);

        // Messages that no longer exist come back as null and are dropped. A page can therefore
        // hold fewer items than PageSize while still carrying the listing's NextPageToken.
        return new EmailPage<EmailSummary>(messages.Where(summary => summary is not null).Select(summary => summary!).ToList(), response.NextPageToken);
    }

    /// <inheritdoc />
    public async Task<EmailMessageDetail?> GetMessageAsync(string messageId, CancellationToken ct = default)
    {
        var mime = await GetMimeAsync(messageId, ct).ConfigureAwait(false);
        return mime is null ? null : MimeMessageMapper.ToDetail(mime, messageId);
    }

    /// <inheritdoc />
    public async Task<EmailAttachment?> DownloadAttachmentAsync(string messageId, string attachmentId,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);
        ArgumentException.ThrowIfNullOrWhiteSpace(attachmentId);
        var mime = await GetMimeAsync(messageId, ct).ConfigureAwait(false);
        return mime is null ? null : await MimeMessageMapper.ExtractAttachmentAsync(mime, attachmentId, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task MarkAsReadAsync(string messageId, bool read = true, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);
        var request = new ModifyMessageRequest();
        // Reading a message in Gmail means removing the UNREAD label, and marking it unread means
        // adding that label back.
        if (read)
            request.RemoveLabelIds = [UnreadLabel];
        else
            request.AddLabelIds = [UnreadLabel];
        await ExecuteAsync("mark-read",
            () => _gmail.Users.Messages.Modify(request, CurrentUser, messageId).ExecuteAsync(ct)).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<string> MoveAsync(string messageId, string destinationFolderId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationFolderId);

        // Se retiran las etiquetas de ubicación y las de usuario para no duplicar el mensaje en varias
        // carpetas; el resto de etiquetas del sistema se conservan.
        var current = await ExecuteAsync("move",
            () => CreateGetRequest(messageId, UsersResource.MessagesResource.GetRequest.FormatEnum.Minimal)
                      .ExecuteAsync(ct)).ConfigureAwait(false);
        // Every location label (INBOX, SPAM, TRASH) and every label not written entirely in
        // capitals is removed, and other system labels stay. For example, moving a message
        // labelled INBOX, UNREAD and Label_7 to SPAM removes INBOX and Label_7 and keeps UNREAD.
        var remove = (current.LabelIds ?? [])
            .Where(label => LocationLabels.Contains(label) || !IsSystemLabel(label))
            .Where(label => !string.Equals(label, destinationFolderId, StringComparison.Ordinal))
            .ToList();
        var request = new ModifyMessageRequest
        {
            AddLabelIds = [destinationFolderId],
            RemoveLabelIds = remove.Count > 0 ? remove : null
        };
        // Gmail no usa identificadores nuevos al mover (a diferencia de la cabecera "immutable" de Exchange).
        await ExecuteAsync("move",
            () => _gmail.Users.Messages.Modify(request, CurrentUser, messageId).ExecuteAsync(ct)).ConfigureAwait(false);
        // Gmail keeps the message ID when labels change, so the caller gets back the same ID it
        // passed in.
        return messageId;
    }

    /// <inheritdoc />
    public async Task MoveToTrashAsync(string messageId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);
        await ExecuteAsync("trash",
            () => _gmail.Users.Messages.Trash(CurrentUser, messageId).ExecuteAsync(ct)).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task DeletePermanentlyAsync(string messageId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);
        // This setting is checked before any API call, so a disabled permanent delete never
        // reaches Gmail.
        if (!_options.Gmail.AllowPermanentDelete)
            throw new NotSupportedException(
                "El borrado permanente está desactivado. Activa CalriRel:Gmail:AllowPermanentDelete y "
                + "autoriza el ámbito https://mail.google.com/ en la delegación; con gmail.modify solo se "
                + "puede mover a la papelera.");
        await ExecuteAsync("delete", () => _gmail.Users.Messages.Delete(CurrentUser, messageId).ExecuteAsync(ct)).ConfigureAwait(false);
    }

    /// <summary>Crea la petición de lectura de un mensaje en el formato indicado.</summary>
    private UsersResource.MessagesResource.GetRequest CreateGetRequest(string messageId,
        UsersResource.MessagesResource.GetRequest.FormatEnum format)
    {
        var request = _gmail.Users.Messages.Get(CurrentUser, messageId);
        request.Format = format;
        return request;
    }

    /// <summary>Recupera el MIME completo del mensaje (<c>format=RAW</c>), o <c>null</c> si ya no existe.</summary>
    /// <param name="messageId">ID interno de Gmail (no el <c>Message-Id</c> de internet).</param>
    private async Task<MimeMessage?> GetMimeAsync(string messageId, CancellationToken ct)
    {
        Message message;
        try
        {
            message = await ExecuteAsync("get", () => CreateGetRequest(messageId,
                UsersResource.MessagesResource.GetRequest.FormatEnum.Raw).ExecuteAsync(ct)).ConfigureAwait(false);
        }
        catch (EmailMessageNotFoundException)
        {
            return null;
        }
        // A response without a Raw body is treated the same as a missing message.
        if (string.IsNullOrEmpty(message.Raw)) return null;

        // base64url -> bytes y parseo del MIME original.
        using var stream = new MemoryStream(Base64Url.DecodeFromChars(message.Raw.AsSpan()));
        return await MimeMessage.LoadAsync(stream, ct).ConfigureAwait(false);
    }

    /// <summary>Convierte una referencia del listado en un resumen a partir de sus metadatos (remitente,
    /// asunto, etiquetas). Si el mensaje ya no existe se omite en el resultado.</summary>
    private async Task<EmailSummary?> GetSummaryAsync(string messageId, CancellationToken ct)
    {
        Message message;
        try
        {
            var request = CreateGetRequest(messageId, UsersResource.MessagesResource.GetRequest.FormatEnum.Metadata);
            request.MetadataHeaders = SummaryHeaders;
            message = await ExecuteAsync("get", () => request.ExecuteAsync(ct)).ConfigureAwait(false);
        }
        catch (EmailMessageNotFoundException)
        {
            return null;
        }
        var labels = message.LabelIds ?? [];
        var headers = message.Payload?.Headers ?? [];
        var sender = ParseFirst(GetHeader(headers, "From"));
        var recipients = new List<EmailAddress>();
        if (GetHeader(headers, "To") is { } to) AddAll(recipients, to);
        var copies = new List<EmailAddress>();
        if (GetHeader(headers, "Cc") is { } cc) AddAll(copies, cc);
        return new EmailSummary
        {
            Id = message.Id,
            Provider = EmailProvider.Gmail,
            From = sender ?? new EmailAddress(string.Empty),
            To = recipients,
            Cc = copies,
            Subject = GetHeader(headers, "Subject") ?? string.Empty,
            Date = ParseDate(message, GetHeader(headers, "Date")),
            MessageId = GetHeader(headers, "Message-Id"),
            IsRead = !labels.Contains(UnreadLabel),
            IsDraft = labels.Contains("DRAFT")
        };
    }

    /// <summary>Ejecuta una llamada a la API de Gmail y clasifica sus fallos en la excepción tipada del
    /// contrato agnóstico.</summary>
    /// <remarks>
    /// <para><c>404</c> → <see cref="EmailMessageNotFoundException"/>. <c>401/403</c> →
    /// <see cref="EmailAuthenticationException"/>. <c>429/500/503</c> →
    /// transporte transitorio (<see cref="EmailTransportException.IsTransient"/>). El resto, transporte.
    /// </para>
    /// </remarks>
    private async Task<T> ExecuteAsync<T>(string operation, Func<Task<T>> action)
    {
        // GoogleApiException is handled first, so API error responses are mapped by status code.
        // Only network-level failures reach the second handler.
        try { return await action().ConfigureAwait(false); }
        catch (GoogleApiException exception)
        {
            LogOperationFailed(_logger, operation, exception);
            throw MapGoogleException(exception, operation);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            // Fallos de red se envuelven con IsTransient=true para reintento controlado por el consumidor.
            LogOperationFailed(_logger, operation, exception);
            // Network failures are always marked transient, because no HTTP status was received.
            throw new EmailTransportException($"No se pudo contactar con la API de Gmail durante '{operation}'.",
                EmailProvider.Gmail, operation, innerException: exception)
            {
                IsTransient = true
            };
        }
    }

    /// <summary>Traduce una respuesta de error de la API de Gmail a la excepción tipada del contrato
    /// agnóstico, conservando la causa original.</summary>
    private static CalriRelException MapGoogleException(GoogleApiException exception, string operation)
    {
        // The first error reason Gmail reports is kept on the transport exception, and it may be
        // null.
        var reason = exception.Error?.Errors?.FirstOrDefault()?.Reason;
        switch (exception.HttpStatusCode)
        {
            case System.Net.HttpStatusCode.NotFound:
                // The mapper has no message ID, so every 404 is reported with this fixed
                // placeholder regardless of the operation.
                return new EmailMessageNotFoundException(messageId: "desconocido", EmailProvider.Gmail, exception);
            case System.Net.HttpStatusCode.Unauthorized:
            case System.Net.HttpStatusCode.Forbidden:
                // Un 403 "delegation denied" es de permisos: hay que revisar la delegación en todo el dominio.
                return new EmailAuthenticationException(
                    $"Gmail denegó la operación '{operation}': {exception.Error?.Message}. "
                    + "Revisa los ámbitos autorizados en la delegación en todo el dominio y que la cuenta de "
                    + "servicio pueda suplantar a ese buzón.",
                    EmailProvider.Gmail, operation, exception);
            default:
                return new EmailTransportException(
                    $"Gmail devolvió un error en '{operation}': {exception.Error?.Message ?? exception.Message}",
                    EmailProvider.Gmail, operation, reason, exception.HttpStatusCode, exception)
                {
                    IsTransient = exception.HttpStatusCode is System.Net.HttpStatusCode.TooManyRequests
                        or System.Net.HttpStatusCode.InternalServerError or System.Net.HttpStatusCode.ServiceUnavailable
                };
        }
    }

    // ---- MIME <-> API ---------------------------------------------------------------------------

    /// <summary>Convierte un mensaje MIME en el formato que espera la API de Gmail: bytes -> base64url.</summary>
    private static async Task<string> ToRawAsync(MimeMessage mime, CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        await mime.WriteToAsync(buffer, ct).ConfigureAwait(false);
        // Gmail expects the message bytes as base64url text; ToArray copies the written buffer
        // before it is encoded.
        return Base64Url.EncodeToString(buffer.ToArray());
    }

    /// <summary>Traduce la búsqueda genérica (<see cref="EmailQuery"/>) a la sintaxis de
    /// <a href="https://support.google.com/mail/answer/7190">búsqueda de Gmail</a> del parámetro
    /// <c>q</c>.</summary>
    private static string BuildQuery(EmailQuery query)
    {
        var parts = new List<string>();
        if (query.UnreadOnly) parts.Add("is:unread");
        if (query.WithAttachmentsOnly) parts.Add("has:attachment");
        // Gmail separa el modificador del valor con dos puntos, sin espacio; los valores van siempre
        // entre comillas.
        if (!string.IsNullOrWhiteSpace(query.From)) parts.Add("from:" + Quote(query.From));
        if (!string.IsNullOrWhiteSpace(query.To)) parts.Add("to:" + Quote(query.To));
        if (!string.IsNullOrWhiteSpace(query.SubjectContains)) parts.Add("subject:" + Quote(query.SubjectContains));
        // Body text goes in as a bare quoted phrase with no operator, so Gmail matches it anywhere
        // in the message.
        if (!string.IsNullOrWhiteSpace(query.BodyContains)) parts.Add(Quote(query.BodyContains));
        // Only the UTC calendar day is kept, so the time of day in Since or Before is ignored.
        if (query.Since is { } since) parts.Add($"after:{since.UtcDateTime:yyyy/MM/dd}");
        if (query.Before is { } before) parts.Add($"before:{before.UtcDateTime:yyyy/MM/dd}");
        // With no criteria the result is an empty string, and the list is not filtered by q.
        return string.Join(' ', parts);
    }

    /// <summary>
    /// Embedded double quotes are stripped so the value cannot close the quoted term early. For
    /// example, the input a"b becomes "ab".
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", string.Empty, StringComparison.Ordinal) + "\"";

    /// <summary>Distingue las etiquetas de ubicación definidas por Google (siempre en mayúsculas) de las de
    /// usuario, que se nombran de cualquier forma.</summary>
    private static bool IsSystemLabel(string label) => label.Equals(label.ToUpperInvariant(), StringComparison.Ordinal);

    /// <summary>Deduce la carpeta estándar a partir de su identificador conocido de Gmail; las etiquetas de
    /// usuario no tienen equivalente y devuelven <c>null</c>.</summary>
    private static WellKnownFolder? ToWellKnown(string? labelId) => labelId switch
    {
        "INBOX" => WellKnownFolder.Inbox,
        "SENT" => WellKnownFolder.Sent,
        "DRAFT" => WellKnownFolder.Drafts,
        "TRASH" => WellKnownFolder.Trash,
        "SPAM" => WellKnownFolder.Junk,
        _ => null
    };

    /// <summary>Busca una cabecera concreta por su nombre, ignorando mayúsculas y minúsculas.</summary>
    private static string? GetHeader(IList<MessagePartHeader>? headers, string name)
        => headers?.FirstOrDefault(header => string.Equals(header.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;

    /// <summary>Lee la fecha de una cabecera con el analizador RFC 2822; si falta o no se entiende recurre a
    /// la marca de tiempo (en milisegundos) que Gmail asigna a cada mensaje.</summary>
    private static DateTimeOffset ParseDate(Message message, string? header)
        => DateUtils.TryParse(header, out var date) ? date :
           message.InternalDate is { } millis ? DateTimeOffset.FromUnixTimeMilliseconds(millis) : default;

    /// <summary>Analiza un valor de cabecera que admite varias direcciones y devuelve la primera.</summary>
    private static EmailAddress? ParseFirst(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Only the first mailbox is used, and group syntax contributes only the mailboxes it
        // contains.
        return InternetAddressList.TryParse(value, out var list)
            ? MimeMessageMapper.ToAddress(list.Mailboxes.FirstOrDefault())
            : null;
    }

    /// <summary>Añade a la colección todas las direcciones de una cabecera con varias (<c>To</c>, <c>Cc</c>);
    /// las que no se pueden analizar se ignoran.</summary>
    private static void AddAll(IList<EmailAddress> target, string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || !InternetAddressList.TryParse(value, out var list)) return;
        foreach (var mailbox in list.Mailboxes)
        {
            var address = MimeMessageMapper.ToAddress(mailbox);
            // Addresses that the mapper turns into null are skipped instead of being added.
            if (address is not null) target.Add(address);
        }
    }

    [LoggerMessage(EventId = 1400, EventName = "GmailSendStarted", Level = LogLevel.Debug,
        Message = "Enviando correo por la API de Gmail a {recipientCount} destinatarios")]
    private static partial void LogSendStarted(ILogger logger, int recipientCount);

    [LoggerMessage(EventId = 1401, EventName = "GmailSendSucceeded", Level = LogLevel.Debug,
        Message = "Gmail aceptó el mensaje y le asignó el identificador {providerMessageId}")]
    private static partial void LogSendSucceeded(ILogger logger, string? providerMessageId);

    [LoggerMessage(EventId = 1402, EventName = "GmailTestModeSkip", Level = LogLevel.Information,
        Message = "Modo de pruebas activo: no se entrega el mensaje {messageId}")]
    private static partial void LogTestModeSkip(ILogger logger, string? messageId);

    [LoggerMessage(EventId = 1403, EventName = "GmailOperationFailed", Level = LogLevel.Debug,
        Message = "Falló la operación de Gmail '{operation}'. La excepción se propagará al consumidor")]
    private static partial void LogOperationFailed(ILogger logger, string operation, Exception exception);
}
