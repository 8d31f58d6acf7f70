// Sustituto del servidor de la API REST de Gmail, que esta máquina no alcanza. Una aplicación mínima de ASP.NET
// Core en 127.0.0.1, en un puerto libre, con un buzón en memoria cuya dirección recibe al arrancar. Atiende solo
// las peticiones que envía el cliente de stubs/Google.Apis.Gmail.v1 y hace el trabajo de verdad: guarda los
// mensajes RFC 822, los analiza y los busca con MimeKit. Sin el testigo con que arrancó responde 401, y a un id
// desconocido 404, con el JSON de error de Google. El inicio de sesión de Google no se reconstruye.
using System.Buffers.Text;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MimeKit;

namespace CalriRel.StandIns;

/// <summary>Servidor sustituto de la API de Gmail con un único buzón en memoria.</summary>
public sealed partial class GmailApiStandIn : IAsyncDisposable
{
    private static readonly string[] SystemLabels = ["INBOX", "SENT", "DRAFT", "TRASH", "SPAM", "UNREAD"];

    private readonly WebApplication _app;
    private readonly string _address;
    private readonly List<Stored> _messages = [];
    private int _nextId;

    private GmailApiStandIn(WebApplication app, string address)
    {
        _app = app;
        _address = address;
    }

    /// <summary>Dirección base para <c>Initializer.BaseUri</c>, con la barra final.</summary>
    public string BaseUri { get; private set; } = string.Empty;

    /// <summary>Arranca el servidor para el buzón indicado, que solo acepta el testigo dado.</summary>
    public static async Task<GmailApiStandIn> StartAsync(string mailboxAddress, string accessToken)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // El cliente de Google comprime con gzip el cuerpo de las peticiones.
        builder.Services.AddRequestDecompression();
        var standIn = new GmailApiStandIn(builder.Build(), mailboxAddress);
        standIn.Map(accessToken);
        await standIn._app.StartAsync().ConfigureAwait(false);
        standIn.BaseUri = standIn._app.Urls.First() + "/";
        return standIn;
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync() => _app.DisposeAsync();

