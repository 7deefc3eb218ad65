/*
 * Runs a Chromium-based browser on WhatsApp Web and turns what the page reports into engine
 * status. StartAsync launches the browser on the per-session profile, exposes __zbEmit so the page
 * can call OnPageEvent, and re-injects the bridge script on every main-frame navigation.
 * InjectAsync waits for the page modules, boots the bridge and then picks the QR, pair-code,
 * Syncing or Ready path. Later page events reach OnPageEvent, which updates the shared status
 * fields through SetStatus or forwards unknown event types to the events channel. _lifecycle
 * serializes start and stop, and a pid file beside the profile lets the next start close a browser
 * left running.
 */
using System.Diagnostics;
using System.Text.Json;
using PuppeteerSharp;
using QRCoder;

namespace WaCrm.Api.Engine;

public sealed partial class WaEngine
{
    /// <summary>
    /// Serializes StartAsync and StopAsync, and through StopAsync also LogoutAsync, so only one
    /// launch or shutdown runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    /// <summary>
    /// Taken by the send methods in the Commands part so only one ZB.send call runs in the page at
    /// a time.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);

    #region Lifecycle

    /// <summary>
    /// Leaving WaitingForQr clears the QR text and image, and leaving WaitingForPairCode clears the
    /// pair code, so a snapshot never carries a stale code. _status is written before StatusChanged
    /// runs, so listeners see the new state in the snapshot.
    /// </summary>
    private void SetStatus(WaStatus s, string? detail = null)
    {
        _status = s;
        _detail = detail;
        if (s != WaStatus.WaitingForQr) { _qr = null; _qrImage = null; }
        if (s != WaStatus.WaitingForPairCode) _pairCode = null;
        log.LogInformation("WhatsApp status {Status} {Detail}", s, detail);
        StatusChanged?.Invoke(Snapshot());
    }

    /// <summary>
    /// Launch the browser and open web.whatsapp.com. Idempotent: safe to call when already running.
    /// </summary>
    public async Task StartAsync(string? pairWithPhone = null)
    {
        await _lifecycle.WaitAsync();
        try
        {
            // Keeps only the digits, e.g. "+1 (555) 010-0000" becomes "15550100000". Blank input
            // clears an earlier pairing phone, so the next unpaired state shows a QR instead of a
            // pair code.
            _pairPhone = string.IsNullOrWhiteSpace(pairWithPhone) ? null : new([.. pairWithPhone.Where(char.IsDigit)]);

            // When already running, nothing is relaunched. Injection is started again without
            // awaiting it, so a changed _pairPhone is applied and the page state is re-read. The
            // lock is released before that injection finishes.
            if (_browser is { IsConnected: true } && _page is not null)
            {
                _ = InjectSafeAsync();
                return;
            }

            SetStatus(WaStatus.Starting, "Launching browser");

            string profile = ProfileDir;
            Directory.CreateDirectory(profile);

            // Throws when no browser is found. The catch below turns that into Failed.
            string exe = ResolveBrowser();
            // Has to run before the launch, because a leftover process holding the profile would
            // make the launch fail.
            KillOrphanBrowser(profile);
            _browser = await Puppeteer.LaunchAsync(new LaunchOptions
            {
                ExecutablePath = exe,
                Headless = opt.Headless,
                UserDataDir = profile,
                DefaultViewport = null,
                Args =
                [
                    "--disable-blink-features=AutomationControlled",
                    "--disable-background-timer-throttling",
                    "--disable-backgrounding-occluded-windows",
                    "--disable-renderer-backgrounding",
                    "--no-first-run",
                    "--no-default-browser-check",
                    "--window-size=1280,900"
                ]
            });
            // The pid file sits in the sessions folder next to the profile directory, named by
            // session key, which is where KillOrphanBrowser looks on the next start.
            if (_browser.Process is { } process)
                await File.WriteAllTextAsync(Path.Combine(profile, "..", $"{sessionKey}.browser.pid"), process.Id.ToString());

            // An unexpected close becomes Failed. StopAsync and DisposeAsync set Stopped before
            // closing, so their own shutdown is not reported as a failure.
            _browser.Disconnected += (_, _) =>
            {
                if (_status is not WaStatus.Stopped and not WaStatus.LoggedOut)
                    SetStatus(WaStatus.Failed, "Browser closed");
            };

            var pages = await _browser.PagesAsync();
            // Reuses the tab the browser opens with instead of adding a second one.
            _page = pages.Length > 0 ? pages[0] : await _browser.NewPageAsync();

            // Present the headless browser as regular Chrome.
            string ua = (await _browser.GetUserAgentAsync()).Replace("HeadlessChrome", "Chrome");
            await _page.SetUserAgentAsync(ua);
            await _page.SetBypassCSPAsync(true);

            // Registered before navigation, so the bridge can call __zbEmit(type, json) as soon as
            // it runs. Each call lands in OnPageEvent.
            await _page.ExposeFunctionAsync<string, string, bool>("__zbEmit", OnPageEvent);

            // Re-inject the bridge whenever the main frame navigates.
            _page.FrameNavigated += (_, e) =>
            {
                // Only the top frame triggers injection. Navigations inside child frames are
                // ignored.
                if (e.Frame.ParentFrame is null)
                    _ = InjectSafeAsync();
            };

            SetStatus(WaStatus.Starting, "Opening WhatsApp Web");
            // Timeout 0 turns off the navigation timeout, so a slow load waits instead of
            // throwing. The FrameNavigated handler above starts the bridge injection.
            await _page.GoToAsync(opt.WebUrl, new NavigationOptions
            {
                Timeout = 0,
                WaitUntil = [WaitUntilNavigation.Load],
                Referer = "https://whatsapp.com/"
            });
        }
        catch (Exception ex)
        {
            // Any failure leaves status Failed with the exception message. The partly started
            // browser is torn down so a later StartAsync launches fresh.
            log.LogError(ex, "WhatsApp engine failed to start");
            SetStatus(WaStatus.Failed, ex.Message);
            await CloseBrowserAsync();
        }
        finally { _lifecycle.Release(); }
    }

