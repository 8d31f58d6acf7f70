// Parte del sustituto de Google.Apis.Gmail.v1 (ver GmailService.cs): las clases de datos que CalriRel lee y
// escribe, con los nombres de campo JSON de la API de Gmail.
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.Gmail.v1.Data;

/// <summary>Base de los recursos devueltos por la API.</summary>
public abstract class GmailData : IDirectResponseSchema
{
    /// <inheritdoc />
    public virtual string ETag { get; set; }
}

/// <summary>Un mensaje de correo.</summary>
public class Message : GmailData
{
    /// <summary>Identificador inmutable del mensaje.</summary>
    [JsonProperty("id")]
    public virtual string Id { get; set; }

    /// <summary>Etiquetas del mensaje.</summary>
    [JsonProperty("labelIds")]
    public virtual IList<string> LabelIds { get; set; }

    /// <summary>Mensaje RFC 822 completo en base64url.</summary>
    [JsonProperty("raw")]
    public virtual string Raw { get; set; }

    /// <summary>Estructura del mensaje analizado.</summary>
    [JsonProperty("payload")]
    public virtual MessagePart Payload { get; set; }

    /// <summary>Fecha de creación interna en milisegundos desde la época.</summary>
    [JsonProperty("internalDate")]
    public virtual long? InternalDate { get; set; }
}

/// <summary>Una parte del mensaje analizado.</summary>
public class MessagePart : GmailData
{
    /// <summary>Cabeceras de la parte.</summary>
    [JsonProperty("headers")]
    public virtual IList<MessagePartHeader> Headers { get; set; }
}

/// <summary>Una cabecera.</summary>
public class MessagePartHeader : GmailData
{
    /// <summary>Nombre.</summary>
    [JsonProperty("name")]
    public virtual string Name { get; set; }

    /// <summary>Valor.</summary>
    [JsonProperty("value")]
    public virtual string Value { get; set; }
}

/// <summary>Cuerpo de messages.modify.</summary>
public class ModifyMessageRequest : GmailData
{
    /// <summary>Etiquetas que se añaden.</summary>
    [JsonProperty("addLabelIds")]
    public virtual IList<string> AddLabelIds { get; set; }

    /// <summary>Etiquetas que se quitan.</summary>
    [JsonProperty("removeLabelIds")]
    public virtual IList<string> RemoveLabelIds { get; set; }
}

/// <summary>Respuesta de messages.list.</summary>
public class ListMessagesResponse : GmailData
{
    /// <summary>Referencias a los mensajes de la página (id y threadId).</summary>
    [JsonProperty("messages")]
    public virtual IList<Message> Messages { get; set; }

    /// <summary>Testigo de la página siguiente.</summary>
    [JsonProperty("nextPageToken")]
    public virtual string NextPageToken { get; set; }
}

/// <summary>Respuesta de labels.list.</summary>
public class ListLabelsResponse : GmailData
{
    /// <summary>Etiquetas del buzón.</summary>
    [JsonProperty("labels")]
    public virtual IList<Label> Labels { get; set; }
}

/// <summary>Una etiqueta.</summary>
public class Label : GmailData
{
    /// <summary>Identificador.</summary>
    [JsonProperty("id")]
    public virtual string Id { get; set; }

    /// <summary>Nombre visible.</summary>
    [JsonProperty("name")]
    public virtual string Name { get; set; }

    /// <summary>Mensajes con la etiqueta.</summary>
    [JsonProperty("messagesTotal")]
    public virtual int? MessagesTotal { get; set; }

    /// <summary>Mensajes sin leer con la etiqueta.</summary>
    [JsonProperty("messagesUnread")]
    public virtual int? MessagesUnread { get; set; }
}
