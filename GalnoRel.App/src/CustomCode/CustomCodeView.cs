using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using GalnoRel.App.Kiosk;
using GalnoRel.Core;
using GalnoRel.Core.CustomCode;
using GalnoRel.Core.Models;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace GalnoRel.App.CustomCode;

/// <summary>
/// A Custom Code screen in the kiosk: the screen's own page, full screen in a WebView2, with
/// <c>window.booth</c> answered by the booth.
///
/// The page talks to the booth through the API script (booth-api.js, put on every page before
/// its own scripts). It posts <c>{ id, cmd, args }</c>; the booth answers
/// <c>{ id, ok: true, result }</c> or <c>{ id, ok: false, error }</c>. While the page shows the live
/// view the booth also posts <c>{ frame }</c>, each frame as a JPEG data url. Commands the
/// booth's own machinery runs go through <see cref="CustomCodeBridge.Translate"/>; the questions in
/// <see cref="CustomCodeBridge.HostCommands"/> are answered here.
///
/// The page sees only https://booth.example/: its file and the others in the profile's code
/// folder, and the media library under media/. Every other request is refused, and nothing
/// reaches the network.
/// </summary>
internal sealed class CustomCodeView : IDisposable
{
    private const string Origin = CustomCodeHost.Origin;

    private readonly Profile _profile;
    private readonly BoothStateMachine _booth;
    private readonly Border _host;
    private readonly Action<string> _log;
    private readonly Action<bool> _repost;
    private readonly Action _framesWanted;
    private WebView2? _view;
    private Screen? _screen;
    private bool _disposed;
    private long _lastFrameAt;
    private int _framePending;

    /// <param name="host">Where the page is shown, over the whole screen.</param>
    /// <param name="log">A line for the event log.</param>
    /// <param name="repost">The guest's answer to "OK to repost", as the phone keyboard records it.</param>
    /// <param name="framesWanted">Called when the page starts or stops wanting the camera.</param>
    public CustomCodeView(Profile profile, BoothStateMachine booth, Border host, Action<string> log,
        Action<bool> repost, Action framesWanted)
    {
        _profile = profile;
        _booth = booth;
        _host = host;
        _log = log;
        _repost = repost;
        _framesWanted = framesWanted;
    }

    /// <summary>Whether the page is showing the live view, and so needs the camera's frames.</summary>
    public bool WantsFrames { get; private set; }

    /// <summary>Opens <paramref name="screen"/>'s page. A page that can't open moves the guest on.</summary>
    public async void Show(Screen screen)
    {
        // A redraw of the screen already up (its rules changed) leaves the page as it is.
        if (ReferenceEquals(_screen, screen) && _view is not null) return;
        _screen = screen;
        WantsFrames = false;
        _host.Visibility = Visibility.Visible;
        try
        {
            if (_view is null)
            {
                var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GalnoRel", "webview2-booth");
                var environment = await CoreWebView2Environment.CreateAsync(null, data);
                var view = new WebView2();
                _host.Child = view;
                await view.EnsureCoreWebView2Async(environment);
                LockDown(view.CoreWebView2);
                _view = view;
            }
            // The booth may have moved on while the browser started.
            if (_disposed || !ReferenceEquals(_screen, screen)) return;
            _view.CoreWebView2.Navigate(Origin + string.Join('/', PageFile(screen).Split('/').Select(Uri.EscapeDataString))
                + "?t=" + Environment.TickCount64);
        }
        catch (Exception ex)
        {
            _log($"The page of '{screen.Id}' could not start: {ex.Message}. It needs the Microsoft Edge WebView2 runtime.");
            try { await _booth.LeaveBrokenCustomCodeAsync(screen); }
            catch (Exception leaving) { App.LogHandled(leaving, "Leaving a broken Custom Code page"); }
        }
    }

