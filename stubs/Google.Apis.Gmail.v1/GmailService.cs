// Sustituto de la biblioteca cliente Google.Apis.Gmail.v1, que el registro de paquetes de esta máquina no sirve.
// Escrito a partir de lo que usa CalriRel (src/), no del código generado por Google: solo los miembros que se
// llaman. Se apoya en el paquete Google.Apis servido (BaseClientService, ClientServiceRequest<T>, su serializador
// JSON), de modo que cada llamada es la petición REST real de la API de Gmail bajo gmail/v1/users/{userId}/...,
// contra https://gmail.googleapis.com/ salvo que Initializer.BaseUri indique otra base. Un fallo llega como
// Google.GoogleApiException.
using Google.Apis.Discovery;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Gmail.v1;

/// <summary>Cliente de la API de Gmail v1.</summary>
public class GmailService : BaseClientService
{
    /// <summary>Crea el cliente con la inicialización indicada.</summary>
    public GmailService(Initializer initializer) : base(initializer)
    {
        BaseUri = GetEffectiveUri(BaseUriOverride, "https://gmail.googleapis.com/");
        Users = new UsersResource(this);
    }

    /// <summary>Ámbitos OAuth de la API.</summary>
    public static class Scope
    {
        /// <summary>Acceso completo al buzón, borrado permanente incluido.</summary>
        public const string MailGoogleCom = "https://mail.google.com/";

        /// <summary>Leer, redactar, enviar y modificar, sin borrado permanente.</summary>
        public const string GmailModify = "https://www.googleapis.com/auth/gmail.modify";

        /// <summary>Solo enviar.</summary>
        public const string GmailSend = "https://www.googleapis.com/auth/gmail.send";
    }

    /// <inheritdoc />
    public override string Name => "gmail";

    /// <inheritdoc />
    public override string BaseUri { get; }

    /// <inheritdoc />
    public override string BasePath => "";

    /// <inheritdoc />
    public override string BatchUri => BaseUri + "batch/gmail/v1";

    /// <inheritdoc />
    public override string BatchPath => "batch/gmail/v1";

    /// <inheritdoc />
    public override IList<string> Features => [];

    /// <summary>Recurso users.</summary>
    public virtual UsersResource Users { get; }
}

/// <summary>Petición a la API de Gmail: el método, la ruta y los parámetros de ruta y de consulta.</summary>
public abstract class GmailRequest<TResponse> : ClientServiceRequest<TResponse>
{
    private readonly string _method;
    private readonly string _path;
    private readonly object _body;

    /// <summary>Crea la petición.</summary>
    protected GmailRequest(IClientService service, string httpMethod, string restPath, object body = null) : base(service)
    {
        _method = httpMethod;
        _path = restPath;
        _body = body;
        InitParameters();
    }

    /// <summary>Buzón: una dirección o "me".</summary>
    [RequestParameter("userId", RequestParameterType.Path)]
    public virtual string UserId { get; set; }

    /// <inheritdoc />
    public override string MethodName => _path;

    /// <inheritdoc />
    public override string HttpMethod => _method;

    /// <inheritdoc />
    public override string RestPath => "gmail/v1/users/{userId}/" + _path;

    /// <inheritdoc />
    protected override object GetBody() => _body;

    /// <summary>Registra los parámetros que la petición puede llevar.</summary>
    protected override void InitParameters()
    {
        base.InitParameters();
        foreach (var (name, type) in ParameterNames())
        {
            RequestParameters.Add(name, new Parameter { Name = name, IsRequired = type == "path", ParameterType = type });
        }
    }

    /// <summary>Nombres y tipo ("path" o "query") de los parámetros de esta petición.</summary>
    protected virtual IEnumerable<(string Name, string Type)> ParameterNames() => [("userId", "path")];
}

/// <summary>Recurso users.</summary>
public class UsersResource
{
    /// <summary>Crea el recurso.</summary>
    public UsersResource(IClientService service)
    {
        Messages = new MessagesResource(service);
        Labels = new LabelsResource(service);
    }

    /// <summary>Recurso users.messages.</summary>
    public virtual MessagesResource Messages { get; }

    /// <summary>Recurso users.labels.</summary>
    public virtual LabelsResource Labels { get; }

    /// <summary>Recurso users.labels.</summary>
    public class LabelsResource(IClientService service)
    {
        /// <summary>Lista las etiquetas del buzón.</summary>
        public virtual ListRequest List(string userId) => new(service) { UserId = userId };

        /// <summary>GET users/{userId}/labels.</summary>
        public class ListRequest(IClientService service) : GmailRequest<ListLabelsResponse>(service, "GET", "labels");
    }

