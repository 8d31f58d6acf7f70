/*
 * Reads and changes mail on an IMAP server through MailKit, with each public operation running
 * inside ExecuteAsync, which checks configuration, connects and authenticates a fresh client, runs
 * the operation's lambda and then disconnects and disposes that client whatever the outcome.
 * Listing searches the chosen folder on the server, pages the matching UIDs in memory with a
 * base64url offset token, and fetches summaries only for the page. Single-message operations
 * decode the composite id in OpenByIdAsync, reopen its folder and reject it if UIDVALIDITY
 * changed. No connection or folder state survives between calls; only the injected factory,
 * options and logger are shared.
 */
using System.Buffers.Text;
using System.Globalization;
using CalriRel.Interfaces;
using CalriRel.Models;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace CalriRel.Services.Smtp;

/// <summary>
/// <see cref="IEmailReader"/> sobre IMAP (MailKit).
/// Cada operación abre su propia conexión y la cierra al terminar.
///
/// El <c>id</c> compuesto (ver <see cref="ImapMessageId"/>) lleva el buzón,
/// su UIDVALIDITY y el UID, de modo que <see cref="GetMessageAsync"/> abre
/// directamente el buzón del mensaje en vez de buscarlo en todos.
/// </summary>
public sealed partial class ImapEmailReader : IEmailReader
{
    /// <summary>
    /// Only these three dependencies are kept across calls, since every operation builds and
    /// disposes its own client from the factory.
    /// </summary>
    private readonly IImapClientFactory _clientFactory;
    private readonly CalriRelOptions _options;
    private readonly ILogger _logger;

    /// <summary>
    /// A missing logger becomes NullLogger, so the Log helpers can always be called without null
    /// checks.
    /// </summary>
    public ImapEmailReader(IImapClientFactory clientFactory, CalriRelOptions options, ILogger<ImapEmailReader>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(clientFactory);
        ArgumentNullException.ThrowIfNull(options);

        _clientFactory = clientFactory;
        _options = options;
        _logger = logger ?? NullLogger<ImapEmailReader>.Instance;
    }

    /// <summary>
    /// The same provider value is passed to every configuration, not-found and mapped exception
    /// raised in this class.
    /// </summary>
    public EmailProvider Provider => EmailProvider.Smtp;

    public EmailCapabilities Capabilities =>
        EmailCapabilities.Folders
        | EmailCapabilities.Flags
        | EmailCapabilities.Move
        | EmailCapabilities.Delete
        | EmailCapabilities.ServerSideSearch;

    /// <summary>
    /// Each personal namespace's full folder list (subscribed or not) is converted, which costs one
    /// STATUS round trip per selectable folder. The cast lets ExecuteAsync infer T as the interface
    /// type that the method returns.
    /// </summary>
    public Task<IReadOnlyList<EmailFolder>> GetFoldersAsync(CancellationToken ct = default) =>
        ExecuteAsync("folders", async (client, token) =>
        {
            var folders = new List<EmailFolder>();
            foreach (var ns in client.PersonalNamespaces)
            {
                var subfolders = await client.GetFolder(ns).GetSubfoldersAsync(subscribedOnly: false, token).ConfigureAwait(false);
                foreach (var folder in subfolders)
                    folders.Add(await ToFolderAsync(folder, token).ConfigureAwait(false));
            }

            // Algunos servidores no exponen INBOX en el namespace personal.
            if (!folders.Exists(folder => string.Equals(folder.Id, client.Inbox.FullName, StringComparison.Ordinal)))
                folders.Insert(0, await ToFolderAsync(client.Inbox, token).ConfigureAwait(false));

            return (IReadOnlyList<EmailFolder>)folders;
        }, ct);

    /// <summary>
    /// Still opens and authenticates a connection just to look up the name; returns null when the
    /// server reports no folder for that role.
    /// </summary>
    public Task<string?> ResolveFolderAsync(WellKnownFolder folder, CancellationToken ct = default) =>
        ExecuteAsync("resolve-folder", (client, _) => Task.FromResult(GetWellKnownFolder(client, folder)?.FullName), ct);

