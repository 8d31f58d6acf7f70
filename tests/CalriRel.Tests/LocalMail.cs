using CalriRel.Extensions;
using CalriRel.Interfaces;
using CalriRel.Models;
using Microsoft.Extensions.DependencyInjection;

// Todas las pruebas comparten el buzón de los servidores locales: se ejecutan una tras otra.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalriRel.Tests;

/// <summary>Los servidores de correo que arranca tests/mail-servers.sh, y el buzón único que sirven.</summary>
internal static class LocalMail
{
    public const string Account = "calrirel";
    public const string Sender = "remitente@calrirel.test";

    public static int SmtpPort => Port("CALRIREL_SMTP_PORT", 2525);
    public static int ImapPort => Port("CALRIREL_IMAP_PORT", 1143);
    public static int Pop3Port => Port("CALRIREL_POP3_PORT", 1110);

    /// <summary>Apunta las opciones a los servidores locales, sin cifrado.</summary>
    public static void Configure(CalriRelOptions options, EmailReaderKind reader)
    {
        options.Reader = reader;
        options.DefaultFrom = Sender;
        options.Smtp.Host = "127.0.0.1";
        options.Smtp.Port = SmtpPort;
        options.Smtp.Security = EmailSecurity.None;
        foreach (var (server, port) in new (MailServerOptions, int)[] { (options.Imap, ImapPort), (options.Pop3, Pop3Port) })
        {
            server.Host = "127.0.0.1";
            server.Port = port;
            server.Security = EmailSecurity.None;
            server.Username = Account;
            server.Password = Account;
        }
    }

    /// <summary>El servicio tal como lo registra un llamador con AddCalriRelSmtp.</summary>
    public static IEmailService Service(EmailReaderKind reader = EmailReaderKind.Imap, Action<CalriRelOptions>? more = null) =>
        new ServiceCollection()
            .AddCalriRelSmtp(options =>
            {
                Configure(options, reader);
                more?.Invoke(options);
            })
            .BuildServiceProvider()
            .GetRequiredService<IEmailService>();

    /// <summary>Asunto único, para encontrar en el buzón compartido solo lo que envía una prueba.</summary>
    public static string Tag(string text) => $"{text} {Guid.NewGuid():N}";

    /// <summary>Los mensajes del INBOX cuyo asunto contiene el texto, del más nuevo al más antiguo.</summary>
    public static async Task<IReadOnlyList<EmailSummary>> FindAsync(IEmailReader reader, string subject)
    {
        var page = await reader.GetMessagesAsync(new EmailQuery { SubjectContains = subject, PageSize = EmailQuery.MaximumPageSize });
        return page.Items;
    }

    private static int Port(string variable, int fallback) =>
        int.TryParse(Environment.GetEnvironmentVariable(variable), out var port) ? port : fallback;
}
