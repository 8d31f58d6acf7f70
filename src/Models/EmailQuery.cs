namespace CalriRel.Models;

/// <summary>
/// Filtros de búsqueda sobre el buzón, agrupados en un objeto y no en una decena de parámetros.
/// </summary>
public sealed class EmailQuery
{
    /// <summary>Tope por página.</summary>
    public const int MaximumPageSize = 100;

    /// <summary>
    /// The backing field starts at 25, which is within the 1 to MaximumPageSize range the setter
    /// enforces.
    /// </summary>
    private int _pageSize = 25;

    /// <summary>Carpeta en la que buscar, por su identificador.</summary>
    public string? FolderId { get; set; }

    /// <summary>Carpeta en la que buscar, si es una de las del sistema y no se conoce su identificador.</summary>
    public WellKnownFolder Folder { get; set; }

    /// <summary>Solo mensajes sin leer.</summary>
    public bool UnreadOnly { get; set; }

    /// <summary>Solo mensajes con adjuntos.</summary>
    public bool WithAttachmentsOnly { get; set; }

    /// <summary>Remitente.</summary>
    public string? From { get; set; }

    /// <summary>Destinatario.</summary>
    public string? To { get; set; }

    /// <summary>Texto del asunto (búsqueda por ocurrencia).</summary>
    public string? SubjectContains { get; set; }

    /// <summary>Texto del cuerpo (búsqueda por ocurrencia).</summary>
    public string? BodyContains { get; set; }

    /// <summary>Solo mensajes recibidos a partir de esta fecha.</summary>
    public DateTimeOffset? Since { get; set; }

    /// <summary>Solo mensajes recibidos antes de esta fecha.</summary>
    public DateTimeOffset? Before { get; set; }

    /// <summary>Tamaño de página pedido al proveedor. Acotado entre 1 y <see cref="MaximumPageSize"/> al asignarlo.</summary>
    public int PageSize
    {
        get => _pageSize;
        // Out-of-range values are corrected, not rejected: 0 becomes 1 and 500 becomes 100.
        set => _pageSize = Math.Clamp(value, 1, MaximumPageSize);
    }

    /// <summary>Orden de la búsqueda. Por defecto el más reciente primero.</summary>
    public bool NewestFirst { get; set; } = true;

    /// <summary>
    /// Testigo de continuación, el que devolvió la página anterior. Permite paginar sin que el llamador
    /// tenga que conocer el mecanismo de cada proveedor.
    /// </summary>
    public string? PageToken { get; set; }
}
