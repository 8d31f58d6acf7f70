// Sustituto del servidor de correo de Microsoft Graph (v1.0), que esta máquina no alcanza. Una aplicación mínima
// de ASP.NET Core en https://127.0.0.1, en un puerto libre, con un certificado autofirmado que crea al arrancar, y
// buzones en memoria para los usuarios que se le indican. Atiende solo las peticiones que envía
// Microsoft365EmailService con el SDK de Graph, en las formas JSON de Graph, y hace el trabajo de verdad: envía
// entre sus buzones, guarda borradores, recibe adjuntos por sesión de carga en fragmentos, filtra, busca, ordena,
// pagina, marca, mueve y borra. Un mensaje desconocido responde 404, y un usuario que no aloja 403. El inicio de
// sesión de Entra ID no se reconstruye: ver StaticTokenCredential.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CalriRel.StandIns;

/// <summary>Servidor sustituto de la parte de correo de Microsoft Graph.</summary>
public sealed partial class GraphMailStandIn : IAsyncDisposable
{
    /// <summary>Carpetas de cada buzón: nombre conocido de Graph y nombre visible.</summary>
    private static readonly (string WellKnown, string Name)[] Folders =
    [
        ("inbox", "Inbox"), ("sentitems", "Sent Items"), ("drafts", "Drafts"),
        ("deleteditems", "Deleted Items"), ("junkemail", "Junk Email"), ("archive", "Archive")
    ];

    private readonly WebApplication _app;
    private readonly Dictionary<string, List<Item>> _mailboxes;
    private readonly Dictionary<string, Upload> _uploads = [];

    private GraphMailStandIn(WebApplication app, X509Certificate2 certificate, IEnumerable<string> users)
    {
        _app = app;
        Certificate = certificate;
        _mailboxes = users.ToDictionary(user => user, _ => new List<Item>(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Dirección del servidor, sin barra final; la API está bajo <c>/v1.0</c>.</summary>
    public string BaseUrl { get; private set; } = string.Empty;

    /// <summary>Certificado autofirmado para 127.0.0.1 con el que sirve HTTPS.</summary>
    public X509Certificate2 Certificate { get; }

    /// <summary>Arranca el servidor con un buzón vacío para cada usuario indicado.</summary>
    public static async Task<GraphMailStandIn> StartAsync(params string[] users)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(certificate)));
        builder.Services.AddRequestDecompression();
        var standIn = new GraphMailStandIn(builder.Build(), certificate, users);
        standIn.Map();
        await standIn._app.StartAsync().ConfigureAwait(false);
        standIn.BaseUrl = standIn._app.Urls.First();
        return standIn;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync().ConfigureAwait(false);
        Certificate.Dispose();
    }

