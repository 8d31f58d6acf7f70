/*
 * Sends, lists, reads, moves and deletes mail in one Exchange Online mailbox through Microsoft
 * Graph, and every request is addressed to the user set in the options. Sending first builds a
 * MIME message and then maps it to a Graph message. Attachments under the size threshold travel
 * inside that message. When any attachment reaches the threshold, the message is created as a
 * draft, the large files are uploaded in slices, and then the draft is sent. Reads turn an
 * EmailQuery into Graph search, filter and paging parameters, and map Graph messages back to the
 * application's summary and detail models. Graph requests other than the slice upload go through
 * ExecuteAsync, which logs failures and converts Graph and network errors into the application's
 * email exceptions, optionally turning a 404 into null.
 */
using System.Globalization;
using System.Net;
using CalriRel.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Kiota.Abstractions;
using MimeKit;
using CalriRel.Interfaces;
using EmailAddress = CalriRel.Models.EmailAddress;

namespace CalriRel.Services.Microsoft365;

/// <summary>
/// Envío por Microsoft Graph sobre un buzón de Exchange Online, con la misma identidad que el resto de
/// la aplicación. La autenticación (credenciales de cliente y tokens) se delega íntegramente en
/// <see cref="GraphServiceClient"/>: este proveedor no accede en ningún momento a secretos ni tokens.
/// </summary>
public sealed partial class Microsoft365EmailService : IEmailService
{
    /// <summary>Tamaño a partir del cual un adjunto se añade mediante sesión de carga.</summary>
    private const int LargeAttachmentThreshold = 3 * 1024 * 1024;

    /// <summary>Fragmento empleado al subir adjuntos (múltiplo de 320 KiB: 1,25 MiB).</summary>
    private const int UploadSliceSize = 320 * 4 * 1024;

    /// <summary>Preferencia de Graph para obtener identificadores estables ante movimientos entre carpetas.</summary>
    private const string ImmutableIdPreference = "IdType=\"ImmutableId\"";

    /// <summary>
    /// Fields requested for list summaries. GetMessageAsync extends this same array with bcc,
    /// reply-to, body and headers, so a field added here is also fetched for the detail view.
    /// </summary>
    private static readonly string[] SummarySelect =
    [
        "id", "conversationId", "internetMessageId", "subject", "from", "toRecipients",
        "ccRecipients", "receivedDateTime", "isRead", "hasAttachments", "bodyPreview", "parentFolderId"
    ];

    /// <summary>
    /// Authentication is left to the client. Every request path starts from Users[UserId].
    /// </summary>
    private readonly GraphServiceClient _graph;
    /// <summary>
    /// Read on each call for UserId, SaveToSentItems and TestMode, and also handed to the MIME
    /// builder.
    /// </summary>
    private readonly CalriRelOptions _options;
    /// <summary>
    /// Never null: the constructor falls back to NullLogger, so the log helpers need no checks.
    /// </summary>
    private readonly ILogger _logger;

    public Microsoft365EmailService(
        GraphServiceClient graph,
        CalriRelOptions options,
        ILogger<Microsoft365EmailService>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(options);

        _graph = graph;
        _options = options;
        _logger = logger ?? NullLogger<Microsoft365EmailService>.Instance;

        // The mailbox id is checked once here, while the UserId property rereads it on every
        // request. An empty or whitespace value therefore fails at construction instead of on the
        // first Graph call.
        if (string.IsNullOrWhiteSpace(_options.Microsoft365.UserId))
        {
            throw new EmailConfigurationException(
                "Indica CalriRel:Microsoft365:UserId con el buzón sobre el que opera la aplicación: " +
                "con permisos de aplicación no hay un buzón propio implícito.",
                EmailProvider.Microsoft365);
        }
    }

    /// <inheritdoc />
    public EmailProvider Provider => EmailProvider.Microsoft365;

    /// <inheritdoc />
    public EmailCapabilities Capabilities => EmailCapabilities.All;

    /// <summary>Buzón sobre el que se resuelven rutas y mensajes.</summary>
    private string UserId => _options.Microsoft365.UserId;

    #region IEmailSender

