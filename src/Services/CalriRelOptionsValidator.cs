/*
 * Checks a CalriRelOptions instance before it is used and collects every problem as a readable
 * message instead of stopping at the first. Validate runs the checks shared by all providers, then
 * runs exactly one provider branch: Gmail, Microsoft 365, or SMTP for any other provider value,
 * with an optional IMAP or POP3 reader. Every helper only appends to the shared error list, so the
 * messages appear in the order the checks run. ValidateAndThrow wraps Validate and turns a
 * non-empty list into a single EmailConfigurationException.
 */
using System;
using System.Collections.Generic;

using CalriRel.Models;

namespace CalriRel.Services
{
    /// <summary>
    /// Valida <see cref="CalriRelOptions"/> de forma temprana, antes de abrir una sola
    /// conexión. La idea es fallar en el arranque con un mensaje claro que diga qué
    /// campo falta o es incoherente, y no a mitad de un envío.
    /// </summary>
    public static class CalriRelOptionsValidator
    {
        /// <summary>
        /// Tiempo máximo admitido para operaciones de red: diez minutos. Es ya muy
        /// generoso para cualquier servidor real y evita valores absurdos.
        /// </summary>
        public const int MaximumTimeoutSeconds = 600;

        /// <summary>
        /// Devuelve la lista de problemas de configuración. Es vacía cuando las
        /// opciones son utilizables.
        /// </summary>
        /// <param name="options">Opciones a comprobar.</param>
        /// <param name="credentialProvidedExternally">
        /// true si la credencial de Gmail o Microsoft 365 se registrará por separado:
        /// en ese caso no es obligatorio indicar rutas ni secretos.
        /// </param>
        public static IReadOnlyList<string> Validate(CalriRelOptions options, bool credentialProvidedExternally = false)
        {
            // A null options object is a caller error and throws at once, rather than being
            // reported in the list.
            ArgumentNullException.ThrowIfNull(options);

            var errors = new List<string>();
            ValidateCommon(options, errors);

            // Provider values other than Gmail and Microsoft365 fall to the default branch, so
            // they are all validated as SMTP.
            switch (options.Provider)
            {
                case EmailProvider.Gmail:
                    ValidateGmail(options.Gmail, credentialProvidedExternally, errors);
                    break;
                case EmailProvider.Microsoft365:
                    ValidateMicrosoft365(options.Microsoft365, credentialProvidedExternally, errors);
                    break;
                default:
                    ValidateSmtp(options, errors);
                    break;
            }

            // An empty list means the options passed every check.
            return errors;
        }

        /// <summary>
        /// Valida y lanza <see cref="EmailConfigurationException"/> con todos los
        /// problemas si las opciones no son utilizables.
        /// </summary>
        public static void ValidateAndThrow(CalriRelOptions options, bool credentialProvidedExternally = false)
        {
            IReadOnlyList<string> errors = Validate(options, credentialProvidedExternally);
            if (errors.Count == 0)
            {
                return;
            }

            // A single problem is used as the message unchanged. Two or more are joined under a
            // heading, one per line, each prefixed with two spaces and a dash.
            string detail = errors.Count == 1
                ? errors[0]
                : "La configuración de correo no es válida:" + Environment.NewLine
                  + string.Join(Environment.NewLine, errors.Select(error => "  - " + error));

            // The provider is passed with the exception. There is no inner exception because the
            // failure comes from the checks, not from a thrown error.
            throw new EmailConfigurationException(detail, options.Provider, null);
        }

        private static void ValidateCommon(CalriRelOptions options, List<string> errors)
        {
            // Accepts 1 to 600 inclusive: 0 and negative values fail, 600 passes and 601 fails.
            if (options.TimeoutSeconds <= 0 || options.TimeoutSeconds > MaximumTimeoutSeconds)
            {
                errors.Add($"TimeoutSeconds debe estar entre 1 y {MaximumTimeoutSeconds} segundos.");
            }

            if (options.MaxMessageSizeBytes <= 0)
            {
                errors.Add("MaxMessageSizeBytes debe ser mayor que cero.");
            }

            // The default sender is optional. It is checked only when it is set and HasValue
            // reports content, so an absent default adds no error.
            if (options.DefaultFrom is not null && options.DefaultFrom.HasValue()
                && !EmailUtils.IsValidAddress(options.DefaultFrom.Address))
            {
                errors.Add($"DefaultFrom '{options.DefaultFrom.Address}' no es una dirección de correo válida.");
            }

            // Same rule as DefaultFrom: an unset or empty reply-to default is not an error.
            if (options.DefaultReplyTo is not null && options.DefaultReplyTo.HasValue()
                && !EmailUtils.IsValidAddress(options.DefaultReplyTo.Address))
            {
                errors.Add($"DefaultReplyTo '{options.DefaultReplyTo.Address}' no es una dirección de correo válida.");
            }

            // A blank or whitespace RedirectAllTo means redirection is off and is not an error.
            if (!string.IsNullOrWhiteSpace(options.RedirectAllTo)
                && !EmailUtils.IsValidAddress(options.RedirectAllTo))
            {
                errors.Add($"RedirectAllTo '{options.RedirectAllTo}' no es una dirección de correo válida.");
            }
        }

