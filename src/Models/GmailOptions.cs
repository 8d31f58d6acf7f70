namespace CalriRel.Models;

/// <summary>
/// Configuración de Gmail vía API con cuenta de servicio (delegación de dominio en Google Workspace).
/// </summary>
public sealed class GmailOptions
{
    /// <summary>
    /// Ruta al fichero JSON de la cuenta de servicio de Google.
    /// Alternativa a <see cref="ServiceAccountJson"/>.
    /// </summary>
    public string? ServiceAccountJsonPath { get; set; }

    /// <summary>
    /// Contenido JSON de la cuenta de servicio. Útil para cargar desde una variable de entorno
    /// o un secreto sin pasar por disco. Si se indica, tiene prioridad sobre <see cref="ServiceAccountJsonPath"/>.
    /// </summary>
    public string? ServiceAccountJson { get; set; }

    /// <summary>
    /// Cuenta del buzón que se impersona con delegación de dominio.
    /// La API de Gmail no tiene "el buzón por defecto de la aplicación".
    /// </summary>
    public string ImpersonatedUser { get; set; } = string.Empty;

    /// <summary>
    /// Nombre de la aplicación enviado a Google (User-Agent).
    /// Por defecto el nombre de la biblioteca.
    /// </summary>
    public string ApplicationName { get; set; } = "CalriRel";

    /// <summary>
    /// Si la cuenta de servicio puede borrar mensajes de forma permanente. Activarlo pide el ámbito del buzón completo.
    /// </summary>
    public bool AllowPermanentDelete { get; set; }

    /// <summary>Si hay datos para la conexión.</summary>
    public bool IsConfigured() =>
        !string.IsNullOrWhiteSpace(ImpersonatedUser)
        && (!string.IsNullOrWhiteSpace(ServiceAccountJsonPath) || !string.IsNullOrWhiteSpace(ServiceAccountJson));

    /// <summary>Duplica el apartado.</summary>
    public GmailOptions Clone() => new()
    {
        ServiceAccountJsonPath = ServiceAccountJsonPath,
        ServiceAccountJson = ServiceAccountJson,
        ImpersonatedUser = ImpersonatedUser,
        ApplicationName = ApplicationName,
        AllowPermanentDelete = AllowPermanentDelete
    };
}
