namespace CalriRel.Models;

/// <summary>
/// Configuración de la biblioteca. Sección <c>CalriRel</c> del <c>appsettings</c>.
/// </summary>
public sealed class CalriRelOptions
{
    /// <summary>Nombre de sección estándar.</summary>
    public const string SectionName = "CalriRel";

    /// <summary>Proveedor de correo que se usará.</summary>
    public EmailProvider Provider { get; set; }

    /// <summary>Proveedor para la lectura.</summary>
    public EmailReaderKind Reader { get; set; }

    /// <summary>Remitente por defecto.</summary>
    public EmailAddress? DefaultFrom { get; set; }

    /// <summary>Destino de respuesta por defecto.</summary>
    public EmailAddress? DefaultReplyTo { get; set; }

    /// <summary>Modo pruebas.</summary>
    public bool TestMode { get; set; }

    /// <summary>Destino al que se desvían todos los mensajes en modo pruebas.</summary>
    public string? RedirectAllTo { get; set; }

    /// <summary>
    /// Duplica la configuración, incluidas las direcciones y los apartados de cada proveedor, para que la copia
    /// pueda modificarse sin afectar a la original.
    /// </summary>
    public CalriRelOptions Clone() => new()
    {
        Provider = Provider,
        Reader = Reader,
        DefaultFrom = DefaultFrom is null ? null : new EmailAddress(DefaultFrom.Address, DefaultFrom.Name),
        DefaultReplyTo = DefaultReplyTo is null ? null : new EmailAddress(DefaultReplyTo.Address, DefaultReplyTo.Name),
        TimeoutSeconds = TimeoutSeconds,
        MaxMessageSizeBytes = MaxMessageSizeBytes,
        GenerateTextAlternative = GenerateTextAlternative,
        TestMode = TestMode,
        RedirectAllTo = RedirectAllTo,
        Smtp = Smtp.Clone(),
        Imap = Imap.Clone(),
        Pop3 = Pop3.Clone(),
        Gmail = Gmail.Clone(),
        Microsoft365 = Microsoft365.Clone()
    };

    /// <summary>
    /// Tiempo máximo de espera de una operación contra el proveedor, en segundos. Por defecto 60.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 60;

    /// <summary>
    /// Tamaño máximo admitido por el mensaje, en bytes. Por defecto 25 MiB.
    /// </summary>
    public long MaxMessageSizeBytes { get; set; } = 26_214_400L;

    /// <summary>
    /// Si se genera la alternativa en texto a partir del HTML.
    ///
    /// Está activa por defecto.
    /// </summary>
    public bool GenerateTextAlternative { get; set; } = true;

    /// <summary>Configuración del servidor SMTP.</summary>
    public SmtpOptions Smtp { get; set; } = new();

    /// <summary>Configuración del servidor IMAP.</summary>
    public ImapOptions Imap { get; set; } = new();

    /// <summary>Configuración del servidor POP3.</summary>
    public Pop3Options Pop3 { get; set; } = new();

    /// <summary>Configuración de Gmail (API).</summary>
    public GmailOptions Gmail { get; set; } = new();

    /// <summary>Configuración de Microsoft 365 (Graph).</summary>
    public Microsoft365Options Microsoft365 { get; set; } = new();
}