    /// <summary>
    /// One camera frame, from the camera's thread. Passed to the page about twelve times a
    /// second while it shows the live view, never more than one at a time.
    /// </summary>
    public void OfferFrame(byte[] jpeg)
    {
        if (!WantsFrames || _disposed) return;
        var now = Environment.TickCount64;
        if (now - Interlocked.Read(ref _lastFrameAt) < 80 || Interlocked.CompareExchange(ref _framePending, 1, 0) != 0) return;
        Interlocked.Exchange(ref _lastFrameAt, now);
        var frame = DataUrl(jpeg);
        _host.Dispatcher.BeginInvoke(new Action(() =>
        {
            Interlocked.Exchange(ref _framePending, 0);
            if (WantsFrames && !_disposed) Post(new { frame });
        }));
    }

    public void Dispose()
    {
        _disposed = true;
        WantsFrames = false;
        _view?.Dispose();
        _view = null;
        _host.Child = null;
        _host.Visibility = Visibility.Collapsed;
    }

    /// <summary>The page's file within the code folder: a "code/" prefix dropped, any other folder
    /// left to the file's own name, as the editor's preview does.</summary>
    private static string PageFile(Screen screen)
    {
        var file = screen.CustomCode!.File.Replace('\\', '/');
        return file.StartsWith("code/", StringComparison.OrdinalIgnoreCase) ? file[5..] : Path.GetFileName(file);
    }

