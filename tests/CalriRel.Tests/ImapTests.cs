/*
 * Tests the IMAP reader, with sending over SMTP, against the local servers and their shared
 * mailbox. Each test tags its subjects with LocalMail.Tag and finds its own messages through
 * LocalMail.FindAsync, so mail left by earlier tests is ignored. Mailbox-wide facts such as folder
 * counts are therefore checked only as lower bounds. Message ids are opaque strings, and the last
 * test takes one apart to build an outdated id.
 */
using System.Buffers.Text;
using System.Text;
using CalriRel.Extensions;
using CalriRel.Interfaces;
using CalriRel.Models;

namespace CalriRel.Tests;

public class ImapTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own service over the same
    /// mailbox.
    /// </summary>
    private readonly IEmailService _service = LocalMail.Service();

    [Fact]
    public async Task FoldersCarryCountsAndWellKnownRoles()
    {
        // Sends at least one unread message, so the INBOX counts checked below cannot be zero even
        // when the mailbox starts empty.
        await _service.SendTextAsync("a@calrirel.test", LocalMail.Tag("Carpetas"), "t");

        var folders = await _service.GetFoldersAsync();

        var inbox = folders.Single(f => f.WellKnown == WellKnownFolder.Inbox);
        Assert.Equal("INBOX", inbox.Id);
        Assert.True(inbox.TotalCount > 0);
        Assert.True(inbox.UnreadCount > 0);
        Assert.Equal("Sent", folders.Single(f => f.WellKnown == WellKnownFolder.Sent).Id);
        Assert.Equal("Trash", folders.Single(f => f.WellKnown == WellKnownFolder.Trash).Id);
        Assert.Equal("Trash", await _service.ResolveFolderAsync(WellKnownFolder.Trash));
        Assert.Equal("INBOX", await _service.ResolveFolderAsync(WellKnownFolder.Inbox));
        // Sin cifrado, el servidor ofrece PLAIN y CRAM-MD5: la contraseña no debe viajar en claro.
        var log = Path.Combine(Environment.GetEnvironmentVariable("CALRIREL_MAIL_DIR") ?? "/tmp/calrirel-mail", "dovecot.log");
        // The Dovecot log comes from CALRIREL_MAIL_DIR, or /tmp/calrirel-mail when the variable is
        // unset, and is expected to record a CRAM-MD5 login for the account.
        Assert.Contains("Login: user=<calrirel>, method=CRAM-MD5", File.ReadAllText(log));
    }

    [Fact]
    public async Task ListFiltersPagesAndSortsNewestFirst()
    {
        var tag = LocalMail.Tag("Lista");
        for (var i = 1; i <= 3; i++)
            await _service.SendAsync(EmailMessage.Create().From($"emisor{i}@calrirel.test").To("a@calrirel.test").Subject($"{tag} {i}").Text("t"));
        var all = await LocalMail.FindAsync(_service, tag);
        // FindAsync lists newest first, so this marks the "3" message as read.
        await _service.MarkAsReadAsync(all[0].Id);

        var first = await _service.GetMessagesAsync(new EmailQuery { SubjectContains = tag, PageSize = 2 });
        var second = await _service.GetMessagesAsync(new EmailQuery { SubjectContains = tag, PageSize = 2, PageToken = first.NextPageToken });
        var oldestFirst = await _service.GetMessagesAsync(new EmailQuery { SubjectContains = tag, NewestFirst = false });
        var unread = await _service.GetMessagesAsync(new EmailQuery { SubjectContains = tag, UnreadOnly = true });
        var fromTwo = await _service.GetMessagesAsync(new EmailQuery { SubjectContains = tag, From = "emisor2@" });
        // Each date is cut to its UTC midnight: a message at 14:05 UTC on a given day gives 00:00
        // that day, so Since is expected to compare whole days.
        var days = all.Select(m => new DateTimeOffset(m.Date.UtcDateTime.Date, TimeSpan.Zero)).ToList();
        var sinceNextDay = await _service.GetMessagesAsync(new EmailQuery { SubjectContains = tag, Since = days.Max().AddDays(1) });
        // Starting from the earliest midnight, all three messages are included, even though they
        // were sent later in that day.
        var sinceSameDay = await _service.GetMessagesAsync(new EmailQuery { SubjectContains = tag, Since = days.Min() });

        Assert.Equal([$"{tag} 3", $"{tag} 2"], first.Items.Select(m => m.Subject));
        Assert.True(first.HasMore);
        Assert.Equal($"{tag} 1", Assert.Single(second.Items).Subject);
        Assert.False(second.HasMore);
        Assert.Equal($"{tag} 1", oldestFirst.Items[0].Subject);
        Assert.Equal([$"{tag} 2", $"{tag} 1"], unread.Items.Select(m => m.Subject));
        Assert.Equal($"{tag} 2", Assert.Single(fromTwo.Items).Subject);
        Assert.Empty(sinceNextDay.Items);
        Assert.Equal(3, sinceSameDay.Items.Count);
        // Checks that the parsed Date is recent rather than a default or badly shifted value.
        Assert.True(all[0].Date > DateTimeOffset.Now.AddHours(-1));
    }

    [Fact]
    public async Task MessageAndAttachmentComeBackAsSent()
    {
        var tag = LocalMail.Tag("Adjunto");
        // 5000 bytes that wrap every 256, so the downloaded content also checks length and order.
        byte[] content = [.. Enumerable.Range(0, 5000).Select(i => (byte)i)];
        await _service.SendAsync(EmailMessage.Create().To("para@calrirel.test").Cc("cc@calrirel.test").ReplyTo("resp@calrirel.test")
            .Subject(tag).Html("<p>Cuerpo</p>").Attach(content, "datos.bin", "application/octet-stream"));
        var summary = Assert.Single(await LocalMail.FindAsync(_service, tag));

        var detail = await _service.GetMessageAsync(summary.Id);
        var attachment = Assert.Single(detail.Attachments);
        var downloaded = await _service.DownloadAttachmentAsync(summary.Id, attachment.Id!);

        Assert.True(summary.HasAttachments);
        Assert.Equal("cc@calrirel.test", Assert.Single(summary.Cc).Address);
        Assert.Equal("INBOX", detail.FolderId);
        Assert.Equal("<p>Cuerpo</p>", detail.HtmlBody?.Trim());
        // Only HTML was sent, so the text body is expected to be derived from it.
        Assert.Equal("Cuerpo", detail.TextBody?.Trim());
        Assert.Equal("resp@calrirel.test", Assert.Single(detail.ReplyTo).Address);
        Assert.Equal("datos.bin", attachment.FileName);
        Assert.Equal(content, downloaded.Content);
        Assert.Equal("application/octet-stream", downloaded.ContentType);
    }

    [Fact]
    public async Task FlagsMovesTrashAndDeletes()
    {
        var tag = LocalMail.Tag("Cambios");
        await _service.SendTextAsync("a@calrirel.test", tag + " mover", "t");
        await _service.SendTextAsync("a@calrirel.test", tag + " papelera", "t");
        await _service.SendTextAsync("a@calrirel.test", tag + " borrar", "t");
        // The dictionary key is the last word of each subject, for example "mover" from "<tag>
        // mover".
        var byName = (await LocalMail.FindAsync(_service, tag)).ToDictionary(m => m.Subject.Split(' ')[^1], m => m.Id);

        await _service.MarkAsReadAsync(byName["mover"]);
        Assert.True((await LocalMail.FindAsync(_service, tag + " mover"))[0].IsRead);
        await _service.MarkAsReadAsync(byName["mover"], read: false);
        Assert.False((await LocalMail.FindAsync(_service, tag + " mover"))[0].IsRead);

        var movedId = await _service.MoveAsync(byName["mover"], "Sent");
        // On IMAP a move gives a new id for the copy in the target folder, unlike Gmail, where the
        // id stays the same.
        Assert.NotEqual(byName["mover"], movedId);
        Assert.Equal("Sent", (await _service.GetMessageAsync(movedId)).FolderId);
        Assert.Empty(await LocalMail.FindAsync(_service, tag + " mover"));

        await _service.MoveToTrashAsync(byName["papelera"]);
        var trash = await _service.GetMessagesAsync(new EmailQuery { Folder = WellKnownFolder.Trash, SubjectContains = tag });
        Assert.Equal(tag + " papelera", Assert.Single(trash.Items).Subject);

        await _service.DeletePermanentlyAsync(byName["borrar"]);
        Assert.Empty(await LocalMail.FindAsync(_service, tag + " borrar"));
    }

    [Fact]
    public async Task WrongPasswordAndUnknownIdsAreReportedAsSuch()
    {
        var wrong = LocalMail.Service(more: o => o.Imap.Password = "otra");
        await Assert.ThrowsAsync<EmailAuthenticationException>(() => wrong.GetFoldersAsync());

        // A string that is not a valid id is reported as not found rather than returning null.
        await Assert.ThrowsAsync<EmailMessageNotFoundException>(() => _service.GetMessageAsync("no-es-un-id"));
        var tag = LocalMail.Tag("Caduco");
        await _service.SendTextAsync("a@calrirel.test", tag, "t");
        var id = Assert.Single(await LocalMail.FindAsync(_service, tag)).Id;
        // El mismo buzón y UID con otro UIDVALIDITY: el id es de antes de que el buzón se renumerara.
        var parts = Encoding.UTF8.GetString(Base64Url.DecodeFromChars(id)).Split('\u001F');
        parts[1] = (uint.Parse(parts[1]) + 1).ToString();
        var stale = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(string.Join('\u001F', parts)));
        await Assert.ThrowsAsync<EmailMessageNotFoundException>(() => _service.GetMessageAsync(stale));
        // Delete with the outdated id must also throw, and the message must remain in the mailbox.
        await Assert.ThrowsAsync<EmailMessageNotFoundException>(() => _service.DeletePermanentlyAsync(stale));
        Assert.Single(await LocalMail.FindAsync(_service, tag));
    }
}
