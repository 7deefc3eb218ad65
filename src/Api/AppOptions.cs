/*
 * Application settings with defaults: Desktop mode, a fourteen-day trial, and signup off unless
 * set.
 */
namespace WaCrm.Api.Api;

public class AppOptions
{
    public bool AllowSignup { get; set; }
    public string Mode { get; set; } = "Desktop";

    public int TrialDays { get; set; } = 14;

    public string SetupToken { get; set; }

    /// <summary>
    /// True for any casing of Saas; the Desktop default gives false.
    /// </summary>
    public bool IsSaas => string.Equals(Mode, "Saas", StringComparison.OrdinalIgnoreCase);
}
