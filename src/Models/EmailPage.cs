namespace CalriRel.Models;

/// <summary>
/// Una página de resultados con el testigo para pedir la siguiente.
/// </summary>
public sealed class EmailPage<T>
{
    /// <summary>
    /// items is stored as given, not copied.
    /// </summary>
    public EmailPage(IReadOnlyList<T> items, string? nextPageToken = null)
    {
        Items = items;
        NextPageToken = nextPageToken;
    }

    public IReadOnlyList<T> Items { get; }

    /// <summary>Testigo para la página siguiente, o null si no queda nada.</summary>
    public string? NextPageToken { get; }

    /// <summary>Si hay más por delante.</summary>
    public bool HasMore => !string.IsNullOrEmpty(NextPageToken);
}

/// <summary>Acceso a la página vacía.</summary>
public static class EmailPage
{
    /// <summary>Página vacía y sin nada detrás.</summary>
    public static EmailPage<T> Empty<T>() => new([]);
}