    /// <inheritdoc />
    /// <remarks>
    /// Si ningún adjunto alcanza los 3 MB, el mensaje se envía de una sola vez; en otro caso se crea un
    /// borrador con todos los destinatarios, se suben los adjuntos grandes fragmento a fragmento y
    /// después se envía el borrador.
    /// </remarks>
    public async Task<SendEmailResult> SendAsync(EmailMessage message, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(message);

        // The MIME message is built even in test mode. Its MessageId becomes the result's
        // MessageId, and the Graph subject, recipients and sender are taken from it rather than
        // from the EmailMessage.
        MimeMessage mime = await MimeMessageBuilder.BuildAsync(message, _options, ct).ConfigureAwait(false);

        // Test mode returns before any Graph request, so nothing is created in the mailbox, not
        // even a draft.
        if (_options.TestMode)
        {
            LogTestModeSkip(_logger, mime.MessageId);

            return new SendEmailResult
            {
                MessageId = mime.MessageId,
                Provider = EmailProvider.Microsoft365,
                WasSimulated = true,
                ProviderResponse = "Modo de pruebas: el mensaje no se ha entregado."
            };
        }

        // The conversion embeds attachments below the threshold and skips the rest. The filter
        // below uses the same GetSize test, so each attachment ends up either embedded or in the
        // upload list.
        Message graphMessage = await ToGraphMessageAsync(message, mime, ct).ConfigureAwait(false);

        // Example: with attachments of 1 MiB and 5 MiB, only the 5 MiB one (5,242,880 ≥ 3,145,728
        // bytes) is listed, and the draft path is taken. With only the 1 MiB attachment the list
        // is empty, and a single sendMail request is used.
        List<EmailAttachment> largeAttachments = message.Attachments
            .Where(attachment => GetSize(attachment) >= LargeAttachmentThreshold)
            .ToList();

        // The recipient count is used only for this log entry.
        LogSendStarted(_logger, message.AllRecipients().Count(), largeAttachments.Count);

        string? providerMessageId;

        if (largeAttachments.Count > 0)
        {
            providerMessageId = await SendWithLargeAttachmentsAsync(graphMessage, largeAttachments, ct).ConfigureAwait(false);
        }
        else
        {
            providerMessageId = await SendDirectAsync(graphMessage, ct).ConfigureAwait(false);
        }

        // Logs the MIME Message-ID, not Graph's identifier.
        LogSendSucceeded(_logger, mime.MessageId);

        // Accepted means Graph took the request. ProviderMessageId is null on the direct path and
        // is the draft id on the upload path.
        return new SendEmailResult
        {
            Status = EmailSendStatus.Accepted,

            MessageId = mime.MessageId,
            ProviderMessageId = providerMessageId,
            Provider = EmailProvider.Microsoft365
        };
    }

    /// <summary>
    /// sendMail returns no message resource, so there is no Graph identifier to report and null is
    /// returned. SaveToSentItems decides whether Exchange keeps a copy in Sent Items.
    /// </summary>
    private async Task<string?> SendDirectAsync(Message message, CancellationToken ct)
    {
        await ExecuteAsync("send", () => _graph.Users[UserId].SendMail.PostAsync(
            new Microsoft.Graph.Users.Item.SendMail.SendMailPostRequestBody
            {
                Message = message,
                SaveToSentItems = _options.Microsoft365.SaveToSentItems
            }, cancellationToken: ct)).ConfigureAwait(false);

        return null;
    }

    private async Task<string?> SendWithLargeAttachmentsAsync(
        Message message, List<EmailAttachment> largeAttachments, CancellationToken ct)
    {
        // 1) Crear el borrador con el mensaje y los adjuntos que sí caben.
        Message? draft = await ExecuteAsync(
            "create-draft", () => _graph.Users[UserId].Messages.PostAsync(message, configuration =>
            {
                // The immutable id is requested because the draft id is reused for every upload,
                // for the send request, and as the returned ProviderMessageId.
                configuration.Headers.Add("Prefer", ImmutableIdPreference);
            }, ct), false).ConfigureAwait(false);

        string? draftId = draft?.Id;

        // The uploads and the send both address the draft by id, so without one nothing further
        // can be done.
        if (draftId is null)
        {
            throw new EmailTransportException(
                "Microsoft Graph no devolvió el identificador del borrador creado.",
                EmailProvider.Microsoft365,
                operation: "create-draft");
        }

        // 2) Subir los adjuntos grandes mediante sesión de carga.
        foreach (EmailAttachment attachment in largeAttachments)
        {
            // Cancellation is checked between files, so a cancel stops before the next upload
            // starts. Files are uploaded one after another, all before the send.
            ct.ThrowIfCancellationRequested();
            await UploadLargeAttachmentAsync(draftId, attachment, ct).ConfigureAwait(false);
        }

        // 3) Enviar el borrador. A partir de aquí el mensaje ya no se puede retirar.
        await ExecuteAsync(
            "send-draft",
            () => _graph.Users[UserId].Messages[draftId].Send.PostAsync(cancellationToken: ct)).ConfigureAwait(false);

        return draftId;
    }

