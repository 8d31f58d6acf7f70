namespace CalriRel.Models;

/// <summary>
/// Configuración de la fábrica de clientes (sección <c>CalriRelFactory</c>):
/// pruebas y control de memoria.
/// </summary>
public sealed class CalriRelFactoryOptions
{
    /// <summary>Nombre de sección estándar de configuración.</summary>
    public const string SectionName = "CalriRelFactory";

    // ── Pruebas y depuración ─────────────────────────────────────────────────

    /// <summary>
    /// Fuerza el modo pruebas por encima del <c>TestMode</c> del cliente.
    /// </summary>
    public bool ForceTestMode { get; set; }

    /// <summary>
    /// Destino de desvío que sustituye al del cliente.
    /// </summary>
    public string? ForceRedirectAllTo { get; set; }

    // ── Control de memoria ───────────────────────────────────────────────────

    /// <summary>
    /// Límite del caché de clientes. Por defecto 64.
    /// </summary>
    public int MaxCachedClients { get; set; } = 64;

    /// <summary>
    /// Tiempo de inactividad de un cliente en el caché. Por defecto 30 minutos.
    /// </summary>
    public TimeSpan ClientIdleTimeout { get; set; } = TimeSpan.FromMinutes(30);
}