    public async Task StopAsync()
    {
        await _lifecycle.WaitAsync();
        try
        {
            // Set before closing so the Disconnected handler sees Stopped and does not report
            // Failed. SetStatus afterwards clears QR and pair code and notifies listeners.
            _status = WaStatus.Stopped;
            await CloseBrowserAsync();
            SetStatus(WaStatus.Stopped);
        }
        finally { _lifecycle.Release(); }
    }

    /// <summary>Unlink this device and wipe the saved session.</summary>
    public async Task LogoutAsync()
    {
        // The page is asked to unlink only when it is Ready. In any other state the session is
        // just stopped and wiped locally.
        if (_page is not null && _status == WaStatus.Ready)
        {
            try { await _page.EvaluateExpressionAsync("ZB.logout()"); }
            catch (Exception ex) { log.LogWarning(ex, "logout"); }
        }
        await StopAsync();
        string dir = ProfileDir;
        // Deleting the profile removes the saved login, so HasSession turns false and the next
        // start needs a QR scan or pair code again.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch (Exception ex) { log.LogWarning(ex, "wipe session"); }
        _me = null;
        SetStatus(WaStatus.LoggedOut);
    }

    private async Task CloseBrowserAsync()
    {
        // Cancels any running injection so it stops polling a page that is about to close.
        _injectCts?.Cancel();
        var b = _browser;
        // Both fields are cleared before closing, so ReadyPage stops handing out this page at
        // once. Close and dispose errors are swallowed because the browser may already be gone.
        _browser = null; _page = null;
        if (b is not null)
        {
            try { await b.CloseAsync(); } catch { }
            try { await b.DisposeAsync(); } catch { }
        }
    }
    #endregion

    #region Browser process

    /// <summary>
    /// Close a browser left over from a previous run, which would otherwise keep the
    /// profile locked and make the next launch fail.
    /// </summary>
    private void KillOrphanBrowser(string profile)
    {
        // Same path that StartAsync writes the launched browser's pid to.
        string pidFile = Path.Combine(profile, "..", $"{sessionKey}.browser.pid");
        if (!File.Exists(pidFile)) return;
        try
        {
            // Kills only when the pid still belongs to a live chrome, msedge or chromium process.
            // Kill(true) also ends child processes, and the wait gives the profile up to 10
            // seconds to be released.
            if (int.TryParse(File.ReadAllText(pidFile), out int pid))
                using (var proc = Process.GetProcessById(pid))
                    if (proc.ProcessName is "chrome" or "msedge" or "chromium" && !proc.HasExited)
                    {
                        log.LogWarning("Closing browser {Pid} left over from a previous run", pid);
                        proc.Kill(true);
                        proc.WaitForExit(10_000);
                    }
        }
        catch (ArgumentException) { /* already gone */ }
        catch (Exception ex) { log.LogWarning(ex, "Could not close leftover browser"); }
        // Runs on every path past the existence check, so a stale pid is never tried twice.
        try { File.Delete(pidFile); } catch { }
    }