    private async Task UploadLargeAttachmentAsync(string draftId, EmailAttachment attachment, CancellationToken ct)
    {
        // In-memory Content takes precedence. Otherwise FilePath is expected to be set, and the
        // whole file is read into memory before slicing.
        byte[] content = attachment.Content
            ?? await File.ReadAllBytesAsync(attachment.FilePath!, ct).ConfigureAwait(false);

        // The session declares the name, size, type and inline data up front. Size is taken from
        // content.Length rather than attachment.Size so it matches the bytes actually streamed
        // below.
        var body = new Microsoft.Graph.Users.Item.Messages.Item.Attachments.CreateUploadSession.
            CreateUploadSessionPostRequestBody
        {
            AttachmentItem = new AttachmentItem
            {
                AttachmentType = AttachmentType.File,
                Name = attachment.FileName,
                Size = content.Length,
                ContentType = attachment.ContentType ?? EmailUtils.GuessContentType(attachment.FileName),
                IsInline = attachment.IsInline,
                ContentId = attachment.ContentId
            }
        };

        // Session creation goes through ExecuteAsync, so its errors are mapped like any other
        // call. A null result is reported as a transport error.
        UploadSession? session = await ExecuteAsync(
            "upload-session",
            () => _graph.Users[UserId].Messages[draftId].Attachments.CreateUploadSession.PostAsync(
                body, cancellationToken: ct), false).ConfigureAwait(false);

        if (session is null)
        {
            throw new EmailTransportException(
                $"Microsoft Graph no creó la sesión de carga del adjunto '{attachment.FileName}'.",
                EmailProvider.Microsoft365,
                operation: "upload-session");
        }

        LogLargeAttachmentUpload(_logger, attachment.FileName, content.Length);

        using var stream = new MemoryStream(content);

        // The task sends the stream to the session in slices of 1,310,720 bytes using the client's
        // request adapter. Example: a 4 MiB file (4,194,304 bytes) goes up as three full slices
        // and a final slice of 262,144 bytes.
        var task = new LargeFileUploadTask<FileAttachment>(session, stream, UploadSliceSize, _graph.RequestAdapter);

        try
        {
            // A finished upload that reports no success is raised as a transport error for the
            // upload-session operation.
            UploadResult<FileAttachment> result = await task.UploadAsync(cancellationToken: ct).ConfigureAwait(false);

            if (!result.UploadSucceeded)
            {
                throw new EmailTransportException(
                    $"No se completó la subida del adjunto '{attachment.FileName}'.",
                    EmailProvider.Microsoft365,
                    operation: "upload-session");
            }
        }
        catch (ODataError error)
        {
            // This upload is not wrapped in ExecuteAsync. Graph errors are mapped here with the
            // same MapODataError, but no failure log entry is written.
            throw MapODataError(error, "upload-session");
        }
    }

    #endregion

    #region IEmailReader

    /// <inheritdoc />
    public async Task<IReadOnlyList<EmailFolder>> GetFoldersAsync(CancellationToken ct = default)
    {
        // One request for up to 100 folders. The response's next-page link is not followed.
        MailFolderCollectionResponse? result = await ExecuteAsync(
            "folders",
            () => _graph.Users[UserId].MailFolders.GetAsync(configuration =>
            {
                configuration.QueryParameters.Top = 100;
            }, ct)).ConfigureAwait(false);

        // Missing counts become -1 so they can be told apart from zero. Path is only the display
        // name, and WellKnown comes from matching that name exactly. A null response yields an
        // empty list.
        return result?.Value?.Select(folder => new EmailFolder
        {
            Id = folder.Id ?? string.Empty,
            Name = folder.DisplayName ?? string.Empty,
            Path = folder.DisplayName,
            TotalCount = folder.TotalItemCount ?? -1,
            UnreadCount = folder.UnreadItemCount ?? -1,
            WellKnown = ToWellKnown(folder.DisplayName)
        }).ToList() ?? [];
    }

    /// <inheritdoc />
    public Task<string?> ResolveFolderAsync(WellKnownFolder folder, CancellationToken ct = default) =>
        Task.FromResult<string?>(folder switch
        {
            WellKnownFolder.Inbox => "inbox",
            WellKnownFolder.Sent => "sentitems",
            WellKnownFolder.Drafts => "drafts",
            WellKnownFolder.Trash => "deleteditems",
            WellKnownFolder.Junk => "junkemail",
            WellKnownFolder.Archive => "archive",
            _ => null
        });

