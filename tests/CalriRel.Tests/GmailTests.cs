/*
 * Covers the Gmail path of IEmailService. Each test instance starts its own local Gmail API
 * endpoint in InitializeAsync and disposes it afterwards. Service builds a fresh container around
 * a GmailService aimed at that endpoint and resolves IEmailService from AddCalriRelGmail. The
 * tests then send messages to the same mailbox and read them back through listing, labels, detail,
 * flag, move, trash and delete. QuotaOnRead can be plugged into the client's HTTP pipeline to
 * force a 429 on single-message reads.
 */
using CalriRel.Extensions;
using CalriRel.Interfaces;
using CalriRel.Models;
using CalriRel.Services.Gmail;
using CalriRel.StandIns;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Gmail.v1;
using Google.Apis.Http;
using Google.Apis.Services;
using Microsoft.Extensions.DependencyInjection;

namespace CalriRel.Tests;

public class GmailTests : IAsyncLifetime
{
    /// <summary>
    /// One address serves as impersonated user, default sender and recipient, so every message a
    /// test sends is expected to show up in this same mailbox's listings.
    /// </summary>
    private const string Mailbox = "buzon@calrirel.test";
    /// <summary>
    /// The endpoint is started with this access token; Service passes its token argument through
    /// GoogleCredential.FromAccessToken, so any other value is expected to be rejected.
    /// </summary>
    private const string Token = "testigo-de-prueba";
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit awaits before each test method on this instance.
    /// </summary>
    private GmailApiStandIn _standIn = null!;

    public async Task InitializeAsync() => _standIn = await GmailApiStandIn.StartAsync(Mailbox, Token);

    public async Task DisposeAsync() => await _standIn.DisposeAsync();

    /// <summary>Como lo registra un llamador que trae su propio cliente de Gmail.</summary>
    private IEmailService Service(Action<CalriRelOptions>? more = null, string token = Token, HttpClientFactory? factory = null)
    {
        var services = new ServiceCollection();
        // A null factory leaves the client's default HTTP client factory in place; passing
        // QuotaOnRead here puts its handler in front of every request this client makes.
        services.AddSingleton(new GmailService(new BaseClientService.Initializer
        {
            BaseUri = _standIn.BaseUri,
            HttpClientInitializer = GoogleCredential.FromAccessToken(token),
            HttpClientFactory = factory
        }));
        // The fixed settings run first and more last, so a test can override any of them, such as
        // TestMode or AllowPermanentDelete.
        services.AddCalriRelGmail(o =>
        {
            o.Gmail.ImpersonatedUser = Mailbox;
            o.DefaultFrom = Mailbox;
            more?.Invoke(o);
        });
        // Each call builds its own provider, so options changed for one service leave the others
        // in the same test untouched.
        return services.BuildServiceProvider().GetRequiredService<IEmailService>();
    }

    private async Task<string> SendAsync(IEmailService service, string subject, byte[]? attachment = null)
    {
        // The Cc address and the bold word in the HTML are what later assertions on recipients and
        // the derived text body look for.
        var message = EmailMessage.Create().To(Mailbox).Cc("copia@calrirel.test").Subject(subject).Html("<p>Hola <b>Gmail</b></p>");
        if (attachment is not null)
            message.Attach(attachment, "adjunto.bin");
        var result = await service.SendAsync(message);
        // The Gmail message id, which the get, mark, move and delete calls take; the
        // null-forgiving operator relies on a successful send.
        return result.ProviderMessageId!;
    }

    [Fact]
    public async Task SendStoresTheMessageAndTestModeSendsNothing()
    {
        var service = Service();
        var subject = LocalMail.Tag("Gmail");

        var result = await service.SendAsync(EmailMessage.Create().To(Mailbox).Subject(subject).Html("<p>Hola</p>").Attach([1, 2], "a.bin"));
        // The simulated subject also contains subject, so if test mode really sent it, the
        // SubjectContains query below would find two messages and Assert.Single would fail.
        await Service(o => o.TestMode = true).SendAsync(EmailMessage.Create().To(Mailbox).Subject(subject + " simulado").Text("t"));

        Assert.True(result.IsSuccess);
        var listed = await service.GetMessagesAsync(new EmailQuery { SubjectContains = subject });
        var summary = Assert.Single(listed.Items);
        Assert.Equal(result.ProviderMessageId, summary.Id);
        // The summary's MessageId is expected to be the send result's MessageId wrapped in angle
        // brackets.
        Assert.Equal($"<{result.MessageId}>", summary.MessageId);
        Assert.Equal(EmailProvider.Gmail, summary.Provider);
        Assert.False(summary.IsRead);
    }