    private void Map()
    {
        _app.UseRequestDecompression();
        var user = _app.MapGroup("/v1.0/users/{user}");
        // No Authorization header is checked here. Graph answers 401 to a request without a valid
        // token.
        user.MapPost("/sendMail", async (string user, HttpRequest request) =>
        {
            var body = await ReadAsync(request);
            return WithMailbox(user, mailbox =>
            {
                var item = Store(mailbox, body["message"]!.AsObject(), "sentitems");
                Send(mailbox, item, (bool?)body["saveToSentItems"] ?? true);
                return Results.Accepted();
            });
        });
        user.MapPost("/messages", async (string user, HttpRequest request) =>
        {
            var body = await ReadAsync(request);
            return WithMailbox(user, mailbox => Results.Json(Store(mailbox, body, "drafts").Summary(true), statusCode: 201));
        });
        user.MapPost("/messages/{id}/attachments/createUploadSession", async (string user, string id, HttpRequest request) =>
        {
            var body = await ReadAsync(request);
            return WithMessage(user, id, (_, item) =>
            {
                var token = Guid.NewGuid().ToString("N");
                var attachment = body["attachmentItem"]!.AsObject();
                _uploads[token] = new Upload(user, item, attachment, new byte[(long)attachment["size"]!]);
                return Results.Json(new JsonObject
                {
                    ["uploadUrl"] = $"{BaseUrl}/upload/{token}",
                    ["expirationDateTime"] = DateTimeOffset.UtcNow.AddHours(1).ToString("o"),
                    ["nextExpectedRanges"] = new JsonArray("0-")
                });
            });
        });
        _app.MapPut("/upload/{token}", async (string token, HttpRequest request) =>
        {
            var range = ContentRange().Match(request.Headers.ContentRange.ToString());
            var start = int.Parse(range.Groups[1].Value, CultureInfo.InvariantCulture);
            var end = int.Parse(range.Groups[2].Value, CultureInfo.InvariantCulture);
            using var chunk = new MemoryStream();
            await request.Body.CopyToAsync(chunk);
            lock (_mailboxes)
            {
                if (!_uploads.TryGetValue(token, out var upload))
                    return Error(404, "ErrorItemNotFound", "La sesión de carga no existe.");
                chunk.ToArray().CopyTo(upload.Content, start);
                if (end + 1 < upload.Content.Length)
                {
                    return Results.Json(new JsonObject
                    {
                        ["expirationDateTime"] = DateTimeOffset.UtcNow.AddHours(1).ToString("o"),
                        ["nextExpectedRanges"] = new JsonArray($"{end + 1}-")
                    });
                }
                _uploads.Remove(token);
                var attachment = (JsonObject)upload.Attachment.DeepClone();
                attachment["contentBytes"] = Convert.ToBase64String(upload.Content);
                var id = upload.Item.Add(attachment);
                return Results.Created($"{BaseUrl}/v1.0/users/{upload.User}/messages/{upload.Item.Id}/attachments/{id}", null);
            }
        });
        user.MapPost("/messages/{id}/send", (string user, string id) => WithMessage(user, id, (mailbox, item) =>
        {
            Send(mailbox, item, true);
            return Results.Accepted();
        }));
        user.MapGet("/mailFolders", (string user) => WithMailbox(user, mailbox => Results.Json(new JsonObject
        {
            ["value"] = new JsonArray([.. Folders.Select(folder => (JsonNode)new JsonObject
            {
                ["id"] = FolderId(folder.WellKnown),
                ["displayName"] = folder.Name,
                ["totalItemCount"] = mailbox.Count(m => m.Folder == folder.WellKnown),
                ["unreadItemCount"] = mailbox.Count(m => m.Folder == folder.WellKnown && m.Message["isRead"]?.GetValue<bool>() == false)
            })])
        })));
        user.MapGet("/messages", (string user, HttpRequest request) => List(user, null, request.Query));
        user.MapGet("/mailFolders/{folder}/messages", (string user, string folder, HttpRequest request) => List(user, folder, request.Query));
        user.MapGet("/messages/{id}", (string user, string id, HttpRequest request) => WithMessage(user, id, (_, item) =>
        {
            var message = item.Summary(request.Query["$expand"].Count > 0);
            // Como Graph, internetMessageHeaders solo llega si $select lo pide.
            if (!request.Query["$select"].ToString().Contains("internetMessageHeaders", StringComparison.Ordinal))
                message.Remove("internetMessageHeaders");
            return Results.Json(message);
        }));
        user.MapGet("/messages/{id}/attachments/{attachment}", (string user, string id, string attachment) => WithMessage(user, id, (_, item) =>
        {
            var found = item.Attachments.Find(a => (string?)a["id"] == attachment);
            return found is null ? Error(404, "ErrorItemNotFound", "El adjunto no existe.") : Results.Json(found);
        }));
        user.MapPatch("/messages/{id}", async (string user, string id, HttpRequest request) =>
        {
            var body = await ReadAsync(request);
            return WithMessage(user, id, (_, item) =>
            {
                if (body["isRead"] is { } isRead)
                    item.Message["isRead"] = isRead.GetValue<bool>();
                return Results.Json(item.Summary(false));
            });
        });
        user.MapPost("/messages/{id}/move", async (string user, string id, HttpRequest request) =>
        {
            var body = await ReadAsync(request);
            return WithMessage(user, id, (_, item) =>
            {
                // The item keeps its id here. Graph gives a moved message a new id.
                var destination = Folders.FirstOrDefault(f => Is((string?)body["destinationId"], f.WellKnown)).WellKnown;
                if (destination is null)
                    return Error(404, "ErrorItemNotFound", "La carpeta de destino no existe.");
                item.Folder = destination;
                return Results.Json(item.Summary(false), statusCode: 201);
            });
        });
        user.MapDelete("/messages/{id}", (string user, string id) => WithMessage(user, id, (mailbox, item) =>
        {
            mailbox.Remove(item);
            return Results.NoContent();
        }));
    }

