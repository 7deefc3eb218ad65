namespace WaCrm.Api.Engine;

using System.Text.Json.Serialization;

/// <summary>Grupo de WhatsApp. Campos C# em PascalCase.</summary>
public record WaGroup
{
    /// <summary>
    /// Defaults to an empty string instead of null when the JSON omits the field, so an empty id
    /// means it was not sent.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("name")] public string? Name { get; init; }
    [JsonPropertyName("size")] public int Size { get; init; }
    [JsonPropertyName("description")] public string? Description { get; init; }
    [JsonPropertyName("announceOnly")] public bool AnnounceOnly { get; init; }
    /// <summary>
    /// A JSON number outside the 64-bit range, or one with a fraction, makes deserialization throw.
    /// </summary>
    [JsonPropertyName("t")] public long T { get; init; }
}

/// <summary>Membro de um grupo.</summary>
public record WaGroupMember
{
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("phone")] public string? Phone { get; init; }
    [JsonPropertyName("name")] public string? Name { get; init; }
    [JsonPropertyName("pushname")] public string? PushName { get; init; }
    /// <summary>
    /// Flags missing from the JSON stay false, so absence reads the same as false.
    /// </summary>
    [JsonPropertyName("isMyContact")] public bool IsMyContact { get; init; }
    [JsonPropertyName("isBusiness")] public bool IsBusiness { get; init; }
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
    [JsonPropertyName("hasSynced")] public bool HasSynced { get; init; }
}

/// <summary>Health do sidecar.</summary>
public record WaHealth
{
    [JsonPropertyName("version")] public string? Version { get; init; }
    /// <summary>
    /// Defaults to an empty array so callers can iterate without a null check when the field is
    /// absent; an explicit JSON null still overwrites it with null.
    /// </summary>
    [JsonPropertyName("missing")] public string[] Missing { get; init; } = System.Array.Empty<string>();
}

/// <summary>Mídia retornada pelo download (base64 + mimetype).</summary>
public record WaMedia
{
    /// <summary>
    /// Base64 text. It is empty when the field is absent, and decoding an empty string yields zero
    /// bytes rather than failing.
    /// </summary>
    [JsonPropertyName("data")] public string Data { get; init; } = "";
    [JsonPropertyName("mimetype")] public string? MimeType { get; init; }
    [JsonPropertyName("filename")] public string? FileName { get; init; }
}

/// <summary>Evento positional de uma conta.</summary>
public record WaEvent(long AccountId, string Type, string Json);
