using CalriRel.Models;

namespace CalriRel.Interfaces;

/// <summary>
/// Creates CalriRel email services at runtime from explicit options.
/// </summary>
public interface IEmailServiceFactory
{
    /// <summary>Creates a sender for the provider/transport described by the options.</summary>
    IEmailSender CreateSender(CalriRelOptions options);

    /// <summary>Creates a reader for the provider/transport described by the options.</summary>
    IEmailReader CreateReader(CalriRelOptions options);

    /// <summary>Creates a service combining the sender and reader for the options.</summary>
    IEmailService Create(CalriRelOptions options);

    /// <summary>Validates the options and returns any problems; empty when valid.</summary>
    IReadOnlyList<string> Validate(CalriRelOptions options);
}
