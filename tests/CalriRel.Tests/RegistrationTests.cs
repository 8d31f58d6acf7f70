/*
 * Checks how the library is wired up: binding options from configuration, choosing the sender and
 * reader, validation when options are resolved, the provider-specific registration methods and
 * IEmailServiceFactory. The configuration-based tests build JSON in memory and bind its CalriRel
 * section through AddCalriRel, pointing SMTP, IMAP and POP3 at LocalMail's server. Mail sent
 * through one path is looked up through another, so a test passes only when sender and reader
 * reach the same mailbox. The factory tests also check that forced factory settings leave the
 * caller's options untouched and that Gmail and Graph clients are cached by their settings.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalriRel.Extensions;
using CalriRel.Interfaces;
using CalriRel.Models;
using CalriRel.Services;
using CalriRel.Services.Gmail;
using CalriRel.Services.Microsoft365;
using CalriRel.Services.Smtp;
using CalriRel.StandIns;
using Google.Apis.Gmail.v1;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace CalriRel.Tests;

public class RegistrationTests
{
    private static IServiceProvider FromJson(string reader, string extra = "")
    {
        // $$ keeps single braces as literal JSON while {{...}} interpolates; extra is inserted
        // right before "Smtp", so a non-empty value has to end with a comma.
        var json = $$"""
            { "CalriRel": { "Provider": "Smtp", "Reader": "{{reader}}", "DefaultFrom": { "Address": "{{LocalMail.Sender}}" }, {{extra}}
              "Smtp": { "Host": "127.0.0.1", "Port": {{LocalMail.SmtpPort}}, "Security": "None" },
              "Imap": { "Host": "127.0.0.1", "Port": {{LocalMail.ImapPort}}, "Security": "None", "Username": "calrirel", "Password": "calrirel" },
              "Pop3": { "Host": "127.0.0.1", "Port": {{LocalMail.Pop3Port}}, "Security": "None", "Username": "calrirel", "Password": "calrirel" } } }
            """;
        var configuration = new ConfigurationBuilder().AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(json))).Build();
        // Each call builds a new provider, so services from separate calls share no instances.
        return new ServiceCollection().AddCalriRel(configuration.GetSection(CalriRelOptions.SectionName)).BuildServiceProvider();
    }

    [Fact]
    public async Task ConfigurationChoosesTheSenderAndReader()
    {
        var imap = FromJson("Imap");
        var subject = LocalMail.Tag("Configurado");

        await imap.GetRequiredService<IEmailSender>().SendTextAsync("a@calrirel.test", subject, "t");

        Assert.Single(await LocalMail.FindAsync(imap.GetRequiredService<IEmailReader>(), subject));
        Assert.Single(await LocalMail.FindAsync(imap.GetRequiredService<IEmailService>(), subject));
        var pop3 = FromJson("Pop3").GetRequiredService<IEmailService>();
        Assert.IsType<Pop3EmailReader>(FromJson("Pop3").GetRequiredService<IEmailReader>());
        // The message sent over SMTP is also found through the POP3 service, because both readers
        // point at the same mailbox.
        Assert.Single(await LocalMail.FindAsync(pop3, subject));

        // With Reader "None", sending still works, Capabilities reports None, and reading throws
        // with a message naming the CalriRel:Reader key.
        var sendOnly = FromJson("None").GetRequiredService<IEmailService>();
        Assert.True((await sendOnly.SendTextAsync("a@calrirel.test", subject, "t")).IsSuccess);
        Assert.Equal(EmailCapabilities.None, sendOnly.Capabilities);
        var error = await Assert.ThrowsAsync<NotSupportedException>(() => sendOnly.GetFoldersAsync());
        Assert.Contains("CalriRel:Reader", error.Message);
    }

    [Fact]
    public void InvalidOptionsFailOnResolveWithEveryProblem()
    {
        var provider = new ServiceCollection()
            .AddCalriRel(o =>
            {
                o.DefaultFrom = new EmailAddress("no-es-correo");
                o.Reader = EmailReaderKind.Imap;
            })
            .BuildServiceProvider();

        // Registration itself does not throw; the failure appears when the options are first
        // resolved and lists every problem at once.
        var error = Assert.Throws<OptionsValidationException>(() => provider.GetRequiredService<IOptions<CalriRelOptions>>().Value);

        // The three failures are the missing Smtp:Host, the invalid DefaultFrom address, and the
        // Imap:Host that becomes required once Reader is Imap.
        Assert.Equal(3, error.Failures.Count());
        Assert.Contains(error.Failures, f => f.StartsWith("Smtp:Host", StringComparison.Ordinal));
        Assert.Contains(error.Failures, f => f.StartsWith("DefaultFrom", StringComparison.Ordinal));
        Assert.Contains(error.Failures, f => f.StartsWith("Imap:Host", StringComparison.Ordinal));
        // Resolving the sender fails the same way, since it needs the validated options.
        Assert.Throws<OptionsValidationException>(() => provider.GetRequiredService<IEmailSender>());
    }

    [Fact]
    public void ForcedProvidersKeepTheirProviderAndSuppliedClientsRelaxCredentialChecks()
    {
        static CalriRelOptions Resolve(IServiceCollection services) =>
            services.BuildServiceProvider().GetRequiredService<IOptions<CalriRelOptions>>().Value;

        // Each registration method sets its own provider whatever configure writes into Provider,
        // as the tuple assertion below shows.
        var gmail = Resolve(new ServiceCollection().AddCalriRelGmail(o =>
        {
            o.Provider = EmailProvider.Smtp;
            o.Gmail.ImpersonatedUser = "buzon@calrirel.test";
            o.Gmail.ServiceAccountJson = "{}";
        }));
        var graph = Resolve(new ServiceCollection().AddCalriRelMicrosoft365(o =>
        {
            o.Provider = EmailProvider.Gmail;
            o.Microsoft365 = new Microsoft365Options { TenantId = "t", ClientId = "c", ClientSecret = "s", UserId = "u" };
        }));
        var smtp = Resolve(new ServiceCollection().AddCalriRelSmtp(o =>
        {
            o.Provider = EmailProvider.Gmail;
            o.Reader = EmailReaderKind.None;
            o.Smtp.Host = "smtp.calrirel.test";
        }));
        Assert.Equal((EmailProvider.Gmail, EmailProvider.Microsoft365, EmailProvider.Smtp), (gmail.Provider, graph.Provider, smtp.Provider));

        // Without a key, validation reports a single failure naming ServiceAccountJson.
        var noKey = Assert.Throws<OptionsValidationException>(() => Resolve(new ServiceCollection().AddCalriRelGmail(o => o.Gmail.ImpersonatedUser = "buzon@calrirel.test")));
        Assert.Contains("ServiceAccountJson", Assert.Single(noKey.Failures));
        // With a GmailService already registered, the same options resolve without error, so
        // supplying a client drops the key requirement.
        var ownClient = new ServiceCollection().AddSingleton(new GmailService(new Google.Apis.Services.BaseClientService.Initializer()));
        Resolve(ownClient.AddCalriRelGmail(o => o.Gmail.ImpersonatedUser = "buzon@calrirel.test"));

        Action<CalriRelOptions> noSecret = o => o.Microsoft365 = new Microsoft365Options { TenantId = "t", ClientId = "c", UserId = "u" };
        // The Graph registration behaves the same way: ClientSecret is reported missing unless a
        // token credential is passed to the overload.
        var secret = Assert.Throws<OptionsValidationException>(() => Resolve(new ServiceCollection().AddCalriRelMicrosoft365(noSecret)));
        Assert.Contains("ClientSecret", Assert.Single(secret.Failures));
        var registered = new ServiceCollection().AddCalriRelMicrosoft365(new StaticTokenCredential("t"), noSecret).BuildServiceProvider();
        Assert.IsType<Microsoft365EmailService>(registered.GetRequiredService<IEmailService>());
    }

    [Fact]
    public async Task FactoryCreatesWorkingServicesFromOptions()
    {
        var factory = new ServiceCollection().AddCalriRelFactory().BuildServiceProvider().GetRequiredService<IEmailServiceFactory>();
        var options = new CalriRelOptions();
        LocalMail.Configure(options, EmailReaderKind.Imap);
        // Clone gives an independent copy, so setting Reader to Pop3 on it leaves options on IMAP.
        var pop3Options = options.Clone();
        pop3Options.Reader = EmailReaderKind.Pop3;
        var subject = LocalMail.Tag("Fabrica");

        await factory.CreateSender(options).SendTextAsync("a@calrirel.test", subject, "t");

        Assert.Single(await LocalMail.FindAsync(factory.Create(options), subject));
        Assert.Single(await LocalMail.FindAsync(factory.CreateReader(pop3Options), subject));
        Assert.Single(await LocalMail.FindAsync(factory.Create(pop3Options), subject));
        // Validate returns the problems as a list instead of throwing; it is empty for the working
        // options.
        Assert.Empty(factory.Validate(options));

        // Three problems: TimeoutSeconds is 0, Smtp:Host is missing, and Pop3:Host is missing
        // because Reader is Pop3.
        var invalid = new CalriRelOptions { TimeoutSeconds = 0, Reader = EmailReaderKind.Pop3 };
        Assert.Equal(3, factory.Validate(invalid).Count);
        // Create throws a single EmailConfigurationException whose message names all three
        // problems.
        var error = Assert.Throws<EmailConfigurationException>(() => factory.Create(invalid));
        Assert.Contains("TimeoutSeconds", error.Message);
        Assert.Contains("Smtp:Host", error.Message);
        Assert.Contains("Pop3:Host", error.Message);
    }

    [Fact]
    public async Task FactoryOptionsForceTestModeAndRedirection()
    {
        IEmailServiceFactory Factory(Action<CalriRelFactoryOptions> configure) =>
            new ServiceCollection().AddCalriRelFactory(configure).BuildServiceProvider().GetRequiredService<IEmailServiceFactory>();
        var options = new CalriRelOptions();
        LocalMail.Configure(options, EmailReaderKind.Imap);
        var subject = LocalMail.Tag("Forzado");

        // ForceTestMode makes the send simulated even though options.TestMode is false.
        var simulated = await Factory(f => f.ForceTestMode = true).CreateSender(options).SendTextAsync("a@calrirel.test", subject, "t");
        await Factory(f => f.ForceRedirectAllTo = "forzado@calrirel.test").Create(options).SendTextAsync("real@calrirel.test", subject, "t");

        Assert.True(simulated.WasSimulated);
        // The factory applies its forced settings without writing them into the options object the
        // caller passed.
        Assert.False(options.TestMode);
        Assert.Null(options.RedirectAllTo);
        var reader = LocalMail.Service();
        var delivered = await reader.GetMessageAsync(Assert.Single(await LocalMail.FindAsync(reader, subject)).Id);
        // X-RcptTo holds the forced address, while OriginalRecipientsHeader keeps the address that
        // was actually given.
        Assert.Equal("forzado@calrirel.test", delivered.Headers["X-RcptTo"]);
        Assert.Equal("real@calrirel.test", delivered.Headers[MimeMessageBuilder.OriginalRecipientsHeader]);
    }

    [Fact]
    public void FactoryBuildsGmailAndGraphServicesOnCachedClients()
    {
        var provider = new ServiceCollection().AddCalriRelFactory().BuildServiceProvider();
        var factory = provider.GetRequiredService<IEmailServiceFactory>();
        var cache = provider.GetRequiredService<EmailClientCache>();
        // A newly generated 2048-bit RSA key gives the service-account JSON a private key in
        // PKCS#8 PEM form.
        using var key = RSA.Create(2048);
        var json = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["type"] = "service_account",
            ["client_email"] = "cuenta@calrirel.iam.gserviceaccount.com",
            ["client_id"] = "1",
            ["private_key_id"] = "clave",
            ["private_key"] = key.ExportPkcs8PrivateKeyPem(),
            ["token_uri"] = "https://oauth2.googleapis.com/token"
        });
        var gmail = new CalriRelOptions { Provider = EmailProvider.Gmail, Gmail = { ImpersonatedUser = "buzon@calrirel.test", ServiceAccountJson = json } };
        var graph = new CalriRelOptions
        {
            Provider = EmailProvider.Microsoft365,
            Microsoft365 = { TenantId = "t", ClientId = "c", ClientSecret = "s", UserId = "buzon@calrirel.test" }
        };

        Assert.IsType<GmailEmailService>(factory.Create(gmail));
        Assert.IsType<Microsoft365EmailService>(factory.Create(graph));
        Assert.IsType<GmailEmailService>(factory.CreateReader(gmail));
        // A clone with equal settings gets the very same cached client instance.
        Assert.Same(cache.GetGmailClient(gmail.Gmail), cache.GetGmailClient(gmail.Clone().Gmail));
        Assert.Same(cache.GetGraphClient(graph.Microsoft365), cache.GetGraphClient(graph.Clone().Microsoft365));
        var rotated = graph.Clone();
        rotated.Microsoft365.ClientSecret = "otro";
        // Changing ClientSecret yields a different client, so a rotated secret is not served by
        // the client built with the old one.
        Assert.NotSame(cache.GetGraphClient(graph.Microsoft365), cache.GetGraphClient(rotated.Microsoft365));
    }
}
