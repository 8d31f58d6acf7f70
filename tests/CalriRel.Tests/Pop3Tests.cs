/*
 * Exercises the POP3 reader against the local mail server that LocalMail points to, sending with
 * the service's own sender and reading back the shared inbox. Subjects carry a LocalMail.Tag
 * prefix and queries filter on it, because the inbox also holds mail from other tests. The first
 * test covers listing, filters, paging, detail, attachment download and deletion, plus an inline
 * image written without Content-Disposition. The second checks that operations POP3 cannot perform
 * either resolve to null or throw NotSupportedException.
 */
using CalriRel.Extensions;
using CalriRel.Interfaces;
using CalriRel.Models;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace CalriRel.Tests;

public class Pop3Tests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own service.
    /// </summary>
    private readonly IEmailService _service = LocalMail.Service(EmailReaderKind.Pop3);

    [Fact]
    public async Task InboxListsFiltersPagesReadsAndDeletes()
    {
        var tag = LocalMail.Tag("Pop");
        await _service.SendTextAsync("a@calrirel.test", tag + " uno", "t");
        await _service.SendAsync("b@calrirel.test", tag + " dos", "<p>Dos</p>", [EmailAttachment.FromBytes([7, 8, 9], "pop.bin")]);
        // Same " dos" suffix but a different tag, so that the To filter further down has a message
        // for c that the tag filter excludes.
        await _service.SendTextAsync("c@calrirel.test", LocalMail.Tag("Otro") + " dos", "t");

        var inbox = Assert.Single(await _service.GetFoldersAsync());
        // With PageSize 1 and newest first, page one holds "dos"; its token leads to "uno".
        var first = await _service.GetMessagesAsync(new EmailQuery { SubjectContains = tag, PageSize = 1 });
        var second = await _service.GetMessagesAsync(new EmailQuery { SubjectContains = tag, PageSize = 1, PageToken = first.NextPageToken });
        var unreadDos = await _service.GetMessagesAsync(new EmailQuery { UnreadOnly = true, SubjectContains = tag + " dos", PageSize = 100 });
        var toC = await _service.GetMessagesAsync(new EmailQuery { SubjectContains = tag, To = "c@calrirel.test" });

        Assert.Equal("INBOX", inbox.Id);
        Assert.Equal(WellKnownFolder.Inbox, inbox.WellKnown);
        Assert.True(inbox.TotalCount >= 3);
        Assert.Equal(tag + " dos", Assert.Single(first.Items).Subject);
        Assert.Equal(tag + " uno", Assert.Single(second.Items).Subject);
        Assert.Equal(tag + " dos", Assert.Single(unreadDos.Items).Subject);
        // Empty because the message to c carries the other tag, so both filters must hold
        // together.
        Assert.Empty(toC.Items);

        var id = first.Items[0].Id;
        var detail = await _service.GetMessageAsync(id);
        var attachment = await _service.DownloadAttachmentAsync(id, Assert.Single(detail.Attachments).Id!);
        Assert.Equal("<p>Dos</p>", detail.HtmlBody?.Trim());
        Assert.Equal("b@calrirel.test", Assert.Single(detail.To).Address);
        Assert.Equal([7, 8, 9], attachment.Content);

        // After deletion only "uno" is left under the tag, and fetching the deleted id throws
        // EmailMessageNotFoundException instead of returning null.
        await _service.DeletePermanentlyAsync(id);
        Assert.Equal(tag + " uno", Assert.Single((await _service.GetMessagesAsync(new EmailQuery { SubjectContains = tag })).Items).Subject);
        await Assert.ThrowsAsync<EmailMessageNotFoundException>(() => _service.GetMessageAsync(id));

        // Como lo escriben otros programas de correo: la imagen del HTML solo con Content-ID, sin Content-Disposition.
        var image = new MimePart("image", "png") { ContentId = "logo@calrirel.test", Content = new MimeContent(new MemoryStream([1, 2, 3])), ContentTransferEncoding = ContentEncoding.Base64 };
        // Sent directly through MailKit's SmtpClient, without TLS, rather than through the
        // service, so the delivered MIME structure is exactly the one built here.
        var message = new MimeMessage([MailboxAddress.Parse(LocalMail.Sender)], [MailboxAddress.Parse("d@calrirel.test")], LocalMail.Tag("Ajeno"),
            new MultipartRelated { new TextPart("html") { Text = "<img src=\"cid:logo@calrirel.test\">" }, image });
        using (var smtp = new SmtpClient())
        {
            await smtp.ConnectAsync("127.0.0.1", LocalMail.SmtpPort, SecureSocketOptions.None);
            await smtp.SendAsync(message);
        }

        var inline = await _service.GetMessageAsync(Assert.Single(await LocalMail.FindAsync(_service, message.Subject)).Id);
        // The image is listed in Attachments with its Content-ID, yet HasAttachments stays false
        // for a message whose only extra part is this inline image.
        Assert.Equal("logo@calrirel.test", Assert.Single(inline.Attachments).ContentId);
        Assert.False(inline.HasAttachments);
    }

    [Fact]
    public async Task WhatPop3CannotDoIsRefused()
    {
        // Only Inbox maps to a folder id, "INBOX"; other well-known folders resolve to null.
        Assert.Equal("INBOX", await _service.ResolveFolderAsync(WellKnownFolder.Inbox));
        Assert.Null(await _service.ResolveFolderAsync(WellKnownFolder.Sent));
        await Assert.ThrowsAsync<NotSupportedException>(() => _service.MarkAsReadAsync("x"));
        await Assert.ThrowsAsync<NotSupportedException>(() => _service.MoveAsync("x", "Trash"));
        await Assert.ThrowsAsync<NotSupportedException>(() => _service.MoveToTrashAsync("x"));
        // Listing any folder other than the inbox throws, whether it is named as a well-known
        // folder or by id.
        await Assert.ThrowsAsync<NotSupportedException>(() => _service.GetMessagesAsync(new EmailQuery { Folder = WellKnownFolder.Sent }));
        await Assert.ThrowsAsync<NotSupportedException>(() => _service.GetMessagesAsync(new EmailQuery { FolderId = "Trash" }));
    }
}
