using MimeKit;

namespace CalriRel.Models;

/// <summary>
/// Dirección de correo con nombre para mostrar opcional. Existe como tipo propio, en vez de usar
/// directamente <see cref="MailboxAddress"/>, para que la biblioteca pública no arrastre el tipo de MimeKit.
/// </summary>
public sealed class EmailAddress
{
    public EmailAddress()
    {
    }

    public EmailAddress(string address, string? name = null)
    {
        Address = address;
        Name = name;
    }

    /// <summary>Dirección de correo.</summary>
    public string Address { get; set; } = string.Empty;

    /// <summary>Nombre para mostrar. Null si no se indicó.</summary>
    public string? Name { get; set; }

    /// <summary>Permite escribir <c>.To("alice@example.com")</c> sin más.</summary>
    public static implicit operator EmailAddress(string address) => Parse(address);

    /// <inheritdoc cref="TryParse(string, out EmailAddress)"/>
    /// <exception cref="ArgumentException">La dirección no tiene un formato válido.</exception>
    public static EmailAddress Parse(string address)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(address);

        if (!MailboxAddress.TryParse(address, out var mailbox))
            throw new ArgumentException($"'{address}' no es una dirección de correo válida.", nameof(address));

        // An empty or whitespace display name is stored as null, so ToString and HasValue never
        // see a blank name.
        return new EmailAddress(mailbox.Address, string.IsNullOrWhiteSpace(mailbox.Name) ? null : mailbox.Name);
    }

    /// <summary>Interpreta una cadena como "correo@ejemplo.com" o "Nombre &lt;correo@ejemplo.com&gt;".</summary>
    public static bool TryParse(string? address, out EmailAddress? result)
    {
        result = null;

        if (string.IsNullOrWhiteSpace(address) || !MailboxAddress.TryParse(address, out var mailbox))
            return false;

        // Same normalisation as Parse, so the two entry points give equal results for the same
        // input.
        result = new EmailAddress(mailbox.Address, string.IsNullOrWhiteSpace(mailbox.Name) ? null : mailbox.Name);
        return true;
    }

    /// <summary>Indica si lleva un destino utilizable.</summary>
    public bool HasValue() => !string.IsNullOrWhiteSpace(Address);

    /// <summary>Para volcar el destino en informes y trazas: "Nombre &lt;correo@ejemplo.com&gt;", o solo la dirección si no hay nombre.</summary>
    public override string ToString() => string.IsNullOrWhiteSpace(Name) ? Address : $"{Name} <{Address}>";
}
