/*
 * Declares immutable positional records that bundle the input values for API operations, with
 * optional parameters taking defaults where callers omit them.
 */
namespace WaCrm.Api.Api;

public record EnrollInput(List<long> ContactIds);

/// <summary>
/// The window and engagement defaults apply only when a constructor call omits those arguments, and
/// an explicit null still yields null, so consumers must handle null despite the defaults.
/// </summary>
public record BroadcastInput(string Name, string Message, long? DocumentId, string? TagFilter,
    string? StageFilter, List<long> ContactIds, int? MinDelaySeconds, int? MaxDelaySeconds,
    long? AccountId = null, DateTime? ScheduledAt = null,
    int? BatchSize = null, int? BatchPauseMinutes = null, int? DailyCap = null,
    string? WindowStart = "09:00", string? WindowEnd = "20:00", bool? OnlyEngaged = true);

public record AiKeyInput(string Key);
public record RuleTestInput(string Text, bool FirstMessage);

public record ApiKeyInput(string Name);

public record ImportInput(string Csv, string? Tag);

public record AccountInput(
    string Name,
    string? Color = null,
    int? DailyLimit = null,
    bool? IsDefault = null,
    bool? Enabled = null);

public record GroupImportInput(
    string GroupId,
    long? AccountId = null,
    string? Tag = null,
    string? Stage = null,
    bool? IncludeAdminsOnly = null);
