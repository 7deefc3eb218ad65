/*
 * Records and an enum that carry WhatsApp data between this API and a sidecar process: groups,
 * group members, the connected profile, connection state, health, media, messages, chats and
 * contacts. The record properties map to camelCase JSON keys through JsonPropertyName, so their C#
 * names can change without altering the wire format. The types hold no behaviour; consumers
 * deserialize into them and read the init-only properties.
 */
namespace WaCrm.Api.Engine;

using System.Text.Json.Serialization;

/// <summary>Grupo de WhatsApp. Campos C# em PascalCase.</summary>
public record WaGroup
{
    /// <summary>
    /// When the JSON omits "id", the initializer leaves an empty string rather than null; the same
    /// holds for every other Id initialized to "".
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("name")] public string? Name { get; init; }
    /// <summary>
    /// A missing "size" reads as 0, which cannot be told apart from an empty group.
    /// </summary>
    [JsonPropertyName("size")] public int Size { get; init; }
    [JsonPropertyName("description")] public string? Description { get; init; }
    [JsonPropertyName("announceOnly")] public bool AnnounceOnly { get; init; }
    [JsonPropertyName("t")] public long T { get; init; }
}

/// <summary>Membro de um grupo.</summary>
public record WaGroupMember
{
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("phone")] public string? Phone { get; init; }
    [JsonPropertyName("name")] public string? Name { get; init; }
    [JsonPropertyName("pushname")] public string? PushName { get; init; }
    [JsonPropertyName("isMyContact")] public bool IsMyContact { get; init; }
    [JsonPropertyName("isBusiness")] public bool IsBusiness { get; init; }
    /// <summary>
    /// IsAdmin and IsSuperAdmin are read independently from separate keys, and the record does not
    /// check them against each other.
    /// </summary>
    [JsonPropertyName("isAdmin")] public bool IsAdmin { get; init; }
    [JsonPropertyName("isSuperAdmin")] public bool IsSuperAdmin { get; init; }
    [JsonPropertyName("isMe")] public bool IsMe { get; init; }
}

/// <summary>Perfil da conta conectada.</summary>
public record WaMe
{
    [JsonPropertyName("wid")] public string? Wid { get; init; }
    [JsonPropertyName("pushname")] public string? PushName { get; init; }
    [JsonPropertyName("platform")] public string? Platform { get; init; }
}

/// <summary>Estado de conexão.</summary>
public record WaState
{
    [JsonPropertyName("state")] public string? State { get; init; }
    /// <summary>
    /// A missing "hasSynced" reads as false, so an absent key looks the same as a sync that has not
    /// finished.
    /// </summary>
    [JsonPropertyName("hasSynced")] public bool HasSynced { get; init; }
}

/// <summary>Health do sidecar.</summary>
public record WaHealth
{
    [JsonPropertyName("version")] public string? Version { get; init; }
    /// <summary>
    /// Defaults to an empty array when the key is absent, so callers can read Length or iterate
    /// without a null check.
    /// </summary>
    [JsonPropertyName("missing")] public string[] Missing { get; init; } = Array.Empty<string>();
}

/// <summary>Mídia retornada pelo download (base64 + mimetype).</summary>
public record WaMedia
{
    /// <summary>
    /// Holds the file as base64 text, as the summary states; callers must decode it to get the
    /// bytes.
    /// </summary>
    [JsonPropertyName("data")] public string Data { get; init; } = "";
    [JsonPropertyName("mimetype")] public string? MimeType { get; init; }
    [JsonPropertyName("filename")] public string? FileName { get; init; }
}

/// <summary>Evento positional de uma conta.</summary>
public record WaEvent(long AccountId, string Type, string Json);

/// <summary>Where a number is in its life: launch, linking, sync, ready.</summary>
public enum WaStatus { Stopped, Starting, WaitingForQr, WaitingForPairCode, Syncing, Ready, Failed, LoggedOut }

/// <summary>Uma mensagem, recebida ou enviada.</summary>
public record WaMessage
{
    [JsonPropertyName("id")] public string? Id { get; init; }
    [JsonPropertyName("chatId")] public string? ChatId { get; init; }
    /// <summary>Digits of the chat's phone when WhatsApp knows it (an @lid chat has no phone in its id).</summary>
    [JsonPropertyName("chatPhone")] public string? ChatPhone { get; init; }
    [JsonPropertyName("isGroup")] public bool IsGroup { get; init; }
    [JsonPropertyName("fromMe")] public bool FromMe { get; init; }
    [JsonPropertyName("author")] public string? Author { get; init; }
    [JsonPropertyName("authorPhone")] public string? AuthorPhone { get; init; }
    [JsonPropertyName("notifyName")] public string? NotifyName { get; init; }
    [JsonPropertyName("body")] public string? Body { get; init; }
    /// <summary>
    /// A message without a "type" key is read as "chat".
    /// </summary>
    [JsonPropertyName("type")] public string Type { get; init; } = "chat";
    [JsonPropertyName("hasMedia")] public bool HasMedia { get; init; }
    [JsonPropertyName("mimetype")] public string? MimeType { get; init; }
    [JsonPropertyName("filename")] public string? FileName { get; init; }
    [JsonPropertyName("quotedId")] public string? QuotedId { get; init; }
    /// <summary>
    /// Lat and Lng are nullable, so a message without coordinates reads as null rather than as the
    /// real point 0,0.
    /// </summary>
    [JsonPropertyName("lat")] public double? Lat { get; init; }
    [JsonPropertyName("lng")] public double? Lng { get; init; }
    /// <summary>
    /// A missing "ack" reads as 0.
    /// </summary>
    [JsonPropertyName("ack")] public int Ack { get; init; }
    /// <summary>Unix seconds.</summary>
    [JsonPropertyName("t")] public long T { get; init; }
}

/// <summary>Uma conversa da lista de chats.</summary>
public record WaChat
{
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("phone")] public string? Phone { get; init; }
    [JsonPropertyName("name")] public string? Name { get; init; }
    [JsonPropertyName("isGroup")] public bool IsGroup { get; init; }
    [JsonPropertyName("unread")] public int Unread { get; init; }
    [JsonPropertyName("archived")] public bool Archived { get; init; }
    /// <summary>Unix seconds of the last message, of the last inbound and of the last own one; 0 = unknown.</summary>
    [JsonPropertyName("t")] public long T { get; init; }
    [JsonPropertyName("lastIn")] public long LastIn { get; init; }
    [JsonPropertyName("lastOut")] public long LastOut { get; init; }
}

/// <summary>Um contato da agenda do WhatsApp.</summary>
public record WaContact
{
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("phone")] public string? Phone { get; init; }
    [JsonPropertyName("name")] public string? Name { get; init; }
    [JsonPropertyName("pushname")] public string? PushName { get; init; }
    [JsonPropertyName("verifiedName")] public string? VerifiedName { get; init; }
    [JsonPropertyName("isMyContact")] public bool IsMyContact { get; init; }
    [JsonPropertyName("isBusiness")] public bool IsBusiness { get; init; }
}
