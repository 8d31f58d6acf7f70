using System.Security.Cryptography.X509Certificates;
using CalriRel.Extensions;
using CalriRel.Interfaces;
using CalriRel.Models;
using CalriRel.Services.Microsoft365;
using CalriRel.StandIns;
using Microsoft.Extensions.DependencyInjection;

namespace CalriRel.Tests;

public class Microsoft365Tests : IAsyncLifetime
{
    /// <summary>
    /// Serves as the recipient, the default sender and the UserId, so the messages these tests send
    /// land back in the same mailbox and appear both in Inbox and in Sent.
    /// </summary>
    private const string Mailbox = "buzon@calrirel.test";
    /// <summary>
    /// Assigned in InitializeAsync; the null! only covers the time before that call.
    /// </summary>
    private GraphMailStandIn _standIn = null!;

    public async Task InitializeAsync()
    {
        _standIn = await GraphMailStandIn.StartAsync(Mailbox);
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // The certificate is loaded again from its raw DER bytes, so the store receives only the
        // public certificate.
        store.Add(X509CertificateLoader.LoadCertificate(_standIn.Certificate.RawData));
    }

    public async Task DisposeAsync()
    {
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(X509CertificateLoader.LoadCertificate(_standIn.Certificate.RawData));
        }
        await _standIn.DisposeAsync();
    }

    /// <summary>Como lo registra un llamador con su propia credencial de Entra ID.</summary>
    private IEmailService Service(Action<CalriRelOptions>? more = null) =>
        new ServiceCollection()
            .AddCalriRelMicrosoft365(new StaticTokenCredential("testigo"), o =>
            {
                // Each call builds a separate service provider, so a test can hold two differently
                // configured services at once.
                o.Microsoft365.TenantId = "inquilino";
                o.Microsoft365.ClientId = "aplicacion";
                o.Microsoft365.UserId = Mailbox;
                o.Microsoft365.BaseUrl = _standIn.BaseUrl + "/v1.0";
                o.DefaultFrom = Mailbox;
                // Runs last, so a test can override any value set above, for example TestMode or
                // UserId.
                more?.Invoke(o);
            })
            .BuildServiceProvider()
            .GetRequiredService<IEmailService>();

    /// <summary>
    /// Every message goes To the mailbox with an extra Cc and an HTML body naming the subject; an
    /// attachment is added only when one is given, which is what HasAttachments is later checked
    /// against.
    /// </summary>
    private static Task<SendEmailResult> SendAsync(IEmailService service, string subject, byte[]? attachment = null)
    {
        var message = EmailMessage.Create().To(Mailbox).Cc("fuera@calrirel.test").Subject(subject).Html($"<p>Cuerpo de {subject}</p>");
        if (attachment is not null)
            message.Attach(attachment, "adjunto.bin", "application/octet-stream");
        return service.SendAsync(message);
    }

    /// <summary>
    /// Assert.Single makes the helper fail unless exactly one message in the folder matches the
    /// subject; the folder defaults to Inbox.
    /// </summary>
    private static async Task<EmailSummary> FindAsync(IEmailService service, string subject, WellKnownFolder folder = WellKnownFolder.Inbox) =>
        Assert.Single((await service.GetMessagesAsync(new EmailQuery { Folder = folder, SubjectContains = subject })).Items);

    [Fact]
    public async Task SendDeliversToInboxAndSentItemsAndTestModeSendsNothing()
    {
        var service = Service();

        var result = await SendAsync(service, "Directo", [1, 2, 3]);
        // A second service with TestMode on; its "Simulado" message must never reach the mailbox.
        await Service(o => o.TestMode = true).SendAsync(EmailMessage.Create().To(Mailbox).Subject("Simulado").Text("t"));

        Assert.True(result.IsSuccess);
        // A direct small send yields no provider message id, unlike the large-attachment path in
        // the next test.
        Assert.Null(result.ProviderMessageId);
        var received = await FindAsync(service, "Directo");
        Assert.False(received.IsRead);
        Assert.True(received.HasAttachments);
        // The copy in Sent is expected to be read, while the Inbox copy stays unread.
        Assert.True((await FindAsync(service, "Directo", WellKnownFolder.Sent)).IsRead);
        // The query names no folder, and "Simulado" finds nothing because test mode sent nothing.
        Assert.Empty((await service.GetMessagesAsync(new EmailQuery { SubjectContains = "Simulado" })).Items);
    }

    [Fact]
    public async Task LargeAttachmentGoesThroughDraftAndUploadSession()
    {
        var service = Service();
        // 3 * 1024 * 1024 + 500_000 = 3,645,728 bytes; byte i is i % 251, so the content varies
        // and a truncated or reordered upload would not compare equal.
        byte[] content = [.. Enumerable.Range(0, 3 * 1024 * 1024 + 500_000).Select(i => (byte)(i % 251))];

        var result = await SendAsync(service, "Grande", content);

        var sent = await FindAsync(service, "Grande", WellKnownFolder.Sent);
        // On this path the result does carry an id, and it equals the id of the message in Sent.
        Assert.Equal(sent.Id, result.ProviderMessageId);
        var received = await FindAsync(service, "Grande");
        var attachment = Assert.Single((await service.GetMessageAsync(received.Id)).Attachments);
        Assert.Equal(content, (await service.DownloadAttachmentAsync(received.Id, attachment.Id!)).Content);
        // Drafts must be empty, so the draft used for the upload does not remain after sending.
        Assert.Empty((await service.GetMessagesAsync(new EmailQuery { Folder = WellKnownFolder.Drafts })).Items);
    }

    [Fact]
    public async Task FoldersAndListsWithFiltersSearchAndPaging()
    {
        var service = Service();
        await SendAsync(service, "Primero");
        await SendAsync(service, "Segundo", [9]);
        await SendAsync(service, "Tercero");
        // Marking "Tercero" read leaves two of the three inbox messages unread, as the folder
        // counts check.
        await service.MarkAsReadAsync((await FindAsync(service, "Tercero")).Id);

        var folders = await service.GetFoldersAsync();
        // All three subjects contain "o", but "Tercero" is read, so only "Segundo" and "Primero"
        // match, newest first.
        var unread = await service.GetMessagesAsync(new EmailQuery { UnreadOnly = true, SubjectContains = "o" });
        // From is only the fragment "buzon@" and the window spans five minutes either side of now;
        // only "Segundo" has an attachment.
        var withFile = await service.GetMessagesAsync(new EmailQuery { WithAttachmentsOnly = true, From = "buzon@", Since = DateTimeOffset.UtcNow.AddMinutes(-5), Before = DateTimeOffset.UtcNow.AddMinutes(5) });
        // The lowercase search text matches the body "Cuerpo de Segundo", so the body search is
        // expected to ignore case.
        var searched = await service.GetMessagesAsync(new EmailQuery { BodyContains = "cuerpo de segundo" });
        // With PageSize 2 and newest first, page one holds "Tercero" and "Segundo"; its
        // NextPageToken leads to "Primero", after which HasMore is false.
        var first = await service.GetMessagesAsync(new EmailQuery { PageSize = 2 });
        var second = await service.GetMessagesAsync(new EmailQuery { PageSize = 2, PageToken = first.NextPageToken });
        // NewestFirst = false reverses the order, so a one-item page holds the oldest message,
        // "Primero".
        var oldest = await service.GetMessagesAsync(new EmailQuery { NewestFirst = false, PageSize = 1 });

        var inbox = folders.Single(f => f.WellKnown == WellKnownFolder.Inbox);
        Assert.Equal(("Inbox", 3, 2), (inbox.Name, inbox.TotalCount, inbox.UnreadCount));
        // The well-known folders are expected in exactly this order.
        Assert.Equal([WellKnownFolder.Inbox, WellKnownFolder.Sent, WellKnownFolder.Drafts, WellKnownFolder.Trash, WellKnownFolder.Junk, WellKnownFolder.Archive],
            folders.Select(f => f.WellKnown!.Value));
        Assert.Equal(["Segundo", "Primero"], unread.Items.Select(m => m.Subject));
        Assert.Equal("Segundo", Assert.Single(withFile.Items).Subject);
        Assert.Equal("Segundo", Assert.Single(searched.Items).Subject);
        Assert.Equal(["Tercero", "Segundo"], first.Items.Select(m => m.Subject));
        Assert.Equal("Primero", Assert.Single(second.Items).Subject);
        Assert.False(second.HasMore);
        Assert.Equal("Primero", Assert.Single(oldest.Items).Subject);
    }

    [Fact]
    public async Task MessageDetailAndAttachmentDownload()
    {
        var service = Service();
        // The message has Cc, Bcc, an attachment given without a content type and a custom header,
        // each of which is checked after reading it back.
        await service.SendAsync(EmailMessage.Create().To(Mailbox).Cc("cc@calrirel.test").Bcc("bcc@calrirel.test")
            .Subject("Detalle").Html("<p>Hola</p>").Attach([5, 6, 7], "datos.bin").Header("X-Origen", "pruebas"));
        var id = (await FindAsync(service, "Detalle")).Id;

        var detail = await service.GetMessageAsync(id);
        var attachment = Assert.Single(detail.Attachments);

        Assert.Equal("<p>Hola</p>", detail.HtmlBody);
        Assert.Equal(Mailbox, detail.From?.Address);
        Assert.Equal(Mailbox, Assert.Single(detail.To).Address);
        Assert.Equal("cc@calrirel.test", Assert.Single(detail.Cc).Address);
        Assert.Equal("bcc@calrirel.test", Assert.Single(detail.Bcc).Address);
        Assert.Equal("pruebas", detail.Headers["X-Origen"]);
        Assert.Equal(("datos.bin", 3L), (attachment.FileName, attachment.Size));
        Assert.Equal([5, 6, 7], (await service.DownloadAttachmentAsync(id, attachment.Id!)).Content);
        // Unknown message or attachment ids give null rather than an exception.
        Assert.Null(await service.GetMessageAsync("desconocido"));
        Assert.Null(await service.DownloadAttachmentAsync(id, "desconocido"));
    }

    [Fact]
    public async Task MarkMoveTrashAndDelete()
    {
        var service = Service();
        await SendAsync(service, "Archivar");
        await SendAsync(service, "Tirar");
        await SendAsync(service, "Borrar");
        var archive = (await FindAsync(service, "Archivar")).Id;

        await service.MarkAsReadAsync(archive);
        Assert.True((await service.GetMessageAsync(archive)).IsRead);
        await service.MarkAsReadAsync(archive, read: false);
        Assert.False((await service.GetMessageAsync(archive)).IsRead);

        // ResolveFolderAsync turns the well-known Archive into a folder id; MoveAsync returns the
        // message id after the move, expected here to be unchanged.
        Assert.Equal(archive, await service.MoveAsync(archive, await service.ResolveFolderAsync(WellKnownFolder.Archive)));
        Assert.Equal("Archivar", Assert.Single((await service.GetMessagesAsync(new EmailQuery { Folder = WellKnownFolder.Archive })).Items).Subject);

        await service.MoveToTrashAsync((await FindAsync(service, "Tirar")).Id);
        Assert.Equal("Tirar", Assert.Single((await service.GetMessagesAsync(new EmailQuery { Folder = WellKnownFolder.Trash })).Items).Subject);

        var doomed = (await FindAsync(service, "Borrar")).Id;
        // After permanent deletion GetMessageAsync returns null, but deleting the same id again
        // throws EmailTransportException carrying the NotFound status.
        await service.DeletePermanentlyAsync(doomed);
        Assert.Null(await service.GetMessageAsync(doomed));
        var error = await Assert.ThrowsAsync<EmailTransportException>(() => service.DeletePermanentlyAsync(doomed));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, error.StatusCode);
    }

    [Fact]
    public async Task MailboxNotHostedIsAnAuthenticationError()
    {
        var error = await Assert.ThrowsAsync<EmailAuthenticationException>(() =>
            Service(o => o.Microsoft365.UserId = "otro@calrirel.test").GetFoldersAsync());

        Assert.Equal(EmailProvider.Microsoft365, error.Provider);
    }

    [Fact]
    public void ClientSecretPathFollowsItsRules()
    {
        // TenantId, ClientId and ClientSecret are all set, and the BaseUrl reaches the request
        // adapter unchanged.
        var options = new Microsoft365Options { TenantId = "t", ClientId = "c", ClientSecret = "s", BaseUrl = "https://graph.calrirel.test/v1.0" };

        Assert.Equal("https://graph.calrirel.test/v1.0", GraphClientFactory.Create(options).RequestAdapter.BaseUrl);
        // Each of these three calls leaves out one of TenantId, ClientId and ClientSecret, and
        // each must throw EmailConfigurationException.
        Assert.Throws<EmailConfigurationException>(() => GraphClientFactory.Create(new Microsoft365Options { ClientId = "c", ClientSecret = "s" }));
        Assert.Throws<EmailConfigurationException>(() => GraphClientFactory.Create(new Microsoft365Options { TenantId = "t", ClientSecret = "s" }));
        Assert.Throws<EmailConfigurationException>(() => GraphClientFactory.Create(new Microsoft365Options { TenantId = "t", ClientId = "c" }));
    }
}
