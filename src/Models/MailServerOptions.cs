namespace CalriRel.Models;

/// <summary>
/// Datos comunes a todo servidor de correo al que se accede con MailKit. Se extraen de <see cref="SmtpOptions"/>,
/// <see cref="ImapOptions"/> y <see cref="Pop3Options"/> para no repetirlos en cada uno.
/// </summary>
public abstract class MailServerOptions
{
    /// <summary>Dirección o nombre del servidor.</summary>
    public string Host { get; set; } = string.Empty;

    /// <summary>Puerto.</summary>
    public int Port { get; set; }

    /// <summary>Cifrado de la conexión.</summary>
    public EmailSecurity Security { get; set; }

    /// <summary>Usuario.</summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>Contraseña.</summary>
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// Si debe ignorar los errores del certificado de servidor: autofirmado, de otro nombre o caducado.
    ///
    /// Desactivado por defecto.
    /// </summary>
    public bool AcceptAllCertificates { get; set; }

    /// <summary>Si hay datos para usar este apartado.</summary>
    public bool IsConfigured() => !string.IsNullOrWhiteSpace(Host);

    /// <summary>Vuelca estos datos en otro apartado, dejando intactos los que solo existen en uno concreto.</summary>
    protected void CopyTo(MailServerOptions target)
    {
        // Only the fields common to every server are copied; fields specific to one kind, such as
        // EnvelopeFrom, are set by each Clone.
        ArgumentNullException.ThrowIfNull(target);

        target.Host = Host;
        target.Port = Port;
        target.Security = Security;
        target.Username = Username;
        target.Password = Password;
        // The certificate bypass travels with the copy, so a clone never turns validation back on
        // by itself.
        target.AcceptAllCertificates = AcceptAllCertificates;
    }
}

/// <summary>
/// Configuración del servidor SMTP.
/// </summary>
public sealed class SmtpOptions : MailServerOptions
{
    /// <summary>Valores habituales: el puerto de sumisión con STARTTLS.</summary>
    public SmtpOptions()
    {
        // These defaults apply before binding, so a configuration that omits Port or Security
        // keeps 587 with STARTTLS.
        Port = 587;
        Security = EmailSecurity.StartTls;
    }

    /// <summary>
    /// Dirección de envío que se declara al servidor en el <c>MAIL FROM</c>. Sirve para los casos en que el
    /// servidor exige una concreta.
    /// </summary>
    public string? EnvelopeFrom { get; set; }

    /// <summary>Duplica el apartado.</summary>
    public SmtpOptions Clone()
    {
        // EnvelopeFrom is set before CopyTo, and the two never touch the same fields, so their
        // order does not matter.
        var copy = new SmtpOptions { EnvelopeFrom = EnvelopeFrom };
        CopyTo(copy);
        return copy;
    }
}

/// <summary>
/// Configuración del servidor IMAP.
/// </summary>
public sealed class ImapOptions : MailServerOptions
{
    /// <summary>Valores habituales: IMAP sobre TLS.</summary>
    public ImapOptions()
    {
        // Port 993 is for implicit TLS from the first byte, which is why the security mode is
        // SslOnConnect and not StartTls.
        Port = 993;
        Security = EmailSecurity.SslOnConnect;
    }

    /// <summary>Duplica el apartado.</summary>
    public ImapOptions Clone()
    {
        var copy = new ImapOptions();
        CopyTo(copy);
        return copy;
    }
}

/// <summary>Configuración del servidor POP3.</summary>
public sealed class Pop3Options : MailServerOptions
{
    /// <summary>Valores más habituales: POP3 sobre TLS.</summary>
    public Pop3Options()
    {
        // Port 995 is POP3 over implicit TLS, which likewise pairs with SslOnConnect.
        Port = 995;
        Security = EmailSecurity.SslOnConnect;
    }

    /// <summary>Duplica el apartado.</summary>
    public Pop3Options Clone()
    {
        var copy = new Pop3Options();
        CopyTo(copy);
        return copy;
    }
}
