using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalriRel.Interfaces;
using CalriRel.Models;

namespace CalriRel.Services;

/// <summary>
/// Lector de marcador de posición para configuraciones que solo pueden enviar.
/// </summary>
/// <remarks>
/// Si SMTP no está habilitado como lector, el proveedor SMTP usa esta clase: el envío funciona,
/// pero cualquier operación de lectura lanza <see cref="NotSupportedException"/> con una
/// explicación en lugar de fallar de forma opaca.
/// </remarks>
public sealed class UnsupportedEmailReader : IEmailReader
{
    /// <summary>
    /// Every read member throws this same message, so a caller catching NotSupportedException gets
    /// the same configuration hint whatever it tried to do.
    /// </summary>
    private const string Explanation =
        "No hay lectura de correo configurada. Indica CalriRel:Reader como Imap o Pop3 y los " +
        "datos del servidor correspondiente, o usa el proveedor Gmail o Microsoft365.";

    /// <summary>Crea el marcador para el proveedor indicado.</summary>
    /// <param name="provider">Proveedor que aparece en <see cref="Provider"/>.</param>
    public UnsupportedEmailReader(EmailProvider provider) => Provider = provider;

    /// <inheritdoc />
    public EmailProvider Provider { get; }

    /// <inheritdoc />
    public EmailCapabilities Capabilities => EmailCapabilities.None;

    /// <inheritdoc />
    public Task<IReadOnlyList<EmailFolder>> GetFoldersAsync(CancellationToken ct = default) =>
        throw new NotSupportedException(Explanation);

    /// <inheritdoc />
    public Task<string> ResolveFolderAsync(WellKnownFolder folder, CancellationToken ct = default) =>
        throw new NotSupportedException(Explanation);

    /// <inheritdoc />
    public Task<EmailPage<EmailSummary>> GetMessagesAsync(EmailQuery query, CancellationToken ct = default) =>
        throw new NotSupportedException(Explanation);

    /// <inheritdoc />
    public Task<EmailMessageDetail> GetMessageAsync(string messageId, CancellationToken ct = default) =>
        throw new NotSupportedException(Explanation);

    /// <inheritdoc />
    public Task<EmailAttachment> DownloadAttachmentAsync(string messageId, string attachmentId, CancellationToken ct = default) =>
        throw new NotSupportedException(Explanation);

    /// <inheritdoc />
    public Task MarkAsReadAsync(string messageId, bool read = true, CancellationToken ct = default) =>
        throw new NotSupportedException(Explanation);

    /// <inheritdoc />
    public Task<string> MoveAsync(string messageId, string destinationFolderId, CancellationToken ct = default) =>
        throw new NotSupportedException(Explanation);

    /// <inheritdoc />
    public Task MoveToTrashAsync(string messageId, CancellationToken ct = default) =>
        throw new NotSupportedException(Explanation);

    /// <inheritdoc />
    public Task DeletePermanentlyAsync(string messageId, CancellationToken ct = default) =>
        throw new NotSupportedException(Explanation);
}