    [Fact]
    public async Task LabelsAreFoldersWithRolesAndCounts()
    {
        var service = Service();
        await SendAsync(service, "Contado");

        var folders = await service.GetFoldersAsync();

        var inbox = folders.Single(f => f.Id == "INBOX");
        Assert.Equal(WellKnownFolder.Inbox, inbox.WellKnown);
        // One message was sent, and it has not been read, so INBOX is expected to report 1 in
        // total and 1 unread.
        Assert.Equal((1, 1), (inbox.TotalCount, inbox.UnreadCount));
        Assert.Equal(WellKnownFolder.Sent, folders.Single(f => f.Id == "SENT").WellKnown);
        Assert.Equal(WellKnownFolder.Junk, folders.Single(f => f.Id == "SPAM").WellKnown);
        // UNREAD is a label with no folder role, so WellKnown stays null, while INBOX, SENT and
        // SPAM map to roles.
        Assert.Null(folders.Single(f => f.Id == "UNREAD").WellKnown);
        Assert.Equal("TRASH", await service.ResolveFolderAsync(WellKnownFolder.Trash));
        Assert.Equal("DRAFT", await service.ResolveFolderAsync(WellKnownFolder.Drafts));
    }

    [Fact]
    public async Task ListSearchesWithGmailQueriesAndPages()
    {
        var service = Service();
        var tag = LocalMail.Tag("Busqueda");
        var plain = await SendAsync(service, tag + " uno");
        var withFile = await SendAsync(service, tag + " dos", [1, 2, 3]);
        var read = await SendAsync(service, tag + " tres");
        // Only the third message is marked read, which the unread query then leaves out.
        await service.MarkAsReadAsync(read);

        var unread = await service.GetMessagesAsync(new EmailQuery { SubjectContains = tag, UnreadOnly = true });
        var attachments = await service.GetMessagesAsync(new EmailQuery { SubjectContains = tag, WithAttachmentsOnly = true });
        var first = await service.GetMessagesAsync(new EmailQuery { SubjectContains = tag, PageSize = 2 });
        var second = await service.GetMessagesAsync(new EmailQuery { SubjectContains = tag, PageSize = 2, PageToken = first.NextPageToken });
        // There is no subject filter, so the expected count of 3 relies on this test's endpoint
        // holding only the three messages above; "copia@" appears only in their Cc.
        var filtered = await service.GetMessagesAsync(new EmailQuery
        {
            From = Mailbox, To = "copia@", BodyContains = "Gmail", Since = DateTimeOffset.UtcNow.AddDays(-1), Before = DateTimeOffset.UtcNow.AddDays(2)
        });
        // A start two days in the future matches none of the messages just sent.
        var future = await service.GetMessagesAsync(new EmailQuery { Since = DateTimeOffset.UtcNow.AddDays(2) });
        // Un 429 al leer los metadatos de un mensaje hace fallar la página, en vez de saltarse el mensaje.
        var quota = Service(factory: new QuotaOnRead(plain));
        var error = await Assert.ThrowsAsync<EmailTransportException>(() => quota.GetMessagesAsync(new EmailQuery { SubjectContains = tag }));

        // Results come newest first: for unread that is withFile, then plain; for pages of 2, the
        // first holds read and withFile and the second holds only plain, with HasMore false.
        Assert.Equal([withFile, plain], unread.Items.Select(m => m.Id));
        Assert.Equal(withFile, Assert.Single(attachments.Items).Id);
        Assert.Equal([read, withFile], first.Items.Select(m => m.Id));
        Assert.Equal(plain, Assert.Single(second.Items).Id);
        Assert.Equal("copia@calrirel.test", Assert.Single(second.Items[0].Cc).Address);
        Assert.False(second.HasMore);
        Assert.Equal(3, filtered.Items.Count);
        Assert.Empty(future.Items);
        Assert.True(error.IsTransient);
    }

    [Fact]
    public async Task MessageBodiesRecipientsAndAttachmentsComeBack()
    {
        var service = Service();
        // The byte cast wraps the value, for example i = 37 gives 259, stored as 3, so the content
        // is not a simple ramp.
        byte[] content = [.. Enumerable.Range(0, 3000).Select(i => (byte)(i * 7))];
        var id = await SendAsync(service, "Detalle", content);

        var detail = await service.GetMessageAsync(id);
        var attachment = await service.DownloadAttachmentAsync(id, Assert.Single(detail.Attachments).Id!);

        Assert.Equal("Detalle", detail.Subject);
        Assert.Contains("<b>Gmail</b>", detail.HtmlBody);
        // The text body is expected to be the HTML with its tags stripped: "<p>Hola
        // <b>Gmail</b></p>" gives "Hola Gmail".
        Assert.Equal("Hola Gmail", detail.TextBody?.Trim());
        Assert.Equal(Mailbox, Assert.Single(detail.To).Address);
        Assert.Equal("copia@calrirel.test", Assert.Single(detail.Cc).Address);
        Assert.Equal(content, attachment.Content);
        // Unknown ids return null here, both for the message and for the attachment.
        Assert.Null(await service.GetMessageAsync("desconocido"));
        Assert.Null(await service.DownloadAttachmentAsync("desconocido", "1"));
    }

