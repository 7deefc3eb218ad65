/*
 * Record for signup: workspace plus the new account's name, email and password.
 */
namespace WaCrm.Api.Api;

public record SignupInput(string Workspace, string Name, string Email, string Password);