    public Task<EmailPage<EmailSummary>> GetMessagesAsync(EmailQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        return ExecuteAsync("list", async (client, token) =>
        {
            var folder = await OpenFolderAsync(client, query, FolderAccess.ReadOnly, token).ConfigureAwait(false);

            // UID SEARCH no acepta paginación: llegan todos los UID coincidentes.
            var uids = await folder.SearchAsync(BuildSearchQuery(query), token).ConfigureAwait(false);
            var ordered = query.NewestFirst ? uids.Reverse().ToList() : uids.ToList();

            // Worked example: 25 matching UIDs, page size 10, token for 20 gives a page of the
            // last 5 UIDs; nextOffset becomes 25, which is not below 25, so the next token is
            // null.
            var offset = DecodeOffset(query.PageToken);
            var page = ordered.Skip(offset).Take(query.PageSize).ToList();
            // An empty page, from an offset at or past the end, returns before any FETCH is sent.
            if (page.Count == 0)
                return EmailPage.Empty<EmailSummary>();

            var request = new FetchRequest(
                MessageSummaryItems.UniqueId | MessageSummaryItems.Flags | MessageSummaryItems.Envelope | MessageSummaryItems.InternalDate
                | MessageSummaryItems.Size | MessageSummaryItems.BodyStructure);

            var fetched = await folder.FetchAsync(page, request, token).ConfigureAwait(false);
            // The attachment filter runs after paging, so a page can hold fewer than PageSize
            // items, even none, while a next token is still returned.
            var summaries = fetched.Select(summary => ToSummary(summary, folder)).Where(summary => !query.WithAttachmentsOnly || summary.HasAttachments).ToList();

            // El FETCH no conserva el orden de la lista pedida: se recupera el
            // que da el SEARCH para que la paginación sea estable.
            var position = page.Select((uid, index) => (uid, index)).ToDictionary(entry => entry.uid.Id.ToString(CultureInfo.InvariantCulture), entry => entry.index);
            summaries.Sort((left, right) => GetPosition(position, left).CompareTo(GetPosition(position, right)));

            var nextOffset = offset + page.Count;
            var nextToken = nextOffset < ordered.Count ? EncodeOffset(nextOffset) : null;
            return new EmailPage<EmailSummary>(summaries, nextToken);
        }, ct);
    }

    public Task<EmailMessageDetail> GetMessageAsync(string messageId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);

