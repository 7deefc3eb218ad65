/*
 * Record of team member details; Active is nullable, so it may be null.
 */
namespace WaCrm.Api.Api;

public record TeamInput(string Email, string Name, string Role, string Password, bool? Active);
