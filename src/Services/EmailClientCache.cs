using System.Security.Cryptography;
using System.Text;
using CalriRel.Models;
using Google.Apis.Gmail.v1;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Graph;

namespace CalriRel.Services;

/// <summary>
/// Caché de clientes de Google y Microsoft.
/// </summary>
/// <remarks>
/// Crear un <see cref="GmailService"/> o un <see cref="GraphServiceClient"/> es costoso, así que
/// no se hace en cada operación: la memoria caché guarda cada cliente con una clave derivada
/// (hash SHA-256) de la configuración y la caducidad deslizante de
/// <see cref="CalriRelFactoryOptions.ClientIdleTimeout"/>.
/// Los secretos de la configuración no aparecen en los mensajes de log: solo se registra el tipo de cliente.
/// </remarks>
public sealed partial class EmailClientCache : IDisposable
{
    /// <summary>
    /// Each entry takes size 1, so SizeLimit counts clients directly; once it is full, new clients
    /// are still returned but may fail to be stored and get rebuilt on the next call.
    /// </summary>
    private readonly MemoryCache _cache;
    private readonly CalriRelFactoryOptions _options;
    private readonly ILogger _logger;
    /// <summary>
    /// Dispose is guarded by this flag so a second call is harmless, and GetOrCreate refuses to
    /// work once it is set.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Crea una caché.
    /// </summary>
    /// <param name="options">Opciones globales de la librería. Defecto las de fábrica.</param>
    /// <param name="logger">Registrador. Defecto nulo.</param>
    public EmailClientCache(CalriRelFactoryOptions? options = null, ILogger<EmailClientCache>? logger = null)
    {
        // With a null options argument, the factory defaults decide the idle timeout and the
        // client limit.
        _options = options ?? new CalriRelFactoryOptions();
        _logger = logger ?? NullLogger<EmailClientCache>.Instance;
        _cache = new MemoryCache(new MemoryCacheOptions
        {
            // Un único cliente por proveedor, identidad y servicio es habitual; el límite evita
            // que configuraciones que varían sin fin (usuarios distintos, secretos rotados) acaben
            // dejando clientes vivos indefinidamente.
            SizeLimit = Math.Max(1, _options.MaxCachedClients)
        });
    }

    /// <summary>
    /// Obtiene el cliente de Gmail para una configuración, reutilizándolo si procede.
    /// </summary>
    /// <param name="options">Opciones de Gmail.</param>
    /// <returns>Cliente de Gmail compartido: no se dispone ni se apaga a mitad de una operación.</returns>
    public GmailService GetGmailClient(GmailOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Every option that changes how the client is built goes into the key, so changing any one
        // of them, secrets included, produces a separate client instead of reusing a stale one.
        string key = BuildKey(
            "gmail",
            options.ServiceAccountJsonPath,
            options.ServiceAccountJson,
            options.ImpersonatedUser,
            options.ApplicationName,
            options.AllowPermanentDelete.ToString(System.Globalization.CultureInfo.InvariantCulture));

        return GetOrCreate(
            key,
            () => Gmail.GmailServiceFactory.Create(options),
            "Gmail");
    }

    /// <summary>
    /// Obtiene el cliente de Microsoft Graph para una configuración, reutilizándolo si procede.
    /// </summary>
    /// <param name="options">Opciones de Microsoft 365.</param>
    /// <returns>Cliente de Graph compartido.</returns>
    public GraphServiceClient GetGraphClient(Microsoft365Options options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Changing the secret or the base URL gives a new key, so the old client stays until it
        // expires or is evicted.
        string key = BuildKey(
            "graph",
            options.TenantId,
            options.ClientId,
            options.ClientSecret,
            options.BaseUrl);

        return GetOrCreate(
            key,
            () => Microsoft365.GraphClientFactory.Create(options),
            "Microsoft Graph");
    }

    /// <summary>
    /// Libera la caché y todos los clientes que aún retiene.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // MemoryCache.Dispose fires no eviction callbacks, so every entry is evicted first and
        // OnEvicted releases its client.
        _cache.Compact(1.0);
        _cache.Dispose();
    }

    private T GetOrCreate<T>(string key, Func<T> create, string description)
        where T : IDisposable
    {
        // Nothing is created or cached after Dispose, because new entries could never be released
        // once the cache has been disposed.
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The lookup and the creation are not atomic: two concurrent callers can each build a
        // client, and the later write replaces the earlier one, whose eviction callback then
        // disposes it.
        if (_cache.TryGetValue(key.AsSpan(), out object? cached) && cached is T existing)
        {
            return existing;
        }

        // The client is created before the entry, so if create throws, nothing is stored and the
        // next call tries again.
        T client = create();

        using ICacheEntry entry = _cache.CreateEntry(key);
        // Size must be set whenever SizeLimit is set, or MemoryCache throws when the entry is
        // committed.
        entry.Size = 1;
        entry.SlidingExpiration = _options.ClientIdleTimeout;
        entry.Value = client;
        // The entry is committed to the cache when the using block disposes it at the end of the
        // method, which is why every property is set before returning.
        entry.RegisterPostEvictionCallback(OnEvicted, state: description);

        LogClientCreated(_logger, description);

        return client;
    }

    private void OnEvicted(object key, object? value, EvictionReason reason, object? state)
    {
        if (value is not IDisposable client)
        {
            return;
        }

        // state carries only the description given at creation, so the log shows the client type
        // and never the key or the configuration behind it.
        LogClientEvicted(_logger, state as string ?? "desconocido", reason.ToString());

        // No se dispone de inmediato: una operación ya en vuelo lo puede seguir usando. Se actúa
        // pasado un periodo de gracia del orden de la duración máxima de una petición interactiva.
        _ = Task.Delay(DisposeGracePeriod).ContinueWith(
            static (_, disposable) => ((IDisposable)disposable!).Dispose(),
            client,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// The values are hashed, so the key that stays in memory and shows up in diagnostics does not
    /// contain secrets in plain text. Null parts become empty, so null and an empty value give the
    /// same key.
    /// </summary>
    private static string BuildKey(string prefix, params string[] parts)
    {
        // Separador de control: no puede aparecer en ninguno de los valores de opciones.
        string joined = string.Join('\u001F', parts.Select(static part => part ?? string.Empty));
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(joined));
        // The prefix keeps Gmail and Graph keys apart even if their values happened to match.
        return prefix + ':' + Convert.ToHexStringLower(hash);
    }

    /// <summary>
    /// One minute of grace: a request that runs longer than this after eviction may find its client
    /// already disposed.
    /// </summary>
    private static readonly TimeSpan DisposeGracePeriod = TimeSpan.FromMinutes(1);

    [LoggerMessage(
        EventId = 1600,
        EventName = "EmailClientCreated",
        Level = LogLevel.Debug,
        Message = "Creado un cliente de {description} para una configuración nueva")]
    private static partial void LogClientCreated(ILogger logger, string description);

    [LoggerMessage(
        EventId = 1601,
        EventName = "EmailClientEvicted",
        Level = LogLevel.Debug,
        Message = "Retirado de la caché un cliente de {description} por {reason}")]
    private static partial void LogClientEvicted(ILogger logger, string description, string reason);
}
