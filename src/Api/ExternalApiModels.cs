namespace WaCrm.Api.Api;

/// <summary>File send request: the file content travels as Base64, with an optional
/// human name and an external reference of the caller.
/// </summary>
public record ExtFileInput(
    string To,
    string FileName,
    string MimeType,
    string Base64,
    string? Caption,
    bool? AsDocument,
    string? Name,
    string? ExternalRef,
    string? From = null);

/// <summary>
/// Contact create-or-update request where only Phone is required. Every other field may be null, so
/// a null Tags list differs from an empty one, and DealValue is a decimal so money amounts keep
/// exact digits.
/// </summary>
public record ExtContactInput(
    string Phone,
    string? Name,
    string? Email,
    string? Company,
    string? Stage,
    List<string>? Tags,
    decimal? DealValue,
    string? Notes,
    string? ExternalRef);

/// <summary>
/// Follow-up creation request.
/// </summary>
public record ExtFollowUpInput(
    string To,
    DateTime DueAt,
    string? Message,
    bool? UseAi,
    string? Note,
    string? Name,
    string? ExternalRef);
