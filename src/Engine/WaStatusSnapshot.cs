/*
 * Immutable record grouping one account's status, pairing codes, identity and loading progress.
 */
namespace WaCrm.Api.Engine;

public record WaStatusSnapshot(
    long AccountId, WaStatus Status, string? Detail, string? QrCode, string? QrImage,
    string? PairCode, WaMe? Me, string? WebVersion, string[] MissingModules, int? LoadingPercent);
