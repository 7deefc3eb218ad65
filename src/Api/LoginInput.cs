/*
 * Immutable record holding the email and password a login supplies.
 */
namespace WaCrm.Api.Api;

public record LoginInput(string Email, string Password);
