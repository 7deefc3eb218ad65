/*
 * Holds the per-account inputs and state that the Browser and Commands parts share. Status, QR,
 * pair code, account and health fields are written by the lifecycle and page-event code, and
 * Snapshot copies them for StatusChanged listeners and callers.
 */
using System.Text.Json;
using System.Threading.Channels;
using PuppeteerSharp;

namespace WaCrm.Api.Engine;

/// <summary>
/// Drives a Chrome or Edge browser that has WhatsApp Web linked as a device.
/// </summary>
public sealed partial class WaEngine(
    long accountId,
    string sessionKey,
    WaEngineOptions opt,
    ChannelWriter<WaEvent> events,
    string bridgeJs,
    ILogger log) : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public long AccountId { get; } = accountId;

    public event Action<WaStatusSnapshot>? StatusChanged;

    private IBrowser? _browser;
    private IPage? _page;
    private CancellationTokenSource? _injectCts;
    private string? _pairPhone;

    /// <summary>
    /// Volatile because page callbacks and background tasks write it while other threads read it.
    /// </summary>
    private volatile WaStatus _status = WaStatus.Stopped;
    private string? _detail, _qr, _qrImage, _pairCode, _webVersion;
    private int? _loading;
    private WaMe? _me;
    private string[] _missing = [];

    public bool IsReady => _status == WaStatus.Ready;
    public WaStatus Status => _status;
    /// <summary>
    /// Part of the account's Wid before '@'. Null until OnSyncedAsync has read the account.
    /// </summary>
    public string? MyPhone => _me?.Wid?.Split('@')[0];

    public WaStatusSnapshot Snapshot() => new(
        AccountId, _status, _detail, _qr, _qrImage, _pairCode, _me, _webVersion, _missing, _loading);

    /// <summary>
    /// Absolute path of DataDir/sessions/sessionKey, the browser profile holding the saved login.
    /// </summary>
    private string ProfileDir => Path.GetFullPath(Path.Combine(opt.DataDir, "sessions", sessionKey));

    public bool HasSession => Directory.Exists(ProfileDir);
}
