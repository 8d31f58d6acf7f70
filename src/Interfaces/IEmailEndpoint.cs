using CalriRel.Models;

namespace CalriRel.Interfaces;

/// <summary>Common metadata exposed by send and read endpoints.</summary>
public interface IEmailEndpoint
{
    /// <summary>The provider used by the endpoint.</summary>
    EmailProvider Provider { get; }
}

/// <summary>Defines capabilities needed to send email messages.</summary>
public interface IEmailSender : IEmailEndpoint
{
    /// <summary>Sends an email message.</summary>
    Task<SendEmailResult> SendAsync(EmailMessage message, CancellationToken ct = default);
}

/// <summary>Defines capabilities needed to read mailbox folders, previews and messages.</summary>
public interface IEmailReader : IEmailEndpoint
{
    /// <summary>Describes optional operations supported by the endpoint.</summary>
    EmailCapabilities Capabilities { get; }

    /// <summary>Lists available mailbox folders.</summary>
    Task<IReadOnlyList<EmailFolder>> GetFoldersAsync(CancellationToken ct = default);

    /// <summary>Resolves a portable well-known folder alias to the provider folder id.</summary>
    Task<string> ResolveFolderAsync(WellKnownFolder folder, CancellationToken ct = default);

    /// <summary>Lists a page of email previews.</summary>
    Task<EmailPage<EmailSummary>> GetMessagesAsync(EmailQuery query, CancellationToken ct = default);

    /// <summary>Gets a complete message by provider message id.</summary>
    Task<EmailMessageDetail> GetMessageAsync(string messageId, CancellationToken ct = default);

    /// <summary>Downloads one attachment by provider message and attachment ids.</summary>
    Task<EmailAttachment> DownloadAttachmentAsync(string messageId, string attachmentId, CancellationToken ct = default);

    /// <summary>Marks a message as read or unread.</summary>
    Task MarkAsReadAsync(string messageId, bool read = true, CancellationToken ct = default);

    /// <summary>Moves a message to another folder and returns its id in the destination folder.</summary>
    Task<string> MoveAsync(string messageId, string destinationFolderId, CancellationToken ct = default);

    /// <summary>Moves a message to the provider trash/deleted-items folder.</summary>
    Task MoveToTrashAsync(string messageId, CancellationToken ct = default);

    /// <summary>Permanently deletes a message where the provider supports individual deletion.</summary>
    Task DeletePermanentlyAsync(string messageId, CancellationToken ct = default);
}

/// <summary>Defines the sender and the reader of one provider as a single service.</summary>
public interface IEmailService : IEmailSender, IEmailReader
{
}
