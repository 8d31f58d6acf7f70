using Google.Apis.Auth.OAuth2;
using CalriRel.Models;

using GmailService = Google.Apis.Gmail.v1.GmailService;

namespace CalriRel.Services.Gmail;

/// <summary>
/// Construye el <see cref="GmailService"/> de Google a partir de la configuración.
/// </summary>
public static class GmailServiceFactory
{
    /// <summary>Crea el servicio usando la configuración indicada.</summary>
    public static GmailService Create(GmailOptions options)
    {
        // Both overloads reject a null options object before reading it, so the caller gets an
        // ArgumentNullException rather than a configuration error.
        ArgumentNullException.ThrowIfNull(options);

        // A service account has no mailbox of its own, so without a user to impersonate the API
        // calls cannot target a mailbox; this fails here, before any credential file is read.
        if (string.IsNullOrWhiteSpace(options.ImpersonatedUser))
        {
            throw new EmailConfigurationException(
                "Indica CalriRel:Gmail:ImpersonatedUser: una cuenta de servicio no tiene buzón propio y necesita suplantar a un usuario de Workspace.",
                EmailProvider.Gmail);
        }

        return Create(CreateCredential(options), options);
    }

    /// <summary>Crea el servicio con una credencial ya resuelta (útil en pruebas o con otro flujo de autorización).</summary>
    public static GmailService Create(GoogleCredential credential, GmailOptions options)
    {
        ArgumentNullException.ThrowIfNull(credential);
        ArgumentNullException.ThrowIfNull(options);

        return new GmailService(new GmailService.Initializer
        {
            HttpClientInitializer = credential,
            ApplicationName = options.ApplicationName
        });
    }

    /// <summary>Ámbitos OAuth que corresponden a las opciones: modificar el buzón y enviar, o el buzón completo si se permite borrar de forma permanente.</summary>
    public static string[] GetScopes(GmailOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        return options.AllowPermanentDelete
            // El alcance del buzón completo incluye, con creces, el resto; conceder ambos es redundante y más laxo.
            ? [GmailService.Scope.MailGoogleCom]
            : [GmailService.Scope.GmailModify, GmailService.Scope.GmailSend];
    }

    private static GoogleCredential CreateCredential(GmailOptions options)
    {
        GoogleCredential credential;
        try
        {
            // Inline JSON wins over the file path when both are set, so a secret injected through
            // the environment overrides a path left in appsettings.
            credential = !string.IsNullOrWhiteSpace(options.ServiceAccountJson)
                ? CredentialFactory.FromJson(options.ServiceAccountJson, "service_account")
                : LoadFromFile(options);
        }
        catch (Exception ex) when (ex is not EmailConfigurationException)
        {
            // Parse and I/O failures are wrapped as a configuration error, but the path checks in
            // LoadFromFile already throw that type and pass through unwrapped.
            throw new EmailConfigurationException(
                "No se pudo leer la credencial de la cuenta de servicio de Google.", EmailProvider.Gmail, ex);
        }

        // The scope must be set before impersonating: CreateWithUser keeps the scopes of the
        // credential it is called on.
        return credential.CreateScoped(GetScopes(options)).CreateWithUser(options.ImpersonatedUser);
    }

    private static GoogleCredential LoadFromFile(GmailOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.ServiceAccountJsonPath))
        {
            throw new EmailConfigurationException(
                "Indica CalriRel:Gmail:ServiceAccountJsonPath o ServiceAccountJson con la clave de la cuenta de servicio.",
                EmailProvider.Gmail);
        }

        // Checking existence first gives a message that names the missing path instead of a bare
        // file exception wrapped by the caller.
        if (!File.Exists(options.ServiceAccountJsonPath))
            throw new EmailConfigurationException($"No existe el fichero de credenciales '{options.ServiceAccountJsonPath}'.", EmailProvider.Gmail);

        return CredentialFactory.FromFile(options.ServiceAccountJsonPath, "service_account");
    }
}