    /// <summary>Recurso users.messages.</summary>
    public class MessagesResource(IClientService service)
    {
        /// <summary>Envía un mensaje RFC 822 en <see cref="Message.Raw"/>.</summary>
        public virtual SendRequest Send(Message body, string userId) => new(service, body) { UserId = userId };

        /// <summary>Lista los mensajes.</summary>
        public virtual ListRequest List(string userId) => new(service) { UserId = userId };

        /// <summary>Obtiene un mensaje.</summary>
        public virtual GetRequest Get(string userId, string id) => new(service) { UserId = userId, Id = id };

        /// <summary>Cambia las etiquetas de un mensaje.</summary>
        public virtual ModifyRequest Modify(ModifyMessageRequest body, string userId, string id) =>
            new(service, "POST", "messages/{id}/modify", body) { UserId = userId, Id = id };

        /// <summary>Lleva un mensaje a la papelera.</summary>
        public virtual ModifyRequest Trash(string userId, string id) =>
            new(service, "POST", "messages/{id}/trash") { UserId = userId, Id = id };

        /// <summary>Borra un mensaje de forma permanente.</summary>
        public virtual DeleteRequest Delete(string userId, string id) => new(service) { UserId = userId, Id = id };

        /// <summary>POST users/{userId}/messages/send.</summary>
        public class SendRequest(IClientService service, Message body) : GmailRequest<Message>(service, "POST", "messages/send", body);

        /// <summary>GET users/{userId}/messages.</summary>
        public class ListRequest(IClientService service) : GmailRequest<ListMessagesResponse>(service, "GET", "messages")
        {
            /// <summary>Búsqueda con la sintaxis de Gmail.</summary>
            [RequestParameter("q", RequestParameterType.Query)]
            public virtual string Q { get; set; }

            /// <summary>Máximo de mensajes de la página.</summary>
            [RequestParameter("maxResults", RequestParameterType.Query)]
            public virtual long? MaxResults { get; set; }

            /// <summary>Testigo de la página pedida.</summary>
            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            /// <summary>Solo mensajes con todas estas etiquetas.</summary>
            [RequestParameter("labelIds", RequestParameterType.Query)]
            public virtual Repeatable<string> LabelIds { get; set; }

            /// <inheritdoc />
            protected override IEnumerable<(string Name, string Type)> ParameterNames() =>
                [.. base.ParameterNames(), ("q", "query"), ("maxResults", "query"), ("pageToken", "query"), ("labelIds", "query")];
        }

        /// <summary>Petición sobre un mensaje concreto: users/{userId}/messages/{id}...</summary>
        public class MessageRequest<TResponse>(IClientService service, string httpMethod, string restPath, object body = null)
            : GmailRequest<TResponse>(service, httpMethod, restPath, body)
        {
            /// <summary>Identificador del mensaje.</summary>
            [RequestParameter("id", RequestParameterType.Path)]
            public virtual string Id { get; set; }

            /// <inheritdoc />
            protected override IEnumerable<(string Name, string Type)> ParameterNames() => [.. base.ParameterNames(), ("id", "path")];
        }

        /// <summary>POST users/{userId}/messages/{id}/modify o /trash.</summary>
        public class ModifyRequest(IClientService service, string httpMethod, string restPath, object body = null)
            : MessageRequest<Message>(service, httpMethod, restPath, body);

        /// <summary>DELETE users/{userId}/messages/{id}.</summary>
        public class DeleteRequest(IClientService service) : MessageRequest<string>(service, "DELETE", "messages/{id}");

        /// <summary>GET users/{userId}/messages/{id}.</summary>
        public class GetRequest(IClientService service) : MessageRequest<Message>(service, "GET", "messages/{id}")
        {
            /// <summary>Forma en que se devuelve el mensaje.</summary>
            [RequestParameter("format", RequestParameterType.Query)]
            public virtual FormatEnum? Format { get; set; }

            /// <summary>Cabeceras que se devuelven con el formato <see cref="FormatEnum.Metadata"/>.</summary>
            [RequestParameter("metadataHeaders", RequestParameterType.Query)]
            public virtual Repeatable<string> MetadataHeaders { get; set; }

            /// <inheritdoc />
            protected override IEnumerable<(string Name, string Type)> ParameterNames() =>
                [.. base.ParameterNames(), ("format", "query"), ("metadataHeaders", "query")];

            /// <summary>Formas de devolver el mensaje.</summary>
            public enum FormatEnum
            {
                /// <summary>Solo identificador y etiquetas.</summary>
                [StringValue("minimal")] Minimal = 0,
                /// <summary>El mensaje analizado.</summary>
                [StringValue("full")] Full = 1,
                /// <summary>El mensaje RFC 822 en base64url.</summary>
                [StringValue("raw")] Raw = 2,
                /// <summary>Etiquetas y cabeceras pedidas.</summary>
                [StringValue("metadata")] Metadata = 3
            }
        }
    }
}