    /// <inheritdoc />
    public async Task<EmailPage<EmailSummary>> GetMessagesAsync(
        EmailQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        // An explicit FolderId wins over the Folder enum. Graph accepts the well-known names from
        // ResolveFolderAsync, such as "inbox", in place of folder ids. A null result lists the
        // whole mailbox.
        string? folderId = query.FolderId ?? await ResolveFolderAsync(query.Folder, ct).ConfigureAwait(false);

        string? search = BuildSearch(query);
        // Search and filter are exclusive: body text disables every structured criterion.
        string? filter = search is null ? BuildFilter(query) : null;
        int skip = ParseSkip(query.PageToken);
        // Ordering is sent only when there is neither search nor filter, so NewestFirst affects
        // unfiltered listings only. Example: UnreadOnly alone produces the filter "isRead eq
        // false" and no orderBy.
        string[]? orderBy = search is null && filter is null
            ? new[] { query.NewestFirst ? "receivedDateTime desc" : "receivedDateTime asc" }
            : null;

        // The two endpoints have different query-parameter types, which is why ApplySummarySelect
        // has two overloads with identical bodies.
        MessageCollectionResponse? result = await ExecuteAsync("list", () => string.IsNullOrWhiteSpace(folderId)
            ? _graph.Users[UserId].Messages.GetAsync(configuration =>
            {
                ApplySummarySelect(configuration.QueryParameters, configuration.Headers, search, filter, orderBy, skip);
                configuration.QueryParameters.Top = query.PageSize;
            }, ct)
            : _graph.Users[UserId].MailFolders[folderId].Messages.GetAsync(configuration =>
            {
                ApplySummarySelect(configuration.QueryParameters, configuration.Headers, search, filter, orderBy, skip);
                configuration.QueryParameters.Top = query.PageSize;
            }, ct)).ConfigureAwait(false);

        // A null response or a null value list yields an empty page.
        List<EmailSummary> messages = result?.Value?.Select(ToSummary).ToList() ?? [];

        // The page token is a plain offset. Example: skip 50 with page size 25 and 25 results
        // gives the token "75". Ten results give a null token. A full last page still yields a
        // token, and the next request returns an empty page with a null token.
        int nextSkip = skip + messages.Count;

        return new EmailPage<EmailSummary>(
            messages,
            messages.Count == query.PageSize
                ? nextSkip.ToString(CultureInfo.InvariantCulture)
                : null);
    }

    /// <summary>
    /// Solicita el objeto con <see cref="ImmutableIdPreference"/> (IDs estables ante movimientos entre
    /// carpetas) y <c>$expand=attachments</c> para no depender de una llamada adicional: los adjuntos
    /// más pesados pueden descargarse después con el identificador que aquí se devuelve.
    /// </summary>
    public async Task<EmailMessageDetail?> GetMessageAsync(string messageId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);

        // With allowNotFound, a 404 returns null, so a missing message is reported as null instead
        // of as an exception.
        Message? result = await ExecuteAsync(
            "get",
            () => _graph.Users[UserId].Messages[messageId].GetAsync(configuration =>
            {
                // Graph returns internetMessageHeaders only when $select names it.
                configuration.QueryParameters.Select = [.. SummarySelect, "bccRecipients", "replyTo", "body", "internetMessageHeaders"];
                // Only attachment metadata is expanded. The bytes are fetched separately by
                // DownloadAttachmentAsync using the returned ids.
                configuration.QueryParameters.Expand = ["attachments($select=id,name,contentType,size,isInline)"];
                configuration.Headers.Add("Prefer", ImmutableIdPreference);
            }, ct),
            allowNotFound: true).ConfigureAwait(false);

        if (result is null)
        {
            return null;
        }

        // Id falls back to the requested id. The body's content type decides whether HtmlBody or
        // TextBody is filled, and the other stays null. A missing date becomes
        // default(DateTimeOffset).
        var detail = new EmailMessageDetail
        {
            Id = result.Id ?? messageId,
            ThreadId = result.ConversationId,
            FolderId = result.ParentFolderId,
            MessageId = result.InternetMessageId,
            Subject = result.Subject ?? string.Empty,
            From = ToAddress(result.From),
            Date = result.ReceivedDateTime ?? default,
            IsRead = result.IsRead ?? false,
            HasAttachments = result.HasAttachments ?? false,
            InReplyTo = null,
            HtmlBody = result.Body?.ContentType == BodyType.Html ? result.Body.Content : null,
            TextBody = result.Body?.ContentType == BodyType.Text ? result.Body.Content : null
        };

        // AddAll skips recipients without an address.
        AddAll(detail.To, result.ToRecipients);
        AddAll(detail.Cc, result.CcRecipients);
        AddAll(detail.Bcc, result.BccRecipients);
        AddAll(detail.ReplyTo, result.ReplyTo);

        // Assignment through the indexer means that when a header name repeats, the last value
        // kept is the last one returned.
        foreach (InternetMessageHeader header in result.InternetMessageHeaders ?? [])
        {
            if (header.Name is not null && header.Value is not null)
            {
                detail.Headers[header.Name] = header.Value;
            }
        }

        foreach (Attachment attachment in result.Attachments ?? [])
        {
            // No Content is set here. Inline attachments get their Graph attachment id as
            // ContentId, a missing name becomes "adjunto", and a missing size becomes 0.
            detail.Attachments.Add(new EmailAttachment
            {
                Id = attachment.Id,
                FileName = attachment.Name ?? "adjunto",
                ContentType = attachment.ContentType,
                Size = attachment.Size ?? 0,
                ContentId = attachment.IsInline == true ? attachment.Id : null
            });
        }

