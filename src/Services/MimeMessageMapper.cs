/*
 * Maps a parsed MimeKit MimeMessage back to the library's neutral read models: a full
 * EmailMessageDetail, a shorter EmailSummary with a text preview, or a single decoded attachment.
 * Attachment ids are the part's position in BodyParts. ToDetail and ExtractAttachmentAsync must
 * therefore enumerate the same message for an id from one to find the same part in the other.
 * Addresses go through ToAddress, which turns blank display names into null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CalriRel.Models;

using MimeKit;

namespace CalriRel.Services
{
    /// <summary>
    /// Convierte <see cref="MimeMessage"/> al modelo neutral de la lectura.
    /// </summary>
    public static class MimeMessageMapper
    {
        /// <summary>Convierte un mensaje completo.</summary>
        public static EmailMessageDetail ToDetail(MimeMessage mime, string id)
        {
            ArgumentNullException.ThrowIfNull(mime);
            var detail = new EmailMessageDetail
            {
                Id = id,
                MessageId = mime.MessageId,
                Subject = mime.Subject ?? string.Empty,
                From = ToAddress(mime.From.Mailboxes.FirstOrDefault()),
                Date = mime.Date,
                HtmlBody = mime.HtmlBody,
                TextBody = mime.TextBody,
                InReplyTo = mime.InReplyTo,
                References = mime.References.Count > 0 ? string.Join(' ', mime.References) : null
            };

            AddAll(detail.To, mime.To.Mailboxes);
            AddAll(detail.Cc, mime.Cc.Mailboxes);
            AddAll(detail.Bcc, mime.Bcc.Mailboxes);
            AddAll(detail.ReplyTo, mime.ReplyTo.Mailboxes);

            foreach (Header header in mime.Headers)
            {
                // Repeated header fields are folded into one entry, so two Received headers "a"
                // and "b" become "a, b".
                detail.Headers[header.Field] = detail.Headers.TryGetValue(header.Field, out string? existing)
                    ? existing + ", " + header.Value
                    : header.Value;
            }

            // The index counts every body part, including those that are not attachments, so
            // attachment ids can skip numbers, such as "1" then "3".
            foreach ((MimeEntity entity, int index) in mime.BodyParts.Select((entity, index) => (entity, index)))
            {
                if (entity is MimePart part && IsAttachment(part))
                {
                    // The Content-ID is kept only when the disposition is not explicitly
                    // attachment. Size is the length of the stored content stream, which can
                    // differ from the decoded byte count that ExtractAttachmentAsync reports.
                    detail.Attachments.Add(new EmailAttachment
                    {
                        Id = index.ToString(CultureInfo.InvariantCulture),
                        FileName = part.FileName ?? $"adjunto-{index}",
                        ContentType = part.ContentType.MimeType,
                        ContentId = part.ContentDisposition?.IsAttachment != true ? part.ContentId : null,
                        Size = part.Content?.Stream?.Length ?? 0
                    });
                }
            }

            // Counts only entries whose IsInline is false.
            detail.HasAttachments = detail.Attachments.Any(attachment => !attachment.IsInline);
            return detail;
        }

        /// <summary>Convierte la vista de resumen.</summary>
        public static EmailSummary ToSummary(MimeMessage mime, string id)
        {
            ArgumentNullException.ThrowIfNull(mime);
            // HasAttachments here comes from MimeKit's Attachments collection, not from the
            // IsAttachment rule that ToDetail uses.
            var summary = new EmailSummary
            {
                Id = id,
                MessageId = mime.MessageId,
                Subject = mime.Subject ?? string.Empty,
                From = ToAddress(mime.From.Mailboxes.FirstOrDefault()),
                Date = mime.Date,
                HasAttachments = mime.Attachments.Any(),
                Preview = CreatePreview(mime)
            };

            AddAll(summary.To, mime.To.Mailboxes);
            AddAll(summary.Cc, mime.Cc.Mailboxes);
            return summary;
        }

        /// <summary>Extrae un adjunto con su contenido a partir del identificador.</summary>
        public static async Task<EmailAttachment?> ExtractAttachmentAsync(MimeMessage mime, string attachmentId, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(mime);

            // A non-numeric id returns null instead of throwing.
            if (!int.TryParse(attachmentId, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index))
            {
                return null;
            }

            // ElementAtOrDefault yields null for a negative or out-of-range index. That case
            // returns null, the same as a part that is not an attachment.
            MimeEntity? entity = mime.BodyParts.ElementAtOrDefault(index);
            if (entity is not MimePart part || part.Content is null || !IsAttachment(part))
            {
                return null;
            }

            using var buffer = new MemoryStream();
            // Decoding removes the transfer encoding, so Content and Size describe the decoded
            // bytes.
            await part.Content.DecodeToAsync(buffer, ct).ConfigureAwait(false);

            return new EmailAttachment
            {
                Id = attachmentId,
                FileName = part.FileName ?? $"adjunto-{index}",
                ContentType = part.ContentType.MimeType,
                ContentId = part.ContentId,
                Content = buffer.ToArray(),
                Size = buffer.Length
            };
        }

        /// <summary>Convierte un <see cref="MailboxAddress"/> al modelo neutral.</summary>
        public static EmailAddress? ToAddress(MailboxAddress? mailbox)
        {
            // A whitespace-only display name becomes null, so callers see only the address.
            return mailbox is null
                ? null
                : new EmailAddress(mailbox.Address, string.IsNullOrWhiteSpace(mailbox.Name) ? null : mailbox.Name);
        }

        private static void AddAll(IList<EmailAddress> target, IEnumerable<MailboxAddress> mailboxes)
        {
            foreach (MailboxAddress mailbox in mailboxes)
            {
                EmailAddress? address = ToAddress(mailbox);
                if (address is not null)
                {
                    target.Add(address);
                }
            }
        }

        private static bool IsAttachment(MimePart part)
        {
            // A part counts as an attachment if its disposition says so, if it has a file name, or
            // if it carries a Content-ID, so inline resources are included.
            return part.IsAttachment || !string.IsNullOrEmpty(part.FileName) || part.ContentId is not null;
        }

        private static string? CreatePreview(MimeMessage mime)
        {
            // The text body is preferred. HTML is converted to plain text only when there is no
            // text body.
            string? text = mime.TextBody ?? (mime.HtmlBody is null ? null : EmailUtils.HtmlToPlainText(mime.HtmlBody));
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            text = text.ReplaceLineEndings(" ").Trim();
            // Line endings become spaces, and the text is cut at 200 characters plus an ellipsis.
            // A 250-character body therefore yields 201 characters.
            return text.Length <= 200 ? text : text[..200] + "…";
        }
    }
}
