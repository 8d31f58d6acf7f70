// Sustituto del inicio de sesión de Entra ID, que no se reconstruye: una TokenCredential que entrega siempre el
// mismo testigo, válido una hora, para que el SDK de Graph pueda firmar sus peticiones.
using Azure.Core;

namespace CalriRel.StandIns;

/// <summary>Credencial que entrega un testigo fijo.</summary>
public sealed class StaticTokenCredential(string token) : TokenCredential
{
    /// <inheritdoc />
    public override AccessToken GetToken(TokenRequestContext requestContext, CancellationToken cancellationToken) =>
        new(token, DateTimeOffset.UtcNow.AddHours(1));

    /// <inheritdoc />
    public override ValueTask<AccessToken> GetTokenAsync(TokenRequestContext requestContext, CancellationToken cancellationToken) =>
        ValueTask.FromResult(GetToken(requestContext, cancellationToken));
}