        return detail;
    }

    /// <inheritdoc />
    public async Task<EmailAttachment?> DownloadAttachmentAsync(
        string messageId, string attachmentId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);
        ArgumentException.ThrowIfNullOrWhiteSpace(attachmentId);

        Attachment? result = await ExecuteAsync(
            "download-attachment",
            () => _graph.Users[UserId].Messages[messageId].Attachments[attachmentId].GetAsync(configuration =>
            {
                configuration.Headers.Add("Prefer", ImmutableIdPreference);
            }, ct),
            allowNotFound: true).ConfigureAwait(false);

        // Only file attachments carry bytes. Other attachment kinds, and a 404, both return null.
        if (result is not FileAttachment file)
        {
            return null;
        }

        // Size prefers Graph's reported size, then the byte length, then 0. ContentId is kept only
        // for inline files.
        return new EmailAttachment
        {
            Id = file.Id,
            FileName = file.Name ?? "adjunto",
            ContentType = file.ContentType,
            Content = file.ContentBytes,
            ContentId = file.IsInline is true ? file.ContentId : null,
            Size = file.Size ?? file.ContentBytes?.Length ?? 0
        };
    }

    /// <inheritdoc />
    public async Task MarkAsReadAsync(string messageId, bool read = true, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);

        // The PATCH sends only IsRead, so read=false marks the message unread. Not-found is not
        // allowed here, so a 404 throws.
        await ExecuteAsync(
            "mark-read",
            () => _graph.Users[UserId].Messages[messageId].PatchAsync(
                new Message { IsRead = read }, configuration =>
                {
                    configuration.Headers.Add("Prefer", ImmutableIdPreference);
                }, ct), false).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<string> MoveAsync(string messageId, string destinationFolderId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationFolderId);

        // Graph returns the moved message, and with the immutable-id preference its id is the one
        // to keep using.
        Message? result = await ExecuteAsync(
            "move",
            () => _graph.Users[UserId].Messages[messageId].Move.PostAsync(
                new Microsoft.Graph.Users.Item.Messages.Item.Move.MovePostRequestBody
                {
                    DestinationId = destinationFolderId
                }, configuration =>
                {
                    configuration.Headers.Add("Prefer", ImmutableIdPreference);
                }, ct), false).ConfigureAwait(false);

        // An empty string means Graph returned no message body.
        return result?.Id ?? string.Empty;
    }

    /// <inheritdoc />
    public async Task MoveToTrashAsync(string messageId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);

        // Trash is a move to the Deleted Items well-known folder, which can be undone.
        // DeletePermanentlyAsync sends a DELETE instead.
        string trash = await ResolveFolderAsync(WellKnownFolder.Trash, ct).ConfigureAwait(false)
            ?? "deleteditems";

        await MoveAsync(messageId, trash, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task DeletePermanentlyAsync(string messageId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);

        // A DELETE on the message resource. A 404 throws through the non-generic ExecuteAsync.
        await ExecuteAsync("delete", () => _graph.Users[UserId].Messages[messageId].DeleteAsync(
            configuration =>
            {
                configuration.Headers.Add("Prefer", ImmutableIdPreference);
            }, ct)).ConfigureAwait(false);
    }

    #endregion

    #region Mapeo de errores

    /// <summary>
    /// Traduce un error de la API a la excepción común. <paramref name="allowNotFound"/> permite que un
    /// 404 se interprete como mensaje inexistente (null) en lugar de como falta de acceso.
    /// </summary>
    private async Task<T?> ExecuteAsync<T>(
        string operation,
        Func<Task<T?>> action,
        bool allowNotFound = false) where T : class
    {
        try
        {
            // The delegate is invoked inside the try, so both synchronous throws and faulted tasks
            // are caught.
            return await action().ConfigureAwait(false);
        }
        catch (ODataError error)
        {
            // Failures are logged at Debug before mapping, because the exception reaches the
            // caller anyway.
            LogOperationFailed(_logger, operation, error);

            // Example: GetMessageAsync on a deleted id receives a 404 and returns null.
            // MarkAsReadAsync on the same id throws a non-transient transport exception with
            // status 404.
            if (allowNotFound && error.ResponseStatusCode == (int)HttpStatusCode.NotFound)
            {
                return null;
            }

            throw MapODataError(error, operation);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            // Network and I/O failures have no HTTP status, so they are always flagged transient.
            LogOperationFailed(_logger, operation, ex);

            throw new EmailTransportException(
                $"No se pudo contactar con Microsoft Graph durante '{operation}'.",
                EmailProvider.Microsoft365,
                operation,
                innerException: ex)
            {
                IsTransient = true
            };
        }
    }

    private async Task ExecuteAsync(string operation, Func<Task> action)
    {
        // Void operations are wrapped in a delegate that returns null so they share the same
        // logging and mapping. allowNotFound is false, so a 404 always throws.
        await ExecuteAsync<object>(
            operation,
            async () =>
            {
                await action().ConfigureAwait(false);

                return null;
            },
            false).ConfigureAwait(false);
    }

    /// <summary>
    /// Distingue error propio (falta de permisos o de acceso al buzón) de transporte (transitorio) y
    /// conserva la traza del error original en ambos casos.
    /// </summary>
    private static CalriRelException MapODataError(ODataError error, string operation)
    {
        // Example: a 429 with "Retry-After: 30" becomes a transient transport exception with
        // RetryAfter of 30 seconds. A 500 is non-transient with no RetryAfter. A 403 becomes an
        // authentication exception.
        HttpStatusCode statusCode = (HttpStatusCode)error.ResponseStatusCode;
        string? code = error.Error?.Code;
        string message = error.Error?.Message ?? error.Message;

        // 401 and 403 are reported as permission problems with the required Graph permissions
        // named, never as transient.
        if (statusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            return new EmailAuthenticationException(
                $"Microsoft Graph denegó la operación '{operation}': {message}. Revisa los permisos de " +
                "aplicación (Mail.Send para enviar, Mail.ReadWrite para leer y modificar) y el ámbito de " +
                "acceso al buzón configurado en Exchange Online.",
                EmailProvider.Microsoft365,
                operation: operation,
                innerException: error);
        }

        // Límite de peticiones o indisponibilidad del servicio: transitorio por definición.
        return new EmailTransportException(
            $"Microsoft Graph devolvió un error en '{operation}': {message}",
            EmailProvider.Microsoft365,
            operation,
            code,
            statusCode,
            error)
        {
            IsTransient = statusCode == HttpStatusCode.TooManyRequests
                || statusCode is HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout,
            RetryAfter = GetRetryAfter(error)
        };
    }

    private static TimeSpan? GetRetryAfter(ODataError error)
    {
        // Only the delta-seconds form is parsed, using the first value. An HTTP-date value or a
        // missing header yields null.
        if (error.ResponseHeaders is not null
            && error.ResponseHeaders.TryGetValue("Retry-After", out IEnumerable<string>? values)
            && int.TryParse(values.FirstOrDefault(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int seconds))
        {
            return TimeSpan.FromSeconds(seconds);
        }

        return null;
    }

    #endregion

    #region Construcción de los filtros de Graph

    private static string? BuildSearch(EmailQuery query)
    {
        // `search` no admite combinarse con orderBy ni filter: cuando hay texto que buscar en el cuerpo
        // se prescinde de los filtros estructurados.
        if (string.IsNullOrWhiteSpace(query.BodyContains))
        {
            return null;
        }

        // Embedded double quotes are removed and the whole text is quoted as one phrase. Example:
        // say "hi" becomes "say hi".
        return "\"" + query.BodyContains.Replace("\"", string.Empty, StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// Each set criterion adds one clause, and the clauses are joined with "and". With no criteria
    /// the result is null. Example: UnreadOnly and From x'y give "isRead eq false and
    /// contains(from/emailAddress/address, 'x''y')".
    /// </summary>
    private static string? BuildFilter(EmailQuery query)
    {
        List<string> clauses = [];

        if (query.UnreadOnly)
        {
            clauses.Add("isRead eq false");
        }

        if (query.WithAttachmentsOnly)
        {
            clauses.Add("hasAttachments eq true");
        }

        if (query.Since is { } since)
        {
            // Times are converted to UTC and written to whole seconds. Since is inclusive (ge) and
            // Before is exclusive (lt).
            clauses.Add(
                $"receivedDateTime ge {since.UtcDateTime:yyyy-MM-ddTHH:mm:ssZ}");
        }

        if (query.Before is { } before)
        {
            clauses.Add(
                $"receivedDateTime lt {before.UtcDateTime:yyyy-MM-ddTHH:mm:ssZ}");
        }

        if (!string.IsNullOrWhiteSpace(query.From))
        {
            clauses.Add($"contains(from/emailAddress/address, '{Escape(query.From)}')");
        }

        if (!string.IsNullOrWhiteSpace(query.SubjectContains))
        {
            clauses.Add($"contains(subject, '{Escape(query.SubjectContains)}')");
        }

        return clauses.Count == 0 ? null : string.Join(" and ", clauses);
    }

    /// <summary>
    /// OData string literals escape a single quote by doubling it.
    /// </summary>
    private static string Escape(string value) => value.Replace("'", "''", StringComparison.Ordinal);

    private static int ParseSkip(string? pageToken)
    {
        // A null, non-numeric or negative token restarts at offset 0.
        return int.TryParse(pageToken, NumberStyles.Integer, CultureInfo.InvariantCulture, out int skip) && skip >= 0
            ? skip
            : 0;
    }

    /// <summary>
    /// Size is taken from in-memory bytes first, then from the file on disk, then from the declared
    /// Size, which is also used when FilePath does not exist. The same function decides the
    /// threshold split during both conversion and sending.
    /// </summary>
    private static long GetSize(EmailAttachment attachment)
    {
        if (attachment.Content is not null)
        {
            return attachment.Content.Length;
        }

        if (attachment.FilePath is not null && File.Exists(attachment.FilePath))
        {
            return new FileInfo(attachment.FilePath).Length;
        }

        return attachment.Size;
    }

    #endregion

    #region Mapeo de modelos

    /// <summary>
    /// Solicita el identificador inmutable (<see cref="ImmutableIdPreference"/>) y solo los campos
    /// imprescindibles para componer un resumen, lo que acota el ancho de banda de los listados.
    /// </summary>
    private static void ApplySummarySelect(
        Microsoft.Graph.Users.Item.Messages.MessagesRequestBuilder.MessagesRequestBuilderGetQueryParameters parameters,
        RequestHeaders headers,
        string? search, string? filter, string[]? orderBy, int skip)
    {
        parameters.Select = SummarySelect;
        parameters.Search = search;
        parameters.Filter = filter;
        parameters.Orderby = orderBy;
        // An offset of 0 is sent as null so that no $skip is added.
        parameters.Skip = skip > 0 ? skip : null;

        headers.Add("Prefer", ImmutableIdPreference);
    }

    /// <summary>
    /// Igual que la sobrecarga anterior, para los listados dentro de una carpeta concreta.
    /// </summary>
    private static void ApplySummarySelect(
        Microsoft.Graph.Users.Item.MailFolders.Item.Messages.MessagesRequestBuilder.MessagesRequestBuilderGetQueryParameters parameters,
        RequestHeaders headers,
        string? search, string? filter, string[]? orderBy, int skip)
    {
        parameters.Select = SummarySelect;
        parameters.Search = search;
        parameters.Filter = filter;
        parameters.Orderby = orderBy;
        parameters.Skip = skip > 0 ? skip : null;

        headers.Add("Prefer", ImmutableIdPreference);
    }

    private static EmailSummary ToSummary(Message message)
    {
        // Only To and Cc are mapped, matching the summary select list, which has no bcc field.
        var summary = new EmailSummary
        {
            Id = message.Id ?? string.Empty,
            ThreadId = message.ConversationId,
            FolderId = message.ParentFolderId,
            MessageId = message.InternetMessageId,
            Subject = message.Subject ?? string.Empty,
            From = ToAddress(message.From),
            Date = message.ReceivedDateTime ?? default,
            IsRead = message.IsRead ?? false,
            HasAttachments = message.HasAttachments ?? false,
            Preview = message.BodyPreview
        };

        AddAll(summary.To, message.ToRecipients);
        AddAll(summary.Cc, message.CcRecipients);

        return summary;
    }

    /// <summary>
    /// Los nombres cotidianos (español e inglés) permiten reconocer las carpetas estándar de Exchange
    /// Online; las personalizadas no se etiquetan y se usan por su identificador o su nombre.
    /// </summary>
    private static WellKnownFolder? ToWellKnown(string? displayName) => displayName switch
    {
        "Inbox" or "Bandeja de entrada" => WellKnownFolder.Inbox,
        "Sent Items" or "Elementos enviados" => WellKnownFolder.Sent,
        "Drafts" or "Borradores" => WellKnownFolder.Drafts,
        "Deleted Items" or "Elementos eliminados" => WellKnownFolder.Trash,
        "Junk Email" or "Correo no deseado" => WellKnownFolder.Junk,
        "Archive" or "Archivo" => WellKnownFolder.Archive,
        _ => null
    };

    /// <summary>
    /// Los encabezados reservados como dirección, asunto, fecha, <c>Message-ID</c>, MIME o tipo de
    /// contenido quedan fuera: ya viajan en la estructura del mensaje y la API rechaza duplicarlos.
    /// </summary>
    private static List<InternetMessageHeader>? ToInternetHeaders(EmailMessage message)
    {
        // Only headers whose name starts with "x-", in any case, are passed through. Null is
        // returned when none qualify, so the property is left unset.
        List<InternetMessageHeader> headers = message.Headers
            .Where(header => header.Key.StartsWith("x-", StringComparison.OrdinalIgnoreCase))
            .Select(header => new InternetMessageHeader { Name = header.Key, Value = header.Value })
            .ToList();

        return headers.Count > 0 ? headers : null;
    }

    /// <summary>
    /// A null input gives a null list, which leaves that recipient field unset.
    /// </summary>
    private static List<Recipient>? ToRecipients(IEnumerable<MailboxAddress>? mailboxes) =>
        mailboxes?.Select(mailbox => ToRecipient(mailbox)).ToList();

    /// <summary>
    /// Construye el mensaje de Graph a partir del MIME ya generado, del que toma asunto, destinatarios
    /// y autor; los adjuntos pequeños se incluyen directamente en el mensaje.
    /// </summary>
    private static async Task<Message> ToGraphMessageAsync(EmailMessage message, MimeMessage mime, CancellationToken ct)
    {
        // HtmlBody wins when it is non-empty. Otherwise TextBody is sent as plain text, and an
        // empty body if that is null too. IsReadReceiptRequested is null unless requested, and
        // From is the first MIME sender.
        var graphMessage = new Message
        {
            Subject = mime.Subject,
            Body = new ItemBody
            {
                ContentType = string.IsNullOrEmpty(message.HtmlBody) ? BodyType.Text : BodyType.Html,
                Content = string.IsNullOrEmpty(message.HtmlBody) ? message.TextBody ?? string.Empty : message.HtmlBody
            },
            ToRecipients = ToRecipients(mime.To.Mailboxes),
            CcRecipients = ToRecipients(mime.Cc.Mailboxes),
            BccRecipients = ToRecipients(mime.Bcc.Mailboxes),
            ReplyTo = ToRecipients(mime.ReplyTo.Mailboxes),
            From = ToRecipient(mime.From.Mailboxes.FirstOrDefault()),
            Importance = message.Priority switch
            {
                EmailPriority.Low => Importance.Low,
                EmailPriority.High => Importance.High,
                _ => Importance.Normal
            },
            IsReadReceiptRequested = message.RequestReadReceipt ? true : null,
            InternetMessageHeaders = ToInternetHeaders(message)
        };

        var attachments = new List<Attachment>();

        foreach (EmailAttachment attachment in message.Attachments)
        {
            // Cancellation is checked before each attachment, because reading files can be slow.
            ct.ThrowIfCancellationRequested();

            // Los adjuntos por debajo del umbral viajan en el propio mensaje (base64 en `ContentBytes`);
            // los demás se suben después al borrador mediante sesión de carga.
            if (GetSize(attachment) >= LargeAttachmentThreshold)
            {
                continue;
            }

            byte[] content = attachment.Content
                ?? await File.ReadAllBytesAsync(attachment.FilePath!, ct).ConfigureAwait(false);

            // The OData type is set explicitly so the derived fileAttachment type is written in
            // the request JSON.
            attachments.Add(new FileAttachment
            {
                OdataType = "#microsoft.graph.fileAttachment",
                Name = attachment.FileName,
                ContentType = attachment.ContentType ?? EmailUtils.GuessContentType(attachment.FileName),
                ContentBytes = content,
                IsInline = attachment.IsInline,
                ContentId = attachment.ContentId
            });
        }

        // Attachments stays null when nothing small is embedded.
        if (attachments.Count > 0)
        {
            graphMessage.Attachments = attachments;
        }

        return graphMessage;
    }

    /// <summary>
    /// A blank display name is sent as null so that only the address goes out.
    /// </summary>
    private static Recipient? ToRecipient(MailboxAddress? mailbox) => mailbox is null
        ? null
        : new Recipient
        {
            EmailAddress = new Microsoft.Graph.Models.EmailAddress
            {
                Address = mailbox.Address,
                Name = string.IsNullOrWhiteSpace(mailbox.Name) ? null : mailbox.Name
            }
        };

    /// <summary>
    /// A recipient without an address maps to null, which AddAll and the summaries then drop.
    /// </summary>
    private static EmailAddress? ToAddress(Recipient? recipient) => recipient?.EmailAddress?.Address is { } address
        ? new EmailAddress(address, recipient.EmailAddress.Name)
        : null;

    /// <summary>
    /// Appends to the existing list, keeping Graph's order.
    /// </summary>
    private static void AddAll(IList<EmailAddress> target, IEnumerable<Recipient>? recipients)
    {
        foreach (Recipient recipient in recipients ?? [])
        {
            if (ToAddress(recipient) is { } address)
            {
                target.Add(address);
            }
        }
    }

    #endregion

    #region Logging

    /// <summary>
    /// Source-generated log methods with event ids 1500 to 1504. Sending logs only counts and
    /// Message-IDs, not addresses.
    /// </summary>
    [LoggerMessage(EventId = 1_500, EventName = "GraphSendStarted", Level = LogLevel.Debug,
        Message = "Enviando correo por Microsoft Graph a {recipientCount} destinatarios con {largeAttachmentCount} adjuntos grandes")]
    private static partial void LogSendStarted(ILogger logger, int recipientCount, int largeAttachmentCount);

    [LoggerMessage(EventId = 1_501, EventName = "GraphSendSucceeded", Level = LogLevel.Debug,
        Message = "Microsoft Graph aceptó el mensaje {messageId}")]
    private static partial void LogSendSucceeded(ILogger logger, string messageId);

    [LoggerMessage(EventId = 1_502, EventName = "GraphTestModeSkip", Level = LogLevel.Information,
        Message = "Modo de pruebas activo: no se entrega el mensaje {messageId}")]
    private static partial void LogTestModeSkip(ILogger logger, string? messageId);

    /// <summary>
    /// Logged at Debug because the mapped exception is always rethrown to the caller.
    /// </summary>
    [LoggerMessage(EventId = 1_503, EventName = "GraphOperationFailed", Level = LogLevel.Debug,
        Message = "Falló la operación de Microsoft Graph '{operation}'. La excepción se propagará al consumidor")]
    private static partial void LogOperationFailed(ILogger logger, string operation, Exception exception);

    [LoggerMessage(EventId = 1_504, EventName = "GraphLargeAttachmentUpload", Level = LogLevel.Debug,
        Message = "Subiendo el adjunto '{fileName}' de {size} bytes mediante sesión de carga")]
    private static partial void LogLargeAttachmentUpload(ILogger logger, string fileName, long size);

    #endregion
}
