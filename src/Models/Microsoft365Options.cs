namespace CalriRel.Models;

/// <summary>
/// Configuración de Microsoft 365 vía API Graph (aplicación registrada en Azure AD, sin SMTP).
/// </summary>
public sealed class Microsoft365Options
{
    /// <summary>Inquilino (tenant id de Azure AD).</summary>
    public string TenantId { get; set; } = string.Empty;

    /// <summary>Identificador de la aplicación registrada en Azure AD.</summary>
    public string ClientId { get; set; } = string.Empty;

    /// <summary>Secreto de cliente de la aplicación, para aplicaciones confidenciales.</summary>
    public string ClientSecret { get; set; } = string.Empty;

    /// <summary>
    /// Usuario, correo electrónico o identificador de objeto del buzón gestionado. Obligatorio — la API de
    /// Graph no dispone de un buzón por defecto para una aplicación.
    /// </summary>
    public string UserId { get; set; } = string.Empty;

    /// <summary>Si se guarda en la carpeta de elementos enviados del propio sendMail.</summary>
    public bool SaveToSentItems { get; set; } = true;

    /// <summary>
    /// Dirección base de la API de Graph, con la versión. Se puede cambiar para apuntar a nubes nacionales.
    /// </summary>
    public string BaseUrl { get; set; } = "https://graph.microsoft.com/v1.0";

    /// <summary>Si hay datos para la conexión.</summary>
    public bool IsConfigured() =>
        !string.IsNullOrWhiteSpace(TenantId)
        && !string.IsNullOrWhiteSpace(ClientId)
        && !string.IsNullOrWhiteSpace(UserId);

    /// <summary>Duplica el apartado.</summary>
    public Microsoft365Options Clone() => new()
    {
        TenantId = TenantId,
        ClientId = ClientId,
        ClientSecret = ClientSecret,
        UserId = UserId,
        SaveToSentItems = SaveToSentItems,
        BaseUrl = BaseUrl
    };
}
