/*
 * Record for setup: a setup token plus workspace and account details.
 */
namespace WaCrm.Api.Api;

public record SetupInput(string SetupToken, string Workspace, string Name, string Email, string Password);
