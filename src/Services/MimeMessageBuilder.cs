/*
 * Turns the library's neutral EmailMessage into a MimeKit MimeMessage, filling in defaults from
 * CalriRelOptions. BuildAsync first runs Validate, which throws EmailConfigurationException for a
 * missing sender, no recipients, line breaks in headers or an oversized estimate. Only after that
 * does it set addresses, headers and priority. AddRecipients either copies To, Cc and Bcc, or,
 * when RedirectAllTo is set, sends to that one address and records the real recipients in headers.
 * Every address passes through ToMailbox, and the body with its attachments is built last,
 * asynchronously, because attachments may be read from disk.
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
using MimeKit.Utils;

namespace CalriRel.Services
{
    /// <summary>
    /// Construye el <see cref="MimeMessage"/> estándar de MimeKit a partir del modelo
    /// neutral de <see cref="EmailMessage"/>.
    /// </summary>
    public static class MimeMessageBuilder
    {
        /// <summary>
        /// Cabecera interna donde se guardan los destinatarios reales cuando hay
        /// redirección (<see cref="CalriRelOptions.RedirectAllTo"/>).
        /// </summary>
        public const string OriginalRecipientsHeader = "X-CalriRel-Original-Recipients";

        /// <summary>Construye el mensaje MIME completo.</summary>
        public static async Task<MimeMessage> BuildAsync(EmailMessage message, CalriRelOptions options, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(message);
            ArgumentNullException.ThrowIfNull(options);
            // Validate must run first. It throws when neither the message nor the options supply a
            // sender, and that is what allows the next line to use DefaultFrom with the
            // null-forgiving operator.
            Validate(message, options);

            var mime = new MimeMessage();

            EmailAddress from = message.From ?? options.DefaultFrom!;
            mime.From.Add(ToMailbox(from, nameof(message.From)));

            AddRecipients(mime, message, options);

            // The message's own reply-to list replaces the configured default entirely.
            // DefaultReplyTo is used only when the message has no reply-to addresses.
            IList<EmailAddress>? replyTo = message.ReplyTo.Count > 0
                ? (IList<EmailAddress>)message.ReplyTo
                : (options.DefaultReplyTo is null ? Array.Empty<EmailAddress>() : new[] { options.DefaultReplyTo });
            foreach (EmailAddress address in replyTo)
            {
                mime.ReplyTo.Add(ToMailbox(address, nameof(message.ReplyTo)));
            }

            mime.Subject = message.Subject ?? string.Empty;
            // Without an explicit date, the local current time is stamped when the message is
            // built.
            mime.Date = message.Date ?? DateTimeOffset.Now;
            mime.MessageId = MimeUtils.GenerateMessageId(GetDomain(from.Address));

            if (!string.IsNullOrWhiteSpace(message.InReplyTo))
            {
                mime.InReplyTo = message.InReplyTo;
            }

            if (!string.IsNullOrWhiteSpace(message.References))
            {
                // References are a space-separated list, and angle brackets at either end of each
                // id are trimmed. "<a@x> <b@y>" becomes the ids "a@x" and "b@y".
                foreach (string id in message.References.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    mime.References.Add(id.Trim('<', '>'));
                }
            }

            ApplyPriority(mime, message.Priority);

            if (message.RequestReadReceipt)
            {
                // The read receipt is requested to the same address that was placed in From.
                mime.Headers.Add("Disposition-Notification-To", from.Address);
            }

            // Custom headers are added after the library's own headers. Validate has already
            // refused reserved names and line breaks in them.
            foreach (KeyValuePair<string, string> header in message.Headers)
            {
                mime.Headers.Add(header.Key, header.Value);
            }

            // The body is built after all headers, and the cancellation token is passed on to the
            // attachment file reads.
            mime.Body = await BuildBodyAsync(message, options, ct).ConfigureAwait(false);
            return mime;
        }

        private static async Task<MimeEntity> BuildBodyAsync(EmailMessage message, CalriRelOptions options, CancellationToken ct)
        {
            var body = new BodyBuilder();

            if (!string.IsNullOrEmpty(message.HtmlBody))
            {
                body.HtmlBody = message.HtmlBody;
            }

            if (!string.IsNullOrEmpty(message.TextBody))
            {
                body.TextBody = message.TextBody;
            }
            else if (options.GenerateTextAlternative && !string.IsNullOrEmpty(message.HtmlBody))
            {
                body.TextBody = EmailUtils.HtmlToPlainText(message.HtmlBody);
            }

            foreach (EmailAttachment attachment in message.Attachments)
            {
                // Cancellation is checked before each attachment, so a long list can stop between
                // reads.
                ct.ThrowIfCancellationRequested();
                byte[] content = await ReadContentAsync(attachment, ct).ConfigureAwait(false);

                // An explicit content type is used when present; otherwise one is guessed from the
                // file name. Either way, MimeKit parses the resulting string.
                var contentType = MimeKit.ContentType.Parse(attachment.ContentType
                                                            ?? EmailUtils.GuessContentType(attachment.FileName));

                // Inline attachments go to LinkedResources so the HTML can reference them. All
                // others become regular attachments.
                MimeEntity entity = attachment.IsInline
                    ? body.LinkedResources.Add(attachment.FileName, content, contentType)
                    : body.Attachments.Add(attachment.FileName, content, contentType);

                if (attachment.IsInline)
                {
                    // Inline parts get the caller's Content-ID and an inline disposition that
                    // keeps the file name.
                    entity.ContentId = attachment.ContentId;
                    entity.ContentDisposition = new ContentDisposition(ContentDisposition.Inline) { FileName = attachment.FileName };
                }
            }

            return body.ToMessageBody();
        }

        private static async Task<byte[]> ReadContentAsync(EmailAttachment attachment, CancellationToken ct)
        {
            // In-memory content takes precedence, and FilePath is read only when Content is null.
            if (attachment.Content is not null)
            {
                return attachment.Content;
            }

            // An attachment with neither content nor a path is treated as a configuration error,
            // not as an empty attachment.
            if (string.IsNullOrWhiteSpace(attachment.FilePath))
            {
                throw new EmailConfigurationException($"El adjunto '{attachment.FileName}' no tiene contenido ni ruta de fichero.");
            }

            if (!File.Exists(attachment.FilePath))
            {
                throw new EmailConfigurationException($"No existe el fichero adjunto '{attachment.FilePath}'.");
            }

            return await File.ReadAllBytesAsync(attachment.FilePath, ct).ConfigureAwait(false);
        }

        private static void AddRecipients(MimeMessage mime, EmailMessage message, CalriRelOptions options)
        {
            // With no redirection, To, Cc and Bcc are copied one to one.
            if (string.IsNullOrWhiteSpace(options.RedirectAllTo))
            {
                foreach (EmailAddress address in message.To)
                {
                    mime.To.Add(ToMailbox(address, nameof(message.To)));
                }

                foreach (EmailAddress address in message.Cc)
                {
                    mime.Cc.Add(ToMailbox(address, nameof(message.Cc)));
                }

                foreach (EmailAddress address in message.Bcc)
                {
                    mime.Bcc.Add(ToMailbox(address, nameof(message.Bcc)));
                }

                return;
            }

            // Modo de pruebas: todo al destino redirigido y lo real en una cabecera
            // interna para poder auditarlo.
            mime.To.Add(ToMailbox(EmailAddress.Parse(options.RedirectAllTo), nameof(options.RedirectAllTo)));

            // Only To and Cc addresses are recorded, joined with ", ". For To a@x, Cc b@y and two
            // Bcc entries, the header reads "a@x, b@y" and the Bcc count header reads "2". Bcc
            // addresses never appear in the message.
            string[] originals = message.To.Concat(message.Cc).Select(address => address.Address).ToArray();
            if (originals.Length > 0)
            {
                mime.Headers.Add(OriginalRecipientsHeader, string.Join(", ", originals));
            }

            if (message.Bcc.Count > 0)
            {
                mime.Headers.Add("X-CalriRel-Original-Bcc-Count", message.Bcc.Count.ToString(CultureInfo.InvariantCulture));
            }
        }

        private static void ApplyPriority(MimeMessage mime, EmailPriority priority)
        {
            // High and Low set Priority, Importance and X-Priority together. Normal, or any other
            // value, leaves all three unset.
            switch (priority)
            {
                case EmailPriority.High:
                    mime.Priority = MessagePriority.Urgent;
                    mime.Importance = MessageImportance.High;
                    mime.XPriority = XMessagePriority.High;
                    break;
                case EmailPriority.Low:
                    mime.Priority = MessagePriority.NonUrgent;
                    mime.Importance = MessageImportance.Low;
                    mime.XPriority = XMessagePriority.Low;
                    break;
            }
        }

        /// <summary>
        /// Internal, so code in the same assembly can reject a message before building it. Each
        /// failed rule throws at once, so only the first problem is reported.
        /// </summary>
        internal static void Validate(EmailMessage message, CalriRelOptions options)
        {
            EmailAddress? from = message.From ?? options.DefaultFrom;
            if (from is null || !from.HasValue())
            {
                throw new EmailConfigurationException("El mensaje no tiene remitente y no hay DefaultFrom configurado.");
            }

            // A single recipient in any of To, Cc or Bcc is enough.
            if (message.To.Count == 0 && message.Cc.Count == 0 && message.Bcc.Count == 0)
            {
                throw new EmailConfigurationException("El mensaje no tiene destinatarios.");
            }

            if (!EmailUtils.IsSafeHeaderValue(message.Subject))
            {
                throw new EmailConfigurationException("El asunto contiene saltos de línea, que permitirían inyectar cabeceras.");
            }

            foreach (KeyValuePair<string, string> header in message.Headers)
            {
                if (EmailUtils.IsReservedHeader(header.Key))
                {
                    throw new EmailConfigurationException($"La cabecera '{header.Key}' la gestiona la librería y no puede sobrescribirse.");
                }

                if (!EmailUtils.IsSafeHeaderValue(header.Key) || !EmailUtils.IsSafeHeaderValue(header.Value))
                {
                    throw new EmailConfigurationException($"La cabecera '{header.Key}' contiene saltos de línea.");
                }
            }

            // The size check uses an estimate, not the built MIME output. The MB figures use
            // integer division: 25,000,000 bytes shows as 23 MB, and a limit of 10,485,760 shows
            // as 10 MB.
            long estimated = EmailUtils.EstimateSize(message);
            if (estimated > options.MaxMessageSizeBytes)
            {
                throw new EmailConfigurationException(
                    $"El mensaje ocupa unos {estimated / 1024 / 1024} MB y supera el máximo configurado "
                    + $"de {options.MaxMessageSizeBytes / 1024 / 1024} MB.");
            }
        }

        /// <summary>
        /// Rejects empty addresses and line breaks in the name or address before parsing.
        /// MailboxAddress.TryParse reads the string form of EmailAddress.
        /// </summary>
        private static MailboxAddress ToMailbox(EmailAddress address, string field)
        {
            if (address is null || !address.HasValue())
            {
                throw new EmailConfigurationException($"El campo {field} contiene una dirección vacía.");
            }

            if (!EmailUtils.IsSafeHeaderValue(address.Name) || !EmailUtils.IsSafeHeaderValue(address.Address))
            {
                throw new EmailConfigurationException($"La dirección '{address.Address}' del campo {field} contiene saltos de línea.");
            }

            if (!MailboxAddress.TryParse(address.ToString(), out MailboxAddress? mailbox))
            {
                throw new EmailConfigurationException($"'{address.Address}' no es una dirección de correo válida en el campo {field}.");
            }

            return mailbox;
        }

        private static string GetDomain(string address)
        {
            // LastIndexOf picks the last '@'. The index must leave text on both sides, so "@x",
            // "abc@" and "abc" all fall back to "localhost".
            int index = address.LastIndexOf('@');
            return index > 0 && index < address.Length - 1 ? address[(index + 1)..] : "localhost";
        }
    }
}