    private IResult List(string user, string? folder, IQueryCollection query) => WithMailbox(user, mailbox =>
    {
        IEnumerable<Item> items = mailbox.Where(m => folder is null || Is(folder, m.Folder));
        // Here $search looks only at subject and body and is combined with $filter and $orderby.
        // Graph searches more fields and does not allow $search with $orderby.
        if (query["$search"].ToString().Trim('"') is { Length: > 0 } search)
            items = items.Where(m => Has(m.Message["subject"], search) || Has(m.Message["body"]?["content"], search));
        // Clauses the pattern does not recognise are skipped silently here. Graph rejects an
        // unsupported $filter with 400.
        foreach (Match clause in FilterClause().Matches(query["$filter"].ToString()))
            items = items.Where(m => Matches(m, clause)).ToList();
        items = query["$orderby"].ToString().EndsWith(" asc", StringComparison.Ordinal)
            ? items.OrderBy(m => m.Received)
            : items.OrderByDescending(m => m.Received);
        var skip = int.TryParse(query["$skip"], out var s) ? s : 0;
        var top = int.TryParse(query["$top"], out var t) ? t : 10;
        // This never returns @odata.nextLink, unlike Graph, which links to the next page whenever
        // more items remain.
        return Results.Json(new JsonObject { ["value"] = new JsonArray([.. items.Skip(skip).Take(top).Select(m => (JsonNode)m.Summary(false))]) });
    });

    /// <summary>Las cláusulas de $filter que escribe Microsoft365EmailService.BuildFilter.</summary>
    private static bool Matches(Item item, Match clause)
    {
        var message = item.Summary(false);
        if (clause.Groups["field"].Success)
            return (bool?)message[clause.Groups["field"].Value] == bool.Parse(clause.Groups["flag"].Value);
        if (clause.Groups["op"].Success)
        {
            var date = DateTimeOffset.Parse(clause.Groups["date"].Value, CultureInfo.InvariantCulture);
            return clause.Groups["op"].Value == "ge" ? item.Received >= date : item.Received < date;
        }
        var value = clause.Groups["text"].Value.Replace("''", "'", StringComparison.Ordinal);
        return clause.Groups["path"].Value == "subject"
            ? Has(message["subject"], value)
            : Has(message["from"]?["emailAddress"]?["address"], value);
    }

    private static bool Has(JsonNode? node, string value) =>
        node is not null && node.GetValue<string>().Contains(value, StringComparison.OrdinalIgnoreCase);

    private static bool Is(string? id, string wellKnown) =>
        string.Equals(id, wellKnown, StringComparison.OrdinalIgnoreCase) || id == FolderId(wellKnown);

    private static string FolderId(string wellKnown) => "AQMkFolder-" + wellKnown;

    /// <summary>Lee el cuerpo JSON. Graph no distingue mayúsculas en los nombres: el SDK escribe "Message" o "DestinationId".</summary>
    private static async Task<JsonObject> ReadAsync(HttpRequest request) =>
        (await JsonNode.ParseAsync(request.Body, new JsonNodeOptions { PropertyNameCaseInsensitive = true }).ConfigureAwait(false))!.AsObject();

    /// <summary>Guarda un mensaje nuevo en la carpeta indicada, con sus adjuntos aparte. Como Send, se llama con el
    /// cerrojo de WithMailbox ya tomado.</summary>
    private static Item Store(List<Item> mailbox, JsonObject message, string folder)
    {
        var item = new Item((JsonObject)message.DeepClone(), folder, DateTimeOffset.UtcNow);
        if (item.Message["attachments"] is JsonArray attachments)
        {
            item.Message.Remove("attachments");
            foreach (var attachment in attachments.ToList())
                item.Add((JsonObject)attachment!.DeepClone());
        }
        item.Message["internetMessageId"] ??= $"<{item.Id}@graph.calrirel.test>";
        mailbox.Add(item);
        return item;
    }