    private void Map(string accessToken)
    {
        _app.UseRequestDecompression();
        _app.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization != "Bearer " + accessToken)
            {
                await Error(401, "Request had invalid authentication credentials.", "authError", "UNAUTHENTICATED").ExecuteAsync(context);
                return;
            }
            await next(context);
        });

        var users = _app.MapGroup("/gmail/v1/users/{userId}");
        users.MapPost("/messages/send", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            var raw = Base64Url.DecodeFromChars((string?)body?["raw"]);
            var mime = MimeMessage.Load(new MemoryStream(raw));
            List<string> labels = ["SENT"];
            if (mime.To.Mailboxes.Concat(mime.Cc.Mailboxes).Concat(mime.Bcc.Mailboxes)
                .Any(m => string.Equals(m.Address, _address, StringComparison.OrdinalIgnoreCase)))
                labels.AddRange(["INBOX", "UNREAD"]);
            lock (_messages)
            {
                // Ids here are sequential and threadId always equals the id. Real Gmail puts
                // replies in one shared thread.
                var stored = new Stored((++_nextId).ToString("x16", CultureInfo.InvariantCulture), raw, mime, labels, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + _nextId);
                _messages.Add(stored);
                return Results.Json(Minimal(stored));
            }
        });
        users.MapGet("/labels", () =>
        {
            lock (_messages)
            {
                var ids = SystemLabels.Concat(_messages.SelectMany(m => m.Labels).Where(l => !SystemLabels.Contains(l)).Distinct());
                return Results.Json(new JsonObject
                {
                    ["labels"] = new JsonArray([.. ids.Select(id => (JsonNode)new JsonObject
                    {
                        ["id"] = id,
                        ["name"] = id,
                        ["type"] = SystemLabels.Contains(id) ? "system" : "user",
                        ["messagesTotal"] = _messages.Count(m => m.Labels.Contains(id)),
                        ["messagesUnread"] = _messages.Count(m => m.Labels.Contains(id) && m.Labels.Contains("UNREAD"))
                    })])
                });
            }
        });
        users.MapGet("/messages", (HttpRequest request) =>
        {
            var query = request.Query;
            string[] labelIds = [.. query["labelIds"].OfType<string>()];
            var max = int.TryParse(query["maxResults"], out var m) ? m : 100;
            // The page token is a plain decimal offset here; Gmail's tokens are opaque.
            var offset = int.TryParse(query["pageToken"], out var o) ? o : 0;
            lock (_messages)
            {
                var found = _messages
                    .Where(s => labelIds.All(s.Labels.Contains))
                    .Where(s => labelIds.Contains("TRASH") || !s.Labels.Contains("TRASH"))
                    .Where(s => labelIds.Contains("SPAM") || !s.Labels.Contains("SPAM"))
                    .Where(s => Matches(s, query["q"].ToString()))
                    .OrderByDescending(s => s.InternalDate)
                    .ToList();
                var page = found.Skip(offset).Take(max).ToList();
                var result = new JsonObject { ["resultSizeEstimate"] = found.Count };
                if (page.Count > 0)
                    result["messages"] = new JsonArray([.. page.Select(s => (JsonNode)new JsonObject { ["id"] = s.Id, ["threadId"] = s.Id })]);
                if (offset + page.Count < found.Count)
                    result["nextPageToken"] = (offset + page.Count).ToString(CultureInfo.InvariantCulture);
                return Results.Json(result);
            }
        });
        users.MapGet("/messages/{id}", (string id, HttpRequest request) => WithMessage(id, stored =>
        {
            var result = Minimal(stored);
            switch (request.Query["format"].ToString())
            {
                case "raw":
                    result["raw"] = Base64Url.EncodeToString(stored.Raw);
                    break;
                case "metadata":
                    string[] wanted = [.. request.Query["metadataHeaders"].OfType<string>()];
                    result["payload"] = new JsonObject
                    {
                        ["headers"] = new JsonArray([.. stored.Mime.Headers
                            .Where(h => wanted.Length == 0 || wanted.Contains(h.Field, StringComparer.OrdinalIgnoreCase))
                            .Select(h => (JsonNode)new JsonObject { ["name"] = h.Field, ["value"] = h.Value })])
                    };
                    break;
            }
            return Results.Json(result);
        }));
        users.MapPost("/messages/{id}/modify", async (string id, HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            return WithMessage(id, stored =>
            {
                stored.Labels.RemoveAll(l => body?["removeLabelIds"]?.AsArray().Any(r => (string?)r == l) == true);
                // Unknown label ids are created on the fly here. Gmail answers 400 for a label
                // that does not exist.
                foreach (var add in body?["addLabelIds"]?.AsArray() ?? [])
                    if (!stored.Labels.Contains((string)add!))
                        stored.Labels.Add((string)add!);
                return Results.Json(Minimal(stored));
            });
        });
        users.MapPost("/messages/{id}/trash", (string id) => WithMessage(id, stored =>
        {
            stored.Labels.RemoveAll(l => l is "INBOX" or "SPAM");
            stored.Labels.Add("TRASH");
            return Results.Json(Minimal(stored));
        }));
        users.MapDelete("/messages/{id}", (string id) => WithMessage(id, stored =>
        {
            // Any valid token may delete here. Gmail requires the full mail.google.com scope for
            // this call.
            _messages.Remove(stored);
            return Results.NoContent();
        }));
    }

    private IResult WithMessage(string id, Func<Stored, IResult> action)
    {
        lock (_messages)
        {
            var stored = _messages.Find(m => m.Id == id);
            return stored is null ? Error(404, "Requested entity was not found.", "notFound", "NOT_FOUND") : action(stored);
        }
    }

    private static JsonObject Minimal(Stored stored) => new()
    {
        ["id"] = stored.Id,
        ["threadId"] = stored.Id,
        ["labelIds"] = new JsonArray([.. stored.Labels.Select(l => (JsonNode)l)]),
        ["internalDate"] = stored.InternalDate.ToString(CultureInfo.InvariantCulture)
    };

    private static IResult Error(int code, string message, string reason, string status) => Results.Json(new JsonObject
    {
        ["error"] = new JsonObject
        {
            ["code"] = code,
            ["message"] = message,
            ["errors"] = new JsonArray(new JsonObject { ["message"] = message, ["domain"] = "global", ["reason"] = reason }),
            ["status"] = status
        }
    }, statusCode: code);

    /// <summary>Los términos de búsqueda de Gmail que escribe GmailEmailService.BuildQuery.</summary>
    private static bool Matches(Stored stored, string q)
    {
        var mime = stored.Mime;
        foreach (Match term in SearchTerm().Matches(q))
        {
            var op = term.Groups["op"].Value;
            var value = term.Groups["value"].Value.Trim('"');
            var date = DateTime.TryParseExact(value, "yyyy/MM/dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
                ? new DateTimeOffset(d, TimeSpan.Zero).ToUnixTimeMilliseconds() : 0;
            var ok = (op, value) switch
            {
                ("is", "unread") => stored.Labels.Contains("UNREAD"),
                ("has", "attachment") => mime.Attachments.Any(),
                ("from", _) => Contains(mime.From, value),
                ("to", _) => Contains(mime.To, value) || Contains(mime.Cc, value) || Contains(mime.Bcc, value),
                ("subject", _) => Has(mime.Subject, value),
                ("after", _) => stored.InternalDate >= date,
                ("before", _) => stored.InternalDate < date,
                ("", _) => Has(mime.Subject, value) || Has(mime.TextBody, value) || Has(mime.HtmlBody, value),
                _ => false
            };
            if (!ok)
                return false;
        }
        return true;
    }

    private static bool Contains(InternetAddressList list, string value) =>
        list.Mailboxes.Any(m => Has(m.Address, value) || Has(m.Name, value));

    private static bool Has(string? text, string value) => text?.Contains(value, StringComparison.OrdinalIgnoreCase) == true;

    [GeneratedRegex("(?:(?<op>[a-z]+):)?(?<value>\"[^\"]*\"|\\S+)")]
    private static partial Regex SearchTerm();

    private sealed record Stored(string Id, byte[] Raw, MimeMessage Mime, List<string> Labels, long InternalDate);
}