    [Fact]
    public async Task FlagsMovesTrashAndGuardedDelete()
    {
        var service = Service();
        var tag = LocalMail.Tag("Cambios");
        var id = await SendAsync(service, tag);
        var inbox = new EmailQuery { SubjectContains = tag };

        await service.MarkAsReadAsync(id);
        Assert.True(Assert.Single((await service.GetMessagesAsync(inbox)).Items).IsRead);
        await service.MarkAsReadAsync(id, read: false);
        Assert.False(Assert.Single((await service.GetMessagesAsync(inbox)).Items).IsRead);

        // A move keeps the same Gmail id, and moving to "Proyectos" is expected to make it appear
        // as a folder with no role.
        Assert.Equal(id, await service.MoveAsync(id, "Proyectos"));
        Assert.Empty((await service.GetMessagesAsync(inbox)).Items);
        Assert.Single((await service.GetMessagesAsync(new EmailQuery { FolderId = "Proyectos" })).Items);
        Assert.Contains(await service.GetFoldersAsync(), f => f.Id == "Proyectos" && f.WellKnown is null);

        await service.MoveToTrashAsync(id);
        Assert.Single((await service.GetMessagesAsync(new EmailQuery { Folder = WellKnownFolder.Trash })).Items);

        // Permanent delete is refused until AllowPermanentDelete is set, which GetScopes below
        // ties to the full-mailbox scope.
        await Assert.ThrowsAsync<NotSupportedException>(() => service.DeletePermanentlyAsync(id));
        await Service(o => o.Gmail.AllowPermanentDelete = true).DeletePermanentlyAsync(id);
        Assert.Null(await service.GetMessageAsync(id));
        // Once the message is gone, reading returns null but marking it read throws
        // EmailMessageNotFoundException.
        await Assert.ThrowsAsync<EmailMessageNotFoundException>(() => service.MarkAsReadAsync(id));
    }

    [Fact]
    public async Task WrongTokenIsAnAuthenticationError()
    {
        var error = await Assert.ThrowsAsync<EmailAuthenticationException>(() => Service(token: "otro").GetFoldersAsync());

        Assert.Equal(EmailProvider.Gmail, error.Provider);
    }

    [Fact]
    public void CredentialPathsFollowTheirRules()
    {
        var credential = GoogleCredential.FromAccessToken("propio");
        // The overload that takes a credential registers a GmailService itself, using that
        // credential as its initializer and the default Gmail base URI.
        var client = new ServiceCollection()
            .AddCalriRelGmail(credential, o => o.Gmail.ImpersonatedUser = Mailbox)
            .BuildServiceProvider()
            .GetRequiredService<GmailService>();
        Assert.Same(credential, client.HttpClientInitializer);
        Assert.Equal("https://gmail.googleapis.com/", client.BaseUri);

        // The expected configuration errors are: JSON without an impersonated user, a key file
        // path that does not exist, no key at all, and unparseable JSON, which keeps the parse
        // error as InnerException.
        Assert.Throws<EmailConfigurationException>(() => GmailServiceFactory.Create(new GmailOptions { ServiceAccountJson = "{}" }));
        Assert.Throws<EmailConfigurationException>(() => GmailServiceFactory.Create(new GmailOptions { ImpersonatedUser = Mailbox, ServiceAccountJsonPath = "/no/existe.json" }));
        Assert.Throws<EmailConfigurationException>(() => GmailServiceFactory.Create(new GmailOptions { ImpersonatedUser = Mailbox }));
        var unreadable = Assert.Throws<EmailConfigurationException>(() => GmailServiceFactory.Create(new GmailOptions { ImpersonatedUser = Mailbox, ServiceAccountJson = "no es json" }));
        Assert.NotNull(unreadable.InnerException);

        Assert.Equal([GmailService.Scope.MailGoogleCom], GmailServiceFactory.GetScopes(new GmailOptions { AllowPermanentDelete = true }));
        Assert.Equal([GmailService.Scope.GmailModify, GmailService.Scope.GmailSend], GmailServiceFactory.GetScopes(new GmailOptions()));
    }

    /// <summary>Responde 429, como Gmail al agotar la cuota, a las lecturas de un mensaje.</summary>
    private sealed class QuotaOnRead(string messageId) : HttpClientFactory
    {
        /// <summary>
        /// Wraps the factory's default handler, so every request other than the targeted reads
        /// still reaches the endpoint.
        /// </summary>
        protected override HttpMessageHandler CreateHandler(CreateHttpClientArgs args) => new Handler(messageId) { InnerHandler = base.CreateHandler(args) };

        private sealed class Handler(string messageId) : DelegatingHandler
        {
            /// <summary>
            /// Only paths ending in "/messages/{id}" match, so a single-message GET gets 429, while
            /// the list at "/messages" and "/messages/{id}/modify" pass through.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
                request.RequestUri!.AbsolutePath.EndsWith("/messages/" + messageId, StringComparison.Ordinal)
                    ? Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.TooManyRequests))
                    : base.SendAsync(request, cancellationToken);
        }
    }
}