    /// <summary>Envía: el mensaje pasa a Elementos enviados (o desaparece) y cada destinatario alojado recibe una copia sin leer.</summary>
    private void Send(List<Item> mailbox, Item item, bool saveToSentItems)
    {
        var recipients = new[] { "toRecipients", "ccRecipients", "bccRecipients" }
            .SelectMany(field => item.Message[field]?.AsArray() ?? [])
            .Select(recipient => (string?)recipient?["emailAddress"]?["address"]);
        foreach (var recipient in recipients.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (recipient is not null && _mailboxes.TryGetValue(recipient, out var target))
            {
                var copy = Store(target, item.Message, "inbox");
                copy.Message["isRead"] = false;
                copy.Attachments.AddRange(item.Attachments.Select(a => (JsonObject)a.DeepClone()));
            }
        }
        item.Folder = "sentitems";
        item.Message["isRead"] = true;
        if (!saveToSentItems)
            mailbox.Remove(item);
    }

    private IResult WithMailbox(string user, Func<List<Item>, IResult> action)
    {
        lock (_mailboxes)
        {
            return _mailboxes.TryGetValue(user, out var mailbox)
                ? action(mailbox)
                : Error(403, "ErrorAccessDenied", "Access is denied. Check credentials and try again.");
        }
    }

    private IResult WithMessage(string user, string id, Func<List<Item>, Item, IResult> action) => WithMailbox(user, mailbox =>
    {
        var item = mailbox.Find(m => m.Id == id);
        return item is null ? Error(404, "ErrorItemNotFound", "The specified object was not found in the store.") : action(mailbox, item);
    });

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, statusCode: status);

    [GeneratedRegex(@"(?<field>isRead|hasAttachments) eq (?<flag>true|false)|receivedDateTime (?<op>ge|lt) (?<date>\S+)|contains\((?<path>subject|from/emailAddress/address), '(?<text>(?:[^']|'')*)'\)")]
    private static partial Regex FilterClause();

    [GeneratedRegex(@"bytes (\d+)-(\d+)/\d+")]
    private static partial Regex ContentRange();

    /// <summary>Un mensaje de un buzón, con sus adjuntos.</summary>
    private sealed class Item
    {
        public Item(JsonObject message, string folder, DateTimeOffset received)
        {
            Message = message;
            Folder = folder;
            Received = received;
            Id = Guid.NewGuid().ToString("N");
            Message["id"] = Id;
            // Each message gets its own conversation here. Graph gives replies the conversationId
            // of their thread.
            Message["conversationId"] = "conv-" + Id;
            Message["isRead"] ??= true;
        }

        public string Id { get; }
        public JsonObject Message { get; }
        public string Folder { get; set; }
        public DateTimeOffset Received { get; }
        public List<JsonObject> Attachments { get; } = [];

        public string Add(JsonObject attachment)
        {
            var id = "att-" + (Attachments.Count + 1).ToString(CultureInfo.InvariantCulture);
            attachment["id"] = id;
            attachment["@odata.type"] = "#microsoft.graph.fileAttachment";
            attachment["size"] = attachment["contentBytes"] is { } bytes ? Convert.FromBase64String((string)bytes!).Length : 0;
            Attachments.Add(attachment);
            return id;
        }

        /// <summary>El mensaje tal como lo devuelve Graph, con los metadatos de los adjuntos si se piden.</summary>
        public JsonObject Summary(bool withAttachments)
        {
            var result = (JsonObject)Message.DeepClone();
            result["parentFolderId"] = FolderId(Folder);
            result["receivedDateTime"] = Received.ToString("o");
            result["isDraft"] = Folder == "drafts";
            result["hasAttachments"] = Attachments.Any(a => (bool?)a["isInline"] != true);
            // The preview is cut from the raw content, HTML tags included. Graph's bodyPreview is
            // plain text.
            result["bodyPreview"] = (string?)Message["body"]?["content"] is { } body ? body[..Math.Min(body.Length, 255)] : null;
            if (withAttachments)
            {
                result["attachments"] = new JsonArray([.. Attachments.Select(a =>
                {
                    var meta = (JsonObject)a.DeepClone();
                    meta.Remove("contentBytes");
                    return (JsonNode)meta;
                })]);
            }
            return result;
        }
    }

    private sealed record Upload(string User, Item Item, JsonObject Attachment, byte[] Content);
}
