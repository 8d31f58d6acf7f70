using CalriRel.Interfaces;
using CalriRel.Models;
using CalriRel.Services.Gmail;
using CalriRel.Services.Microsoft365;
using CalriRel.Services.Smtp;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace CalriRel.Services;

/// <summary>
/// Construye el servicio de correo adecuado a partir de <see cref="CalriRelOptions"/>.
/// </summary>
/// <remarks>
/// Es el núcleo de la librería: recibe la configuración en tiempo de ejecución y decide qué
/// implementación concreta se instancia según <see cref="CalriRelOptions.Provider"/>. Gmail y
/// Microsoft 365 devuelven un servicio único; SMTP devuelve un servicio combinado de emisor y lector.
/// Los clientes de Google y Microsoft se obtienen de <see cref="EmailClientCache"/> para no
/// reconstruirlos en cada operación ni dejarlos disponiendo mientras otra petición en paralelo
/// todavía los usa.
/// </remarks>
public sealed partial class EmailServiceFactory : IEmailServiceFactory
{
    private readonly EmailClientCache _clientCache;
    private readonly CalriRelFactoryOptions _factoryOptions;
    private readonly ISmtpClientFactory _smtpClientFactory;
    private readonly IImapClientFactory _imapClientFactory;
    private readonly IPop3ClientFactory _pop3ClientFactory;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;

    /// <summary>Crea la fábrica con la caché y clientes MailKit indicados.</summary>
    /// <param name="clientCache">Caché de clientes de Google y Microsoft compartida entre operaciones.</param>
    /// <param name="factoryOptions">Opciones globales. Defecto las de fábrica.</param>
    /// <param name="loggerFactory">Fábrica de loggers. Defecto nulo.</param>
    public EmailServiceFactory(
        EmailClientCache clientCache,
        CalriRelFactoryOptions? factoryOptions = null,
        ILoggerFactory? loggerFactory = null)
        : this(clientCache, factoryOptions, new MailKitClientFactory(), loggerFactory)
    {
    }

    /// <summary>Crea la fábrica con un cliente SMTP/IMAP/POP3 personalizado.</summary>
    /// <param name="clientCache">Caché de clientes.</param>
    /// <param name="factoryOptions">Opciones globales. Defecto las de fábrica.</param>
    /// <param name="mailKitClientFactory">Creador de clientes a emplear.</param>
    /// <param name="loggerFactory">Fábrica de loggers. Defecto nulo.</param>
    public EmailServiceFactory(
        EmailClientCache clientCache,
        CalriRelFactoryOptions? factoryOptions,
        MailKitClientFactory mailKitClientFactory,
        ILoggerFactory? loggerFactory = null)
        : this(
            clientCache,
            factoryOptions,
            mailKitClientFactory,
            mailKitClientFactory,
            mailKitClientFactory,
            loggerFactory)
    {
    }

    /// <summary>Crea la fábrica con pieza de fabricación independiente por tipo de cliente.</summary>
    /// <param name="clientCache">Caché de clientes.</param>
    /// <param name="factoryOptions">Opciones globales. Puede ser de forma nula.</param>
    /// <param name="smtpClientFactory">Creador de clientes SMTP.</param>
    /// <param name="imapClientFactory">Creador de clientes IMAP.</param>
    /// <param name="pop3ClientFactory">Creador de clientes POP3.</param>
    /// <param name="loggerFactory">Fábrica de loggers. Defecto nulo.</param>
    public EmailServiceFactory(
        EmailClientCache clientCache,
        CalriRelFactoryOptions? factoryOptions,
        ISmtpClientFactory smtpClientFactory,
        IImapClientFactory imapClientFactory,
        IPop3ClientFactory pop3ClientFactory,
        ILoggerFactory? loggerFactory = null)
    {
        ArgumentNullException.ThrowIfNull(clientCache);
        ArgumentNullException.ThrowIfNull(smtpClientFactory);
        ArgumentNullException.ThrowIfNull(imapClientFactory);
        ArgumentNullException.ThrowIfNull(pop3ClientFactory);

        _clientCache = clientCache;
        // A null factoryOptions here means neither test mode nor redirection is forced.
        _factoryOptions = factoryOptions ?? new CalriRelFactoryOptions();
        _smtpClientFactory = smtpClientFactory;
        _imapClientFactory = imapClientFactory;
        _pop3ClientFactory = pop3ClientFactory;
        _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
        _logger = _loggerFactory.CreateLogger<EmailServiceFactory>();
    }

    /// <inheritdoc />
    public IEmailSender CreateSender(CalriRelOptions options)
    {
        CalriRelOptions effective = Prepare(options);

        // Any provider other than Gmail or Microsoft365 falls through to SMTP, so an unknown enum
        // value sends by SMTP rather than failing.
        return effective.Provider switch
        {
            EmailProvider.Gmail => CreateGmail(effective),
            EmailProvider.Microsoft365 => CreateMicrosoft365(effective),
            _ => new SmtpEmailSender(_smtpClientFactory, effective, _loggerFactory.CreateLogger<SmtpEmailSender>())
        };
    }