        return ExecuteAsync("get", async (client, token) =>
        {
            var (folder, uid) = await OpenByIdAsync(client, messageId, FolderAccess.ReadOnly, token).ConfigureAwait(false);
            var message = await folder.GetMessageAsync(uid, token).ConfigureAwait(false);

            // The requested id is passed as is, so the detail carries the same id the caller used.
            var detail = MimeMessageMapper.ToDetail(message, messageId);
            // Set from the folder actually opened, i.e. the one named inside the id.
            detail.FolderId = folder.FullName;
            return detail;
        }, ct);
    }

    public Task<EmailAttachment?> DownloadAttachmentAsync(string messageId, string attachmentId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);
        ArgumentException.ThrowIfNullOrWhiteSpace(attachmentId);

        return ExecuteAsync("download-attachment", async (client, token) =>
        {
            var (folder, uid) = await OpenByIdAsync(client, messageId, FolderAccess.ReadOnly, token).ConfigureAwait(false);
            var message = await folder.GetMessageAsync(uid, token).ConfigureAwait(false);
            return await MimeMessageMapper.ExtractAttachmentAsync(message, attachmentId, token).ConfigureAwait(false);
        }, ct);
    }

    public Task MarkAsReadAsync(string messageId, bool read = true, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);

        return ExecuteAsync("mark-read", async (client, token) =>
        {
            var (folder, uid) = await OpenByIdAsync(client, messageId, FolderAccess.ReadWrite, token).ConfigureAwait(false);

            // Silent: el servidor no devuelve los flags resultantes, que aquí
            // no se usan.
            var request = new StoreFlagsRequest(read ? StoreAction.Add : StoreAction.Remove, MessageFlags.Seen) { Silent = true };
            await folder.StoreAsync(uid, request, token).ConfigureAwait(false);
            // The value only satisfies ExecuteAsync's generic result and is discarded by the Task
            // return type.
            return true;
        }, ct);
    }

    public Task<string> MoveAsync(string messageId, string destinationFolderId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationFolderId);

        return ExecuteAsync("move", async (client, token) =>
        {
            var (folder, uid) = await OpenByIdAsync(client, messageId, FolderAccess.ReadWrite, token).ConfigureAwait(false);

            // The destination is looked up by full name, the same form used for folder ids in
            // GetFoldersAsync.
            var destination = await client.GetFolderAsync(destinationFolderId, token).ConfigureAwait(false);
            var newUid = await folder.MoveToAsync(uid, destination, token).ConfigureAwait(false);
            // Without a new UID the move has still happened, so an empty string is returned
            // instead of throwing; the caller's old id is then unusable.
            if (newUid is null)
            {
                LogMovedWithoutNewUid(_logger, destinationFolderId);
                return string.Empty;
            }

            // El mensaje tiene un UID nuevo en el destino y el antiguo deja
            // de existir: el id encoded anterior queda inválido y el llamador
            // ha de sustituirlo. Devolver el anterior haría fallar el
            // siguiente GetMessageAsync.
            await destination.OpenAsync(FolderAccess.ReadOnly, token).ConfigureAwait(false);
            // Reading UidValidity after the destination has been opened gives the id the
            // destination's value rather than the source's.
            return new ImapMessageId(destination.FullName, destination.UidValidity, newUid.Value.Id).Encode();
        }, ct);
    }

    // Si el servidor no declara el atributo \Trash, o el mensaje ya está en
    // la papelera, se degrada a "marcar \Deleted y purgar".
    public Task MoveToTrashAsync(string messageId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);

        return ExecuteAsync("trash", async (client, token) =>
        {
            var (folder, uid) = await OpenByIdAsync(client, messageId, FolderAccess.ReadWrite, token).ConfigureAwait(false);

            // Trash comes from the server's special-use role; a folder merely named like a trash
            // folder is not found here.
            var trash = GetWellKnownFolder(client, WellKnownFolder.Trash);
            if (trash is not null && !string.Equals(trash.FullName, folder.FullName, StringComparison.Ordinal))
            {
                // The UID returned by the move is ignored, since trashing gives the caller no new
                // id.
                await folder.MoveToAsync(uid, trash, token).ConfigureAwait(false);
            }
            else
            {
                LogTrashFallback(_logger);
                await MarkDeletedAndExpungeAsync(folder, uid, token).ConfigureAwait(false);
            }

            return true;
        }, ct);
    }

    public Task DeletePermanentlyAsync(string messageId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageId);

        return ExecuteAsync("delete", async (client, token) =>
        {
            var (folder, uid) = await OpenByIdAsync(client, messageId, FolderAccess.ReadWrite, token).ConfigureAwait(false);
            await MarkDeletedAndExpungeAsync(folder, uid, token).ConfigureAwait(false);
            return true;
        }, ct);
    }

    /// <summary>
    /// Flags the message \Deleted silently and then expunges that one UID; the flag must be stored
    /// first because expunge removes only flagged messages.
    /// </summary>
    private static async Task MarkDeletedAndExpungeAsync(IMailFolder folder, UniqueId uid, CancellationToken ct)
    {
        var request = new StoreFlagsRequest(StoreAction.Add, MessageFlags.Deleted) { Silent = true };
        await folder.StoreAsync(uid, request, ct).ConfigureAwait(false);

        // Se purga solo el UID indicado, para no eliminar otros mensajes que
        // ya estuvieran marcados como \Deleted.
        await folder.ExpungeAsync([uid], ct).ConfigureAwait(false);
    }

    /// <summary>Abre una conexión nueva, identificada y cerrada al terminar.</summary>
    private async Task<T> ExecuteAsync<T>(string operation, Func<IImapClient, CancellationToken, Task<T>> action, CancellationToken ct)
    {
        // Checked before a client is created, so a missing host fails fast without any network
        // attempt.
        if (!_options.Imap.IsConfigured())
        {
            throw new EmailConfigurationException("No hay servidor IMAP configurado. Indica CalriRel:Imap:Host.", EmailProvider.Smtp);
        }

        var client = _clientFactory.Create();
        try
        {
            await MailKitConnection.ConnectAndAuthenticateAsync(client, _options.Imap, _options.TimeoutSeconds, ct).ConfigureAwait(false);
            // The caller's token is passed on to the operation, so connection and operation share
            // one cancellation.
            return await action(client, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (MailKitErrorMapper.ShouldMap(ex))
        {
            LogOperationFailed(_logger, operation, ex);
            throw MailKitErrorMapper.Map(ex, operation, EmailProvider.Smtp);
        }
        finally
        {
            // Se desconecta y se libera también cuando la operación falla.
            await MailKitConnection.DisconnectQuietlyAsync(client).ConfigureAwait(false);
            client.Dispose();
        }
    }

    /// <summary>
    /// An explicit FolderId wins; otherwise the well-known folder is used, falling back to INBOX
    /// when the server reports none for that role.
    /// </summary>
    private static async Task<IMailFolder> OpenFolderAsync(IImapClient client, EmailQuery query, FolderAccess access, CancellationToken ct)
    {
        // El buzón lo marca aquí la petición, no el buzón configurado.
        var folder = string.IsNullOrWhiteSpace(query.FolderId)
            ? GetWellKnownFolder(client, query.Folder) ?? client.Inbox
            : await client.GetFolderAsync(query.FolderId, ct).ConfigureAwait(false);
        await folder.OpenAsync(access, ct).ConfigureAwait(false);
        return folder;
    }

    /// <summary>
    /// Decodifica el <c>id</c>, abre el buzón y comprueba que su UIDVALIDITY
    /// sigue siendo el de la emisión. Sin esa comprobación, tras un cambio de
    /// UIDVALIDITY se podría leer, mover o borrar un mensaje distinto del que
    /// se creyó tocar.
    /// </summary>
    private static async Task<(IMailFolder Folder, UniqueId Uid)> OpenByIdAsync(IImapClient client, string messageId, FolderAccess access, CancellationToken ct)
    {
        // A malformed id and a stale UIDVALIDITY both surface as the same not-found exception, so
        // callers cannot tell them apart.
        if (!ImapMessageId.TryDecode(messageId, out var id))
            throw new EmailMessageNotFoundException(messageId, EmailProvider.Smtp);

        var folder = await client.GetFolderAsync(id.Folder, ct).ConfigureAwait(false);
        await folder.OpenAsync(access, ct).ConfigureAwait(false);

        if (folder.UidValidity != id.UidValidity)
            throw new EmailMessageNotFoundException(messageId, EmailProvider.Smtp);

        // The UniqueId is rebuilt from the id's own UIDVALIDITY, which at this point equals the
        // folder's.
        return (folder, new UniqueId(id.UidValidity, id.Uid));
    }

    /// <summary>
    /// Carpeta especial de MailKit equivalente a la carpeta conocida pedida;
    /// INBOX se resuelve siempre directamente.
    /// </summary>
    private static IMailFolder? GetWellKnownFolder(IImapClient client, WellKnownFolder folder)
    {
        // INBOX needs no special-use lookup because every client exposes it directly.
        if (folder == WellKnownFolder.Inbox)
            return client.Inbox;

        var special = folder switch
        {
            WellKnownFolder.Sent => SpecialFolder.Sent,
            WellKnownFolder.Drafts => SpecialFolder.Drafts,
            WellKnownFolder.Trash => SpecialFolder.Trash,
            WellKnownFolder.Junk => SpecialFolder.Junk,
            WellKnownFolder.Archive => SpecialFolder.Archive,
            _ => SpecialFolder.All,
        };

        // May return null; OpenFolderAsync then falls back to INBOX and MoveToTrashAsync to
        // expunging.
        return client.GetFolder(special);
    }

    /// <summary>
    /// Criterios que se expresan en el SEARCH del servidor; el filtro de
    /// adjuntos se aplica después, en memoria.
    /// </summary>
    private static SearchQuery BuildSearchQuery(EmailQuery query)
    {
        // Criteria are ANDed onto All, so a query with no filters matches every message in the
        // folder.
        var search = SearchQuery.All;

        if (query.UnreadOnly)
            search = search.And(SearchQuery.NotSeen);

        // Whitespace-only text filters count as absent and are not sent to the server.
        if (!string.IsNullOrWhiteSpace(query.From))
            search = search.And(SearchQuery.FromContains(query.From));

        if (!string.IsNullOrWhiteSpace(query.To))
            search = search.And(SearchQuery.ToContains(query.To));

        if (!string.IsNullOrWhiteSpace(query.SubjectContains))
            search = search.And(SearchQuery.SubjectContains(query.SubjectContains));

        if (!string.IsNullOrWhiteSpace(query.BodyContains))
            search = search.And(SearchQuery.BodyContains(query.BodyContains));

        // Las fechas de búsqueda de IMAP operan por día, no por instante.
        if (query.Since is { } since)
            search = search.And(SearchQuery.DeliveredAfter(since.UtcDateTime.Date));

        if (query.Before is { } before)
            search = search.And(SearchQuery.DeliveredBefore(before.UtcDateTime.Date));

        return search;
    }

    /// <summary>
    /// The id is built from the folder and its current UIDVALIDITY, so it can be passed straight to
    /// OpenByIdAsync later.
    /// </summary>
    private static EmailSummary ToSummary(IMessageSummary summary, IMailFolder folder) => new()
    {
        Id = new ImapMessageId(folder.FullName, folder.UidValidity, summary.UniqueId.Id).Encode(),
        FolderId = folder.FullName,
        ThreadId = summary.ThreadId,
        MessageId = summary.Envelope?.MessageId,
        Subject = summary.Envelope?.Subject ?? string.Empty,
        From = MimeMessageMapper.ToAddress(summary.Envelope?.From.Mailboxes.FirstOrDefault()),
        To = [.. (summary.Envelope?.To.Mailboxes ?? []).Select(MimeMessageMapper.ToAddress).Where(address => address is not null).Cast<EmailAddress>()],
        Cc = [.. (summary.Envelope?.Cc.Mailboxes ?? []).Select(MimeMessageMapper.ToAddress).Where(address => address is not null).Cast<EmailAddress>()],
        Date = summary.Date,
        IsRead = summary.Flags?.HasFlag(MessageFlags.Seen) ?? false,
        HasAttachments = summary.Attachments.Any(),
        Size = summary.Size ?? 0,
    };

    private static async Task<EmailFolder> ToFolderAsync(IMailFolder folder, CancellationToken ct)
    {
        // Id and Path are both the full name, which is what GetFolderAsync later receives as a
        // folder id.
        var result = new EmailFolder
        {
            Id = folder.FullName,
            Name = folder.Name,
            Path = folder.FullName,
            WellKnown = ToWellKnown(folder.Attributes),
        };

        // STATUS falla en carpetas inexistentes o \NoSelect; se salta esa
        // consulta en vez de abortar el listado entero por una carpeta.
        if (!folder.Attributes.HasFlag(FolderAttributes.NonExistent) && !folder.Attributes.HasFlag(FolderAttributes.NoSelect))
        {
            // STATUS fills the folder's Count and Unread properties, which are read right after;
            // skipped folders keep the default counts.
            await folder.StatusAsync(StatusItems.Count | StatusItems.Unread, ct).ConfigureAwait(false);
            result.TotalCount = folder.Count;
            result.UnreadCount = folder.Unread;
        }

        return result;
    }

    /// <summary>
    /// Carpeta conocida según los atributos especiales que publica el servidor.
    /// </summary>
    private static WellKnownFolder? ToWellKnown(FolderAttributes attributes)
    {
        if (attributes.HasFlag(FolderAttributes.Inbox))
            return WellKnownFolder.Inbox;

        if (attributes.HasFlag(FolderAttributes.Sent))
            return WellKnownFolder.Sent;

        if (attributes.HasFlag(FolderAttributes.Drafts))
            return WellKnownFolder.Drafts;

        if (attributes.HasFlag(FolderAttributes.Trash))
            return WellKnownFolder.Trash;

        if (attributes.HasFlag(FolderAttributes.Junk))
            return WellKnownFolder.Junk;

        if (attributes.HasFlag(FolderAttributes.Archive))
            return WellKnownFolder.Archive;

        return null;
    }

    /// <summary>
    /// Summaries whose id cannot be decoded or whose UID is not in the page get int.MaxValue and
    /// sort to the end.
    /// </summary>
    private static int GetPosition(Dictionary<string, int> positions, EmailSummary summary)
    {
        return ImapMessageId.TryDecode(summary.Id, out var id) && positions.TryGetValue(id.Uid.ToString(CultureInfo.InvariantCulture), out var position)
            ? position
            : int.MaxValue;
    }

    /// <summary>
    /// Any blank, non-base64url, non-numeric or negative token yields 0, so a bad token restarts
    /// from the first page rather than failing.
    /// </summary>
    private static int DecodeOffset(string? pageToken)
    {
        if (string.IsNullOrWhiteSpace(pageToken))
            return 0;

        try
        {
            return int.TryParse(System.Text.Encoding.UTF8.GetString(Base64Url.DecodeFromChars(pageToken)), NumberStyles.Integer, CultureInfo.InvariantCulture, out var offset) && offset >= 0
                ? offset
                : 0;
        }
        catch (FormatException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Example: offset 20 is written as the text "20" in UTF-8 and base64url-encoded; DecodeOffset
    /// reverses the same steps.
    /// </summary>
    private static string EncodeOffset(int offset) => Base64Url.EncodeToString(System.Text.Encoding.UTF8.GetBytes(offset.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// Logged at debug only, because the mapped exception is rethrown and the consumer decides how
    /// to report it.
    /// </summary>
    [LoggerMessage(EventId = 1300, EventName = "ImapOperationFailed", Level = LogLevel.Debug, Message = "Falló la operación IMAP '{operation}'. La excepción se propagará al consumidor")]
    private static partial void LogOperationFailed(ILogger logger, string operation, Exception exception);

    /// <summary>
    /// Emitted when MoveToAsync returns no UID, just before MoveAsync returns an empty id.
    /// </summary>
    [LoggerMessage(EventId = 1301, EventName = "ImapMovedWithoutNewUid", Level = LogLevel.Debug, Message = "El servidor movió el mensaje a '{destination}' sin comunicar el nuevo UID; no admite UIDPLUS")]
    private static partial void LogMovedWithoutNewUid(ILogger logger, string destination);

    /// <summary>
    /// Emitted both when no trash folder exists and when the message is already in it.
    /// </summary>
    [LoggerMessage(EventId = 1302, EventName = "ImapTrashFallback", Level = LogLevel.Debug, Message = "El buzón no declara papelera; el mensaje se marca como eliminado y se purga")]
    private static partial void LogTrashFallback(ILogger logger);
}
