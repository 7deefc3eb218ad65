namespace WaCrm.Api.Engine;

/// <summary>
/// Bound from configuration and shared by every engine this manager creates.
/// </summary>
public class WaEngineOptions
{
    /// <summary>System Chromium/Chrome executable. Null = PuppeteerSharp's downloaded one.</summary>
    public string? BrowserPath { get; set; }

    /// <summary>Run the browser headless.</summary>
    public bool Headless { get; set; } = true;

    /// <summary>Browser profile folder (WhatsApp session + IndexedDB).</summary>
    public string DataDir { get; set; } = "data";

    /// <summary>Session name; the first seeded number uses it as its session key.</summary>
    public string SessionName { get; set; } = "default";

    /// <summary>The WhatsApp Web page the browser opens.</summary>
    public string WebUrl { get; set; } = "https://web.whatsapp.com/";

    /// <summary>Start the browser when the server starts.</summary>
    public bool AutoStart { get; set; } = true;
}