        /// <summary>
        /// The sending host is mandatory. A reader host is required only when Reader selects IMAP
        /// or POP3, and any other reader value adds no checks.
        /// </summary>
        private static void ValidateSmtp(CalriRelOptions options, List<string> errors)
        {
            if (string.IsNullOrWhiteSpace(options.Smtp.Host))
            {
                errors.Add("Smtp:Host es obligatorio para enviar por SMTP.");
            }
            else
            {
                // Port and credential checks run only once a host exists, so a missing host yields
                // one message instead of several.
                ValidateServer(options.Smtp, "Smtp", errors);
            }

            switch (options.Reader)
            {
                case EmailReaderKind.Imap:
                    if (string.IsNullOrWhiteSpace(options.Imap.Host))
                    {
                        errors.Add("Imap:Host es obligatorio con Reader=Imap. Usa Reader=None si no lees correo.");
                    }
                    else
                    {
                        ValidateServer(options.Imap, "Imap", errors);
                    }
                    break;
                case EmailReaderKind.Pop3:
                    if (string.IsNullOrWhiteSpace(options.Pop3.Host))
                    {
                        errors.Add("Pop3:Host es obligatorio con Reader=Pop3. Usa Reader=None si no lees correo.");
                    }
                    else
                    {
                        ValidateServer(options.Pop3, "Pop3", errors);
                    }
                    break;
            }
        }

        /// <summary>
        /// Shared by SMTP, IMAP and POP3. The section is the configuration prefix used in the
        /// messages, such as "Imap:Port".
        /// </summary>
        private static void ValidateServer(MailServerOptions server, string section, List<string> errors)
        {
            // Accepts the valid TCP port range, so 0 and 65536 are both rejected.
            if (server.Port <= 0 || server.Port > 65535)
            {
                errors.Add($"{section}:Port debe estar entre 1 y 65535.");
            }

            // A username needs a password, but a password alone is accepted. The password check
            // uses IsNullOrEmpty, so a whitespace-only password counts as present.
            if (!string.IsNullOrWhiteSpace(server.Username) && string.IsNullOrEmpty(server.Password))
            {
                errors.Add($"{section}:Password es obligatorio cuando se indica {section}:Username.");
            }
        }

        private static void ValidateGmail(GmailOptions gmail, bool credentialProvidedExternally, List<string> errors)
        {
            // The else-if means the missing-user message and the invalid-address message are never
            // both added.
            if (string.IsNullOrWhiteSpace(gmail.ImpersonatedUser))
            {
                errors.Add("Gmail:ImpersonatedUser es obligatorio: la cuenta de servicio necesita suplantar "
                           + "a un buzón de Workspace.");
            }
            else if (!EmailUtils.IsValidAddress(gmail.ImpersonatedUser))
            {
                errors.Add($"Gmail:ImpersonatedUser '{gmail.ImpersonatedUser}' no es una dirección válida.");
            }

            // The key may come from a file path or from inline JSON. When the credential is
            // registered separately, neither is required.
            if (!credentialProvidedExternally
                && string.IsNullOrWhiteSpace(gmail.ServiceAccountJsonPath)
                && string.IsNullOrWhiteSpace(gmail.ServiceAccountJson))
            {
                errors.Add("Indica Gmail:ServiceAccountJsonPath o Gmail:ServiceAccountJson con la clave "
                           + "de la cuenta de servicio.");
            }
        }

        private static void ValidateMicrosoft365(Microsoft365Options microsoft365, bool credentialProvidedExternally, List<string> errors)
        {
            if (string.IsNullOrWhiteSpace(microsoft365.TenantId))
            {
                errors.Add("Microsoft365:TenantId es obligatorio.");
            }

            if (string.IsNullOrWhiteSpace(microsoft365.ClientId))
            {
                errors.Add("Microsoft365:ClientId es obligatorio.");
            }

            if (string.IsNullOrWhiteSpace(microsoft365.UserId))
            {
                errors.Add("Microsoft365:UserId es obligatorio: con permisos de aplicación hay que indicar "
                           + "sobre qué buzón se opera.");
            }

            // The secret is required only when no credential is supplied separately.
            if (!credentialProvidedExternally && string.IsNullOrWhiteSpace(microsoft365.ClientSecret))
            {
                errors.Add("Indica Microsoft365:ClientSecret o registra la credencial con "
                           + "AddCalriRelMicrosoft365(credential, ...).");
            }

            // TryCreate fails for null, relative or malformed values. An absolute URL with any
            // scheme other than https, such as an http address, is also rejected.
            if (!Uri.TryCreate(microsoft365.BaseUrl, UriKind.Absolute, out Uri? baseUrl)
                || baseUrl.Scheme != Uri.UriSchemeHttps)
            {
                errors.Add("Microsoft365:BaseUrl debe ser una URL HTTPS absoluta.");
            }
        }
    }
}
