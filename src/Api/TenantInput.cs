/*
 * Record of tenant fields and owner account details; nullable members may be null.
 */
namespace WaCrm.Api.Api;

public record TenantInput(string Name, string Plan, bool? Active, int? MaxNumbers, int? MaxDailyMessages,
    DateTime? TrialEndsAt, string Notes, string OwnerEmail, string OwnerName, string OwnerPassword);
