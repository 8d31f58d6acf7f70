using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalriRel.Interfaces;
using CalriRel.Models;

namespace CalriRel.Services;

/// <summary>
/// Combina un emisor y un lector en un único servicio.
/// </summary>
/// <remarks>
/// Se usa para el proveedor SMTP, donde la salida y la entrada pueden ser servidores distintos.
/// En Gmail y Microsoft 365 la API es única y el servicio es una clase propia que implementa
/// las dos interfaces a la vez.
/// </remarks>
public sealed class CompositeEmailService : IEmailService
{
    /// <summary>
    /// Provider comes from the sender and Capabilities from the reader, so the two halves may
    /// report different things; callers see only the sender's provider.
    /// </summary>
    private readonly IEmailSender _sender;
    private readonly IEmailReader _reader;

    /// <summary>Crea el servicio combinado.</summary>
    /// <param name="sender">Emisor. No puede ser nulo.</param>
    /// <param name="reader">Lector. No puede ser nulo.</param>
    public CompositeEmailService(IEmailSender sender, IEmailReader reader)
    {
        // Both halves are checked here so a missing reader fails at construction rather than on
        // the first read call.
        ArgumentNullException.ThrowIfNull(sender);
        ArgumentNullException.ThrowIfNull(reader);
        // The service holds both halves for its whole life and never disposes them; their lifetime
        // belongs to whoever created them.
        _sender = sender;
        _reader = reader;
    }

    /// <inheritdoc />
    public EmailProvider Provider => _sender.Provider;

    /// <inheritdoc />
    public EmailCapabilities Capabilities => _reader.Capabilities;

    /// <inheritdoc />
    public Task<SendEmailResult> SendAsync(EmailMessage message, CancellationToken ct = default) =>
        _sender.SendAsync(message, ct);

    /// <inheritdoc />
    public Task<IReadOnlyList<EmailFolder>> GetFoldersAsync(CancellationToken ct = default) =>
        _reader.GetFoldersAsync(ct);

    /// <inheritdoc />
    public Task<string> ResolveFolderAsync(WellKnownFolder folder, CancellationToken ct = default) =>
        _reader.ResolveFolderAsync(folder, ct);

    /// <inheritdoc />
    public Task<EmailPage<EmailSummary>> GetMessagesAsync(EmailQuery query, CancellationToken ct = default) =>
        _reader.GetMessagesAsync(query, ct);

    /// <inheritdoc />
    public Task<EmailMessageDetail> GetMessageAsync(string messageId, CancellationToken ct = default) =>
        _reader.GetMessageAsync(messageId, ct);

    /// <inheritdoc />
    public Task<EmailAttachment> DownloadAttachmentAsync(string messageId, string attachmentId, CancellationToken ct = default) =>
        _reader.DownloadAttachmentAsync(messageId, attachmentId, ct);

    /// <inheritdoc />
    public Task MarkAsReadAsync(string messageId, bool read = true, CancellationToken ct = default) =>
        _reader.MarkAsReadAsync(messageId, read, ct);

    /// <inheritdoc />
    public Task<string> MoveAsync(string messageId, string destinationFolderId, CancellationToken ct = default) =>
        _reader.MoveAsync(messageId, destinationFolderId, ct);

    /// <inheritdoc />
    public Task MoveToTrashAsync(string messageId, CancellationToken ct = default) =>
        _reader.MoveToTrashAsync(messageId, ct);

    /// <inheritdoc />
    public Task DeletePermanentlyAsync(string messageId, CancellationToken ct = default) =>
        _reader.DeletePermanentlyAsync(messageId, ct);
}
