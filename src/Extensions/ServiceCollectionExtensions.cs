using Azure.Core;
using CalriRel.Interfaces;
using CalriRel.Models;
using CalriRel.Services;
using CalriRel.Services.Gmail;
using CalriRel.Services.Microsoft365;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Gmail.v1;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Microsoft.Graph;
using GraphClientFactory = CalriRel.Services.Microsoft365.GraphClientFactory;
using Smtp = CalriRel.Services.Smtp;

namespace CalriRel.Extensions;

/// <summary>Dependency-injection registration for CalriRel.</summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers CalriRel from the provider named in the bound <see cref="CalriRelOptions"/>.
    /// Set Provider=Gmail|Microsoft365|Smtp to control which service is returned as
    /// IEmailSender / IEmailReader / IEmailService.
    /// </summary>
    public static IServiceCollection AddCalriRel(this IServiceCollection services,
        IConfigurationSection configurationSection)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configurationSection);

        // Binds for runtime resolution. The provider is also read eagerly below because the
        // registrations must be chosen before the container exists.
        services.AddOptions<CalriRelOptions>().Bind(configurationSection);

        // This local copy is used only to pick the provider and reader. Later changes to
        // configuration do not change which services get registered.
        CalriRelOptions options = new();
        configurationSection.Bind(options);
        return AddCore(services, options.Provider, options.Reader);
    }

    /// <summary>
    /// Registers CalriRel with the provider chosen by the callback. Set
    /// Provider=Gmail|Microsoft365|Smtp to choose which provider is active.
    /// </summary>
    public static IServiceCollection AddCalriRel(this IServiceCollection services,
        Action<CalriRelOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);

        services.AddOptions<CalriRelOptions>().Configure(configure);
        CalriRelOptions options = new();
        configure(options);
        return AddCore(services, options.Provider, options.Reader);
    }

    /// <summary>Registers CalriRel forced to use only SMTP/IMAP.</summary>
    public static IServiceCollection AddCalriRelSmtp(this IServiceCollection services,
        Action<CalriRelOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);
        return services.AddCalriRel(options =>
        {
            // The provider is set before the callback so the callback sees it. It is set again
            // afterwards so the callback cannot switch to another provider.
            options.Provider = EmailProvider.Smtp;
            configure(options);
            options.Provider = EmailProvider.Smtp;
        });
    }

    /// <summary>
    /// Registers CalriRel forced to use only Gmail. The Gmail client is derived from the
    /// bound options' Gmail section; supply a prebuilt credential with
    /// <see cref="AddCalriRelGmail(IServiceCollection, GoogleCredential, Action{CalriRelOptions})"/>.
    /// </summary>
    public static IServiceCollection AddCalriRelGmail(this IServiceCollection services,
        Action<CalriRelOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);
        return services.AddCalriRel(options =>
        {
            options.Provider = EmailProvider.Gmail;
            configure(options);
            options.Provider = EmailProvider.Gmail;
        });
    }

    /// <summary>
    /// Registers CalriRel forced to use only Gmail with a supplied credential. Register your
    /// own <see cref="GmailService"/> singleton before calling this to take full control.
    /// </summary>
    public static IServiceCollection AddCalriRelGmail(this IServiceCollection services,
        GoogleCredential credential, Action<CalriRelOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(credential);

        // Registering the client first makes HasCustomCredential find it inside AddCore. That
        // makes the validator relax credential checks and makes AddGmail's TryAddSingleton keep
        // this client. Calling AddCalriRelGmail before this line would lose both effects.
        services.AddSingleton(provider =>
        {
            // Options are read when the client is first resolved, so they include the configure
            // callback registered afterwards.
            CalriRelOptions options = provider.GetRequiredService<IOptions<CalriRelOptions>>().Value;
            return GmailServiceFactory.Create(credential, options.Gmail);
        });

        return services.AddCalriRelGmail(configure);
    }

    /// <summary>
    /// Registers CalriRel forced to use only Microsoft 365. The client is derived from the
    /// bound options' Microsoft365 section; supply a credential with
    /// <see cref="AddCalriRelMicrosoft365(IServiceCollection, TokenCredential, Action{CalriRelOptions})"/>.
    /// </summary>
    public static IServiceCollection AddCalriRelMicrosoft365(this IServiceCollection services,
        Action<CalriRelOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(configure);
        return services.AddCalriRel(options =>
        {
            options.Provider = EmailProvider.Microsoft365;
            configure(options);
            options.Provider = EmailProvider.Microsoft365;
        });
    }

    /// <summary>
    /// Registers CalriRel forced to use only Microsoft 365 with a supplied Azure credential.
    /// Register your own <see cref="GraphServiceClient"/> singleton before calling this to
    /// take full control.
    /// </summary>
    public static IServiceCollection AddCalriRelMicrosoft365(this IServiceCollection services,
        TokenCredential credential, Action<CalriRelOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(credential);

        // Same ordering rule as the Gmail overload: the client must be registered before
        // AddCalriRelMicrosoft365 runs.
        services.AddSingleton(provider =>
        {
            CalriRelOptions options = provider.GetRequiredService<IOptions<CalriRelOptions>>().Value;
            return GraphClientFactory.Create(credential, options.Microsoft365);
        });

        return services.AddCalriRelMicrosoft365(configure);
    }

    /// <summary>
    /// Registers the multi-provider factory, the client cache and the MailKit client factories.
    /// </summary>
    public static IServiceCollection AddCalriRelFactory(this IServiceCollection services,
        Action<CalriRelFactoryOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        CalriRelFactoryOptions factoryOptions = new();
        configure?.Invoke(factoryOptions);

        // TryAdd means the first call's factory options win. A later call still runs its callback,
        // but on an instance that is never registered.
        services.TryAddSingleton(factoryOptions);
        AddMailKitFactories(services);

        services.TryAddSingleton(provider => new EmailClientCache(
            provider.GetRequiredService<CalriRelFactoryOptions>(),
            provider.GetService<Microsoft.Extensions.Logging.ILogger<EmailClientCache>>()));

        services.TryAddSingleton<IEmailServiceFactory>(provider => new EmailServiceFactory(
            provider.GetRequiredService<EmailClientCache>(),
            provider.GetRequiredService<CalriRelFactoryOptions>(),
            provider.GetRequiredService<Smtp.ISmtpClientFactory>(),
            provider.GetRequiredService<Smtp.IImapClientFactory>(),
            provider.GetRequiredService<Smtp.IPop3ClientFactory>(),
            provider.GetService<Microsoft.Extensions.Logging.ILoggerFactory>()));

        return services;
    }

    private static IServiceCollection AddCore(IServiceCollection services, EmailProvider provider,
        EmailReaderKind reader)
    {
        // Only registrations made before this call are seen. A client added afterwards is not
        // treated as a custom credential.
        bool customCredential = provider switch
        {
            EmailProvider.Gmail => HasCustomCredential(services, typeof(GmailService)),
            EmailProvider.Microsoft365 => HasCustomCredential(services, typeof(GraphServiceClient)),
            _ => false
        };

        // AddSingleton, not TryAdd, so every AddCalriRel call adds another validator and all of
        // them run.
        services.AddSingleton<IValidateOptions<CalriRelOptions>>(
            new CalriRelOptionsValidation(customCredential));
        // Invalid options fail at host start instead of on first use.
        services.AddOptions<CalriRelOptions>().ValidateOnStart();
        // Lets services take CalriRelOptions directly. It is the validated IOptions value,
        // resolved once.
        services.TryAddSingleton(serviceProvider =>
            serviceProvider.GetRequiredService<IOptions<CalriRelOptions>>().Value);

        services.AddCalriRelFactory();

        switch (provider)
        {
            case EmailProvider.Gmail:
                AddGmail(services);
                break;
            case EmailProvider.Microsoft365:
                AddMicrosoft365(services);
                break;
            // Any provider other than Gmail or Microsoft365 falls back to SMTP.
            default:
                AddSmtp(services, reader);
                break;
        }

        return services;
    }

    private static void AddMailKitFactories(IServiceCollection services)
    {
        // One MailKitClientFactory instance serves all three client factory interfaces.
        services.TryAddSingleton<Smtp.MailKitClientFactory>();
        services.TryAddSingleton<Smtp.ISmtpClientFactory>(provider =>
            provider.GetRequiredService<Smtp.MailKitClientFactory>());
        services.TryAddSingleton<Smtp.IImapClientFactory>(provider =>
            provider.GetRequiredService<Smtp.MailKitClientFactory>());
        services.TryAddSingleton<Smtp.IPop3ClientFactory>(provider =>
            provider.GetRequiredService<Smtp.MailKitClientFactory>());
    }

    private static void AddSmtp(IServiceCollection services, EmailReaderKind reader)
    {
        // TryAdd keeps repeated calls from adding duplicate registrations.
        AddMailKitFactories(services);
        services.TryAddSingleton<IEmailSender, Smtp.SmtpEmailSender>();
        switch (reader)
        {
            case EmailReaderKind.Imap:
                services.TryAddSingleton<IEmailReader, Smtp.ImapEmailReader>();
                break;
            case EmailReaderKind.Pop3:
                services.TryAddSingleton<IEmailReader, Smtp.Pop3EmailReader>();
                break;
            default:
                // EmailReaderKind.None, or any unknown value, still registers a reader, so
                // IEmailService can always be built.
                services.TryAddSingleton<IEmailReader>(_ =>
                    new UnsupportedEmailReader(EmailProvider.Smtp));
                break;
        }
        services.TryAddSingleton<IEmailService>(provider => new CompositeEmailService(
            provider.GetRequiredService<IEmailSender>(),
            provider.GetRequiredService<IEmailReader>()));
    }

    private static void AddGmail(IServiceCollection services)
    {
        // TryAdd lets a GmailService registered earlier by the caller take precedence over this
        // one built from options.
        services.TryAddSingleton(provider =>
        {
            CalriRelOptions options = provider.GetRequiredService<IOptions<CalriRelOptions>>().Value;
            return GmailServiceFactory.Create(options.Gmail);
        });
        // The three interfaces resolve to the same singleton instance.
        services.TryAddSingleton<GmailEmailService>();
        services.TryAddSingleton<IEmailService>(provider => provider.GetRequiredService<GmailEmailService>());
        services.TryAddSingleton<IEmailSender>(provider => provider.GetRequiredService<GmailEmailService>());
        services.TryAddSingleton<IEmailReader>(provider => provider.GetRequiredService<GmailEmailService>());
    }

    private static void AddMicrosoft365(IServiceCollection services)
    {
        // TryAdd lets a GraphServiceClient registered earlier by the caller take precedence.
        services.TryAddSingleton(provider =>
        {
            CalriRelOptions options = provider.GetRequiredService<IOptions<CalriRelOptions>>().Value;
            return GraphClientFactory.Create(options.Microsoft365);
        });
        // The three interfaces resolve to the same singleton instance.
        services.TryAddSingleton<Microsoft365EmailService>();
        services.TryAddSingleton<IEmailService>(provider => provider.GetRequiredService<Microsoft365EmailService>());
        services.TryAddSingleton<IEmailSender>(provider => provider.GetRequiredService<Microsoft365EmailService>());
        services.TryAddSingleton<IEmailReader>(provider => provider.GetRequiredService<Microsoft365EmailService>());
    }

    private static bool HasCustomCredential(IServiceCollection services, Type clientType)
    {
        // Any registration of the type counts, whatever its lifetime or factory.
        return services.Any(descriptor => descriptor.ServiceType == clientType);
    }
}

internal sealed class CalriRelOptionsValidation : IValidateOptions<CalriRelOptions>
{
    private readonly bool _credentialProvidedExternally;

    public CalriRelOptionsValidation(bool credentialProvidedExternally)
    {
        _credentialProvidedExternally = credentialProvidedExternally;
    }

    public ValidateOptionsResult Validate(string? name, CalriRelOptions options)
    {
        IReadOnlyList<string> failures = CalriRelOptionsValidator.Validate(
            options, _credentialProvidedExternally);

        // An empty failure list is the only success case.
        return failures.Count == 0
            ? ValidateOptionsResult.Success
            : ValidateOptionsResult.Fail(failures);
    }
}
