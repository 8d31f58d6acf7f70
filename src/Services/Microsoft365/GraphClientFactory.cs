using Azure.Core;
using Azure.Identity;
using CalriRel.Models;
using Microsoft.Graph;

namespace CalriRel.Services.Microsoft365;

/// <summary>
/// Construye el <see cref="GraphServiceClient"/> que usa
/// <see cref="Microsoft365EmailService"/>.
/// </summary>
public static class GraphClientFactory
{
    /// <summary>
    /// Ámbito con el que se solicitan los permisos «de aplicación» ya
    /// consentidos en el tenant (<c>Mail.Send</c>/<c>Mail.Read</c>). La
    /// credencial de cliente de servicio no admite los ámbitos delegados de
    /// Graph.
    /// </summary>
    public static string[] DefaultScopes { get; } =
        ["https://graph.microsoft.com/.default"];

    /// <summary>
    /// Crea un <see cref="GraphServiceClient"/> con una
    /// <see cref="ClientSecretCredential"/> a partir de secreto de cliente.
    /// </summary>
    public static GraphServiceClient Create(Microsoft365Options options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Tenant and client are checked first, so the error names the basic registration settings
        // before the secret.
        if (string.IsNullOrWhiteSpace(options.TenantId)
            || string.IsNullOrWhiteSpace(options.ClientId))
        {
            throw new EmailConfigurationException(
                "Indica CalriRel:Microsoft365:TenantId y ClientId de la aplicación registrada en Entra ID.",
                EmailProvider.Microsoft365);
        }

        // Only this overload needs a secret. The overload taking a TokenCredential covers
        // certificate or managed-identity setups.
        if (string.IsNullOrWhiteSpace(options.ClientSecret))
        {
            throw new EmailConfigurationException(
                "Indica CalriRel:Microsoft365:ClientSecret o registra tu propio TokenCredential con AddCalriRelMicrosoft365, que permite usar certificado o identidad administrada.",
                EmailProvider.Microsoft365);
        }

        var credential = new ClientSecretCredential(
            options.TenantId, options.ClientId, options.ClientSecret);

        // Both overloads end in the same construction, so scopes and base URL are applied the same
        // way whichever credential is used.
        return Create(credential, options);
    }

    /// <summary>
    /// Crea un <see cref="GraphServiceClient"/> con la credencial indicada,
    /// útil cuando se prefiere certificado o identidad administrada.
    /// </summary>
    public static GraphServiceClient Create(
        TokenCredential credential,
        Microsoft365Options options)
    {
        ArgumentNullException.ThrowIfNull(credential);
        ArgumentNullException.ThrowIfNull(options);

        // The ".default" scope is always requested, so the granted permissions are whatever
        // application permissions the tenant has consented.
        return new GraphServiceClient(
            credential,
            DefaultScopes,
            options.BaseUrl);
    }
}
