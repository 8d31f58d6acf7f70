namespace CalriRel.Models;

/// <summary>
/// Carpeta de un buzón, con los contadores de mensajes que hayan podido calcularse.
/// </summary>
public sealed class EmailFolder
{
    /// <summary>Identificador de la carpeta. Cadena opaca que depende del proveedor.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>Nombre visible de la carpeta.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Ruta de la carpeta. Null si no se conoce.</summary>
    public string? Path { get; set; }

    /// <summary>La carpeta del sistema que corresponde, si es una de ellas. Null si es una carpeta creada por el usuario.</summary>
    public WellKnownFolder? WellKnown { get; set; }

    /// <summary>Total de mensajes. -1 si el proveedor no lo conoce.</summary>
    public int TotalCount { get; set; } = -1;

    /// <summary>Mensajes sin leer. -1 si el proveedor no lo conoce.</summary>
    public int UnreadCount { get; set; } = -1;
}