    /// <inheritdoc />
    public IEmailReader CreateReader(CalriRelOptions options)
    {
        CalriRelOptions effective = Prepare(options);

        // SMTP reading depends only on Reader: an unset or unknown value gives the placeholder,
        // which throws on every read.
        return effective.Provider switch
        {
            EmailProvider.Gmail => CreateGmail(effective),
            EmailProvider.Microsoft365 => CreateMicrosoft365(effective),
            _ => effective.Reader switch
            {
                EmailReaderKind.Imap =>
                    new ImapEmailReader(_imapClientFactory, effective, _loggerFactory.CreateLogger<ImapEmailReader>()),
                EmailReaderKind.Pop3 =>
                    new Pop3EmailReader(_pop3ClientFactory, effective, _loggerFactory.CreateLogger<Pop3EmailReader>()),
                _ => new UnsupportedEmailReader(EmailProvider.Smtp)
            }
        };
    }

    /// <inheritdoc />
    public IEmailService Create(CalriRelOptions options)
    {
        // Prepare runs again inside CreateSender and CreateReader on the already prepared options;
        // this is harmless because the forced values already match, so no new clone or warning is
        // produced.
        CalriRelOptions effective = Prepare(options);

        return effective.Provider switch
        {
            EmailProvider.Gmail => CreateGmail(effective),
            EmailProvider.Microsoft365 => CreateMicrosoft365(effective),
            _ => new CompositeEmailService(CreateSender(effective), CreateReader(effective))
        };
    }

    /// <inheritdoc />
    public IReadOnlyList<string> Validate(CalriRelOptions options) =>
        CalriRelOptionsValidator.Validate(options, false);

    /// <summary>
    /// The service gets the shared cached client and must not dispose it; the cache disposes it
    /// after eviction and the grace period.
    /// </summary>
    private GmailEmailService CreateGmail(CalriRelOptions options) =>
        new(_clientCache.GetGmailClient(options.Gmail), options, _loggerFactory.CreateLogger<GmailEmailService>());

    private Microsoft365EmailService CreateMicrosoft365(CalriRelOptions options) =>
        new(_clientCache.GetGraphClient(options.Microsoft365), options, _loggerFactory.CreateLogger<Microsoft365EmailService>());

    private CalriRelOptions Prepare(CalriRelOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Validation runs on the caller's options before anything is forced, so forced values
        // cannot hide an invalid configuration.
        CalriRelOptionsValidator.ValidateAndThrow(options, false);

        // El valor del registro, si lo hay, va por delante de la configuración recibida. Es la
        // salvaguarda ante rutas de envío que la aplicación no contempla: con ForceTestMode no se
        // entrega nada aunque alguien llame a la librería sin opciones de prueba, y con
        // ForceRedirectAllTo todo el correo termina en una bandeja conocida.
        if (!_factoryOptions.ForceTestMode && string.IsNullOrWhiteSpace(_factoryOptions.ForceRedirectAllTo))
        {
            // With nothing forced, the caller's own instance is used as it is, without a copy.
            return options;
        }

        // The options are cloned before overriding them so the caller's object is never changed
        // and can be reused without the forced values leaking into it.
        CalriRelOptions effective = options.Clone();

        // The warning is logged only when the forced value actually changes something, so options
        // already in test mode produce no warning.
        if (_factoryOptions.ForceTestMode && !effective.TestMode)
        {
            effective.TestMode = true;
            LogTestModeForced(_logger);
        }

        // The comparison ignores case, so an address that differs only in case is not rewritten
        // and produces no warning.
        if (!string.IsNullOrWhiteSpace(_factoryOptions.ForceRedirectAllTo)
            && !string.Equals(effective.RedirectAllTo, _factoryOptions.ForceRedirectAllTo, StringComparison.OrdinalIgnoreCase))
        {
            effective.RedirectAllTo = _factoryOptions.ForceRedirectAllTo;
            LogRedirectForced(_logger, _factoryOptions.ForceRedirectAllTo);
        }

        return effective;
    }

    [LoggerMessage(
        EventId = 1610,
        EventName = "TestModeForced",
        Level = LogLevel.Warning,
        Message = "El registro impone el modo de pruebas: no se entregará ningún correo")]
    private static partial void LogTestModeForced(ILogger logger);

    [LoggerMessage(
        EventId = 1611,
        EventName = "RedirectForced",
        Level = LogLevel.Warning,
        Message = "El registro impone la redirección de todo el correo a {redirectAllTo}")]
    private static partial void LogRedirectForced(ILogger logger, string redirectAllTo);
}
