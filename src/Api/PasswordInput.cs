/*
 * Immutable record pairing the current password with the requested new one.
 */
namespace WaCrm.Api.Api;

public record PasswordInput(string Current, string New);