    /// <summary>
    /// A configured BrowserPath wins when that file exists. Otherwise the first existing fixed
    /// install path is used: Windows Chrome locations, then Edge, then Linux paths.
    /// </summary>
    private string ResolveBrowser()
    {
        if (!string.IsNullOrWhiteSpace(opt.BrowserPath) && File.Exists(opt.BrowserPath))
            return opt.BrowserPath;

        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] candidates =
        [
            Path.Combine(pf, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(pf86, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(local, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(pf86, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(pf, @"Microsoft\Edge\Application\msedge.exe"),
            "/usr/bin/google-chrome", "/usr/bin/chromium", "/usr/bin/chromium-browser"
        ];
        return candidates.FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException(
                "Chrome or Edge not found. Set WhatsApp:BrowserPath in appsettings.json.");
    }
    #endregion

    #region Page ↔ engine boundary

    /// <summary>
    /// Each call supersedes the previous one by cancelling its token, so only the newest attempt
    /// reports status. Cancelled runs, closed targets and navigation errors end quietly because a
    /// navigation starts a fresh injection. Other errors set Failed unless this attempt was already
    /// superseded.
    /// </summary>
    private async Task InjectSafeAsync()
    {
        _injectCts?.Cancel();
        var cts = _injectCts = new CancellationTokenSource();
        try { await InjectAsync(cts.Token); }
        catch (Exception ex) when (cts.IsCancellationRequested || ex is TargetClosedException or NavigationException) { }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Bridge injection failed");
            if (!cts.IsCancellationRequested)
                SetStatus(WaStatus.Failed, "Could not attach to WhatsApp Web: " + ex.Message);
        }
    }

    private async Task InjectAsync(CancellationToken ct)
    {
        // The page is captured once, so clearing _page during a close does not switch pages
        // mid-run.
        var page = _page ?? throw new InvalidOperationException("no page");

        // Wait until WhatsApp Web has loaded its version info and modules.
        await page.WaitForExpressionAsync(
            "!!(window.Debug && window.Debug.VERSION) && typeof window.require === 'function' && !!window.require('WAWebSocketModel')",
            new WaitForFunctionOptions { Timeout = 180_000, PollingInterval = 500 });
        // The wait above polls every 500 ms for up to 180 seconds, and a timeout there surfaces
        // through InjectSafeAsync.
        ct.ThrowIfCancellationRequested();

        // Defines ZB in the page, and health is read for the version before boot.
        await page.EvaluateExpressionAsync(bridgeJs);
        var health = await page.EvaluateExpressionAsync<WaHealth>("ZB.health()");
        _webVersion = health.Version;

        await page.EvaluateExpressionAsync("ZB.boot()");

        // Poll until the connection state settles.
        WaState state = new();
        // Up to 240 polls at 500 ms, about two minutes, while the state is null or transitional.
        // If the limit is hit, the last state read is used as it is.
        for (int i = 0; i < 240 && !ct.IsCancellationRequested; i++)
        {
            state = await page.EvaluateExpressionAsync<WaState>("ZB.state()");
            if (state.State is not (null or "OPENING" or "UNLAUNCHED" or "PAIRING")) break;
            await Task.Delay(500, ct);
        }
        ct.ThrowIfCancellationRequested();

        // Unpaired: a pair code is requested when a phone was given, otherwise a QR is shown. Both
        // branches return; completion arrives later as qr or synced events in OnPageEvent.
        if (state.State is "UNPAIRED" or "UNPAIRED_IDLE")
        {
            if (_pairPhone is not null)
            {
                SetStatus(WaStatus.WaitingForPairCode, "Enter the code on your phone: Linked devices > Link with phone number");
                _pairCode = await page.EvaluateFunctionAsync<string?>("p => ZB.pairCode(p)", _pairPhone);
                // The code arrives after SetStatus has already notified listeners, so a second
                // snapshot carries it.
                StatusChanged?.Invoke(Snapshot());
            }
            else
            {
                SetStatus(WaStatus.WaitingForQr, "Scan with WhatsApp > Linked devices");
                await page.EvaluateExpressionAsync("ZB.startQr()");
            }
            return;
        }

        // Already linked: attach now if sync is done; otherwise the later "synced" event calls
        // OnSyncedAsync.
        if (state.HasSynced)
            await OnSyncedAsync();
        else
            SetStatus(WaStatus.Syncing, "Loading chats from your phone");
    }

    /// <summary>
    /// Attaches the bridge, then reads the own account and module health. Missing modules are only
    /// logged and do not block Ready. Clears the loading percent, then posts a "ready" event with
    /// the account as web-style JSON.
    /// </summary>
    private async Task OnSyncedAsync()
    {
        if (_page is not { } page) return;
        await page.EvaluateExpressionAsync("ZB.attach()");
        _me = await page.EvaluateExpressionAsync<WaMe>("ZB.me()");
        var health = await page.EvaluateExpressionAsync<WaHealth>("ZB.health()");
        _webVersion = health.Version;
        _missing = health.Missing;
        if (_missing.Length > 0)
            log.LogWarning("WhatsApp Web {Version} is missing modules {Missing}; some features may not work until the bridge is updated",
                _webVersion, string.Join(", ", _missing));
        _loading = null;
        SetStatus(WaStatus.Ready, _me?.PushName);

        events.TryWrite(new WaEvent(AccountId, "ready", JsonSerializer.Serialize(_me, Json)));
    }

    /// <summary>
    /// Called by the bridge for every event it emits.
    /// </summary>
    private bool OnPageEvent(string type, string json)
    {
        try
        {
            // Malformed JSON or a missing property throws inside a case, which the catch below
            // logs and drops. The method returns true whatever the event.
            switch (type)
            {
                case "qr":
                    // In pair-code mode QR codes are ignored so the pair code stays on show.
                    if (_pairPhone is not null) break;
                    string? code = JsonDocument.Parse(json).RootElement.GetProperty("code").GetString();
                    _qr = code;
                    _qrImage = code is null ? null : RenderQr(code);
                    // The first QR changes the status. Later refreshed codes only raise
                    // StatusChanged with the new image, without going through SetStatus.
                    if (_status != WaStatus.WaitingForQr)
                        SetStatus(WaStatus.WaitingForQr, "Scan with WhatsApp > Linked devices");
                    else
                        StatusChanged?.Invoke(Snapshot());
                    break;

                case "synced":
                    // Runs off the callback so the page is not blocked while OnSyncedAsync calls
                    // back into it; a failing bridge call is reported instead of leaving the
                    // engine in Syncing.
                    _ = Task.Run(async () =>
                    {
                        try { await OnSyncedAsync(); }
                        catch (Exception ex) when (ex is not TargetClosedException)
                        {
                            log.LogWarning(ex, "Attaching after sync failed");
                            SetStatus(WaStatus.Failed, "Could not attach to WhatsApp Web: " + ex.Message);
                        }
                    });
                    break;

                case "loading":
                    var pEl = JsonDocument.Parse(json).RootElement.GetProperty("percent");
                    // A percent that is not a number is stored as null. Once Ready, loading
                    // updates no longer move the status back to Syncing.
                    _loading = pEl.ValueKind == JsonValueKind.Number ? pEl.GetInt32() : null;
                    if (_status != WaStatus.Ready) SetStatus(WaStatus.Syncing, $"Loading messages {_loading}%");
                    break;

                case "state":
                    string? st = JsonDocument.Parse(json).RootElement.GetProperty("state").GetString();
                    // CONFLICT fails the engine. TIMEOUT and UNLAUNCHED move Ready back to
                    // Syncing, and CONNECTED restores Ready only from Syncing and only once _me is
                    // set by OnSyncedAsync.
                    if (st == "CONFLICT")
                        SetStatus(WaStatus.Failed, "WhatsApp is open in another browser. Close it or press Reconnect.");
                    else if (st is "TIMEOUT" or "UNLAUNCHED")
                    {
                        if (_status == WaStatus.Ready) SetStatus(WaStatus.Syncing, "Reconnecting to phone");
                    }
                    else if (st == "CONNECTED" && _status == WaStatus.Syncing && _me is not null)
                        SetStatus(WaStatus.Ready, _me.PushName);
                    break;

                case "logout":
                    _me = null;
                    SetStatus(WaStatus.LoggedOut, "Logged out from the phone");
                    break;

                default:
                    // Any other event type goes to the channel unchanged, with its raw JSON.
                    events.TryWrite(new WaEvent(AccountId, type, json));
                    break;
            }
        }
        catch (Exception ex) { log.LogWarning(ex, "bad bridge event {Type}", type); }
        return true;
    }

    /// <summary>
    /// Low error correction at 8 pixels per module, returned as a PNG data URL ready for an image
    /// source.
    /// </summary>
    private static string RenderQr(string text)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.L);
        byte[] png = new PngByteQRCode(data).GetGraphic(8);
        return "data:image/png;base64," + Convert.ToBase64String(png);
    }
    #endregion
}

/// <summary>Thrown when something tries to use the phone while it is not linked and connected.</summary>
public class WaNotReadyException(WaStatus status)
    : InvalidOperationException($"WhatsApp is not connected (status: {status}). Open Settings > WhatsApp to link your phone.");

/// <summary>
/// Thrown by ResolveChatIdAsync when the lookup returns null. The message prefixes the digits with
/// "+".
/// </summary>
public class WaNotOnWhatsAppException(string phone) : InvalidOperationException($"+{phone} is not on WhatsApp.");