    private void LockDown(CoreWebView2 core)
    {
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        core.DownloadStarting += (_, e) => e.Cancel = true;
        core.NavigationStarting += (_, e) =>
        {
            if (!e.Uri.StartsWith(Origin, StringComparison.OrdinalIgnoreCase) && e.Uri != "about:blank") e.Cancel = true;
        };
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) =>
        {
            var uri = e.Request.Uri;
            if (uri.StartsWith(Origin, StringComparison.OrdinalIgnoreCase))
                e.Response = Serve(core.Environment, uri);
            else if (!uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && !uri.StartsWith("blob:", StringComparison.OrdinalIgnoreCase))
                e.Response = core.Environment.CreateWebResourceResponse(null, 403, "Blocked", "");
        };
        core.WebMessageReceived += (_, e) => Take(e.WebMessageAsJson);
        _ = core.AddScriptToExecuteOnDocumentCreatedAsync(
            "window.addEventListener('error', function (e) { window.chrome.webview.postMessage({ id: 0, cmd: 'pageError', args: { message: e.message } }); });\n" +
            ApiScript());
    }

    /// <summary>The API script the editor's preview uses too, from the program's own resources.</summary>
    private static string ApiScript()
    {
        using var reader = new StreamReader(CustomCodeHost.Resource("CustomCode.booth-api.js"));
        return reader.ReadToEnd();
    }

    /// <summary>A file of the page's, from the code folder or the media library; 404 for anything else.</summary>
    private CoreWebView2WebResourceResponse Serve(CoreWebView2Environment environment, string uri)
    {
        var root = _profile.SourceDirectory ?? "";
        return CustomCodeHost.Serve(environment, uri, Path.Combine(root, "code"), Path.Combine(root, "media"));
    }

    /// <summary>One message from the page.</summary>
    private async void Take(string json)
    {
        long id;
        string command;
        JsonElement args;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (!root.TryGetProperty("cmd", out var cmd) || cmd.ValueKind != JsonValueKind.String) return;
            id = root.TryGetProperty("id", out var number) && number.TryGetInt64(out var n) ? n : 0;
            command = cmd.GetString()!;
            args = root.TryGetProperty("args", out var given) ? given.Clone() : default;
        }
        catch (JsonException)
        {
            return;
        }

        if (_screen is not { } screen || _disposed) return;
        try
        {
            var result = await AnswerAsync(screen, command, args);
            Post(new { id, ok = true, result });
        }
        catch (Exception ex)
        {
            Post(new { id, ok = false, error = ex.Message });
        }
    }

    private async Task<object?> AnswerAsync(Screen screen, string command, JsonElement args)
    {
        var step = CustomCodeBridge.Translate(command, args, _profile);
        if (step.Error is { } error) throw new InvalidOperationException(error);
        switch (step.HostCommand)
        {
            case "ready":
                return Info();
            case "get":
                return _booth.ValueOf(Text(args, "name") ?? "");
            case "photos":
                return _booth.OutputPhotos.Select(DataUrl).ToList();
            case "preview":
                return _booth.TryGetSessionImage() is { } strip ? DataUrl(strip) : null;
            case "liveView":
            case "stopLiveView":
                WantsFrames = command == "liveView";
                _framesWanted();
                return null;
            case "next":
                var next = screen.CustomCode?.NextScreenId is { Length: > 0 } target
                    ? new BoothAction { Type = ActionType.GoToScreen, Target = target }
                    : new BoothAction { Type = ActionType.ReturnToIdle };
                await Run(screen, [next]);
                return null;
            case "pageError":
                _log($"The page of '{screen.Id}' hit an error: {Text(args, "message")}");
                await _booth.LeaveBrokenCustomCodeAsync(screen);
                return null;
        }

        if (step.Recipient is { } recipient) _booth.SetDeliveryRecipient(recipient);
        if (step.Repost is { } repost) _repost(repost);
        var paidBefore = _booth.PaymentsThisVisit;
        await Run(screen, step.Actions);
        return command switch
        {
            "capture" or "retake" when _booth.OutputPhotos.Count > 0 => new
            {
                index = _booth.OutputPhotos.Count - 1,
                url = DataUrl(_booth.OutputPhotos[^1]),
                remaining = Math.Max(0, _profile.Session.PhotoCount - _booth.OutputPhotos.Count),
            },
            "pay" => new
            {
                approved = _booth.PaymentsThisVisit > paidBefore,
                amount = _profile.PaymentOptions.FindCustomPrice(Text(args, "priceId") ?? "")?.Amount ?? 0m,
            },
            _ => null,
        };
    }

    private async Task Run(Screen screen, IReadOnlyList<BoothAction> actions)
    {
        if (!await _booth.RunCustomCodeStepsAsync(screen, actions))
            throw new InvalidOperationException("The booth has already left this page.");
    }

    /// <summary>What booth.ready() answers: this booth's ids, as the editor's preview pretends them.</summary>
    private object Info() => new
    {
        apiVersion = CustomCodeBridge.ApiVersion,
        boothName = _profile.Name,
        screen = new { width = _profile.Display.ResolutionWidth, height = _profile.Display.ResolutionHeight },
        photoCount = _profile.Session.PhotoCount,
        designs = _profile.StripDesigns.Select(d => new { id = d.Key, name = d.Key, colors = new[] { d.Value.BackgroundColor, "#101828" } }),
        filters = CustomCodeBridge.FilterIds(_profile).Select(id => new
        {
            id,
            name = Profile.IsOriginalFilter(id) ? "Original" : _profile.Filters[id],
        }),
        aiLooks = CustomCodeBridge.AiLooks(_profile).Select(l => new { id = l.Id, name = l.Name }),
        media = CustomCodeBridge.Media(_profile),
        prices = _profile.PaymentOptions.CustomPrices.Where(p => p.Amount > 0).Select(p => new { id = p.Id, name = p.Name, amount = p.Amount }),
        screens = CustomCodeBridge.ScreenNames(_profile),
        values = _booth.SavedValues,
    };

    private void Post(object message)
    {
        if (_view?.CoreWebView2 is { } core) core.PostWebMessageAsJson(JsonSerializer.Serialize(message));
    }

    private static string DataUrl(byte[] jpeg) => "data:image/jpeg;base64," + Convert.ToBase64String(jpeg);

    private static string? Text(JsonElement args, string name) =>
        args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
