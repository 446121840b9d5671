// Stand-in for the Edge WebView2 runtime (Microsoft.Web.WebView2), which these machines lack: the
// members Lift 3D calls, handing the browser's work to Debian's chromium over its DevTools protocol.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core;

public class WebView2RuntimeNotFoundException(string message) : Exception(message);

public enum CoreWebView2WebResourceContext { All }

public enum CoreWebView2WebResourceRequestSourceKinds { All }

public sealed class CoreWebView2Environment
{
    private readonly Process _browser;

    private CoreWebView2Environment(Process browser, string devTools)
    {
        _browser = browser;
        DevTools = devTools;
    }

    internal string DevTools { get; }

    /// <summary>Starts headless chromium with its data in userDataFolder.</summary>
    public static async Task<CoreWebView2Environment> CreateAsync(string userDataFolder = null)
    {
        var found = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var browser = new Process
        {
            // chromium ends when this program's end closes the shell's standard input, however it ends.
            StartInfo = new ProcessStartInfo("/bin/sh", "-c \"command -v chromium > /dev/null || exit 1; chromium \\\"$@\\\" & read x; kill $!\" sh --headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync --remote-debugging-port=0 \"--user-data-dir=" + userDataFolder + "\" about:blank")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
            },
        };
        browser.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) found.TrySetException(new WebView2RuntimeNotFoundException("chromium is not installed, or ended before it was ready"));
            else if (e.Data.StartsWith("DevTools listening on ")) found.TrySetResult(e.Data.Substring(22).Trim());
        };
        browser.Start();
        browser.BeginErrorReadLine();
        return new CoreWebView2Environment(browser, await found.Task);
    }

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) =>
        new(content, statusCode, reasonPhrase, headers);

    internal void Close()
    {
        try
        {
            _browser.StandardInput.Close();
        }
        catch (Exception) { }
    }
}

public sealed record CoreWebView2WebResourceResponse(Stream Content, int StatusCode, string ReasonPhrase, string Headers);

/// <summary>
/// Only the URI is carried; WebView2's request also has Method, Headers and Content.
/// </summary>
public sealed record CoreWebView2WebResourceRequest(string Uri);

public sealed class CoreWebView2WebResourceRequestedEventArgs(string uri) : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; } = new(uri);
    public CoreWebView2WebResourceResponse Response { get; set; }
}

public sealed class CoreWebView2WebMessageReceivedEventArgs(string json) : EventArgs
{
    /// <summary>The string the page posted; throws, as WebView2 does, when it posted something else.</summary>
    public string TryGetWebMessageAsString() =>
        JsonNode.Parse(json) is JsonValue v && v.TryGetValue(out string s) ? s : throw new ArgumentException("The message posted is not a string.");
}

public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public bool Handled { get; set; }
}

/// <summary>
/// Empty in this stub, unlike WebView2's, which at least tells the kind of failure.
/// </summary>
public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs;

/// <summary>
/// These settings are only stored: nothing in this stub reads them, whereas WebView2 applies them
/// to the page.
/// </summary>
public sealed class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
    public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    public bool IsZoomControlEnabled { get; set; }
    public bool AreDefaultContextMenusEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; }
}

/// <summary>One page in chromium, driven over a DevTools session. Its events are raised on the control's UI thread.</summary>
public sealed class CoreWebView2
{
    private const string Binding = "__webview2Post";
    private readonly ClientWebSocket _ws = new();
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonObject>> _calls = new();
    private readonly List<string> _filters = [];
    private readonly WinForms.WebView2 _view;
    private Task _sending = Task.CompletedTask;
    private string _target, _session;
    private int _next;

    internal CoreWebView2(CoreWebView2Environment environment, WinForms.WebView2 view)
    {
        Environment = environment;
        _view = view;
    }

    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Settings Settings { get; } = new();

    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

    internal async Task AttachAsync()
    {
        await _ws.ConnectAsync(new Uri(Environment.DevTools), CancellationToken.None);
        _ = Task.Run(ReceiveAsync);
        await Send("Target.setDiscoverTargets", new JsonObject { ["discover"] = true }, page: false);
        _target = (string)(await Send("Target.createTarget", new JsonObject { ["url"] = "about:blank" }, page: false))["targetId"];
        _session = (string)(await Send("Target.attachToTarget", new JsonObject { ["targetId"] = _target, ["flatten"] = true }, page: false))["sessionId"];
        await Send("Runtime.enable");
        await Send("Runtime.addBinding", new JsonObject { ["name"] = Binding });
        await Send("Page.addScriptToEvaluateOnNewDocument", new JsonObject
        {
            ["source"] = "(window.chrome = window.chrome || {}).webview = { postMessage: m => " + Binding + "(JSON.stringify(m) ?? 'null') };",
        });
        await Send("Page.enable");
        await Send("Emulation.setFocusEmulationEnabled", new JsonObject { ["enabled"] = true });
        await EnableFetch();
        await Resize(_view.Width, _view.Height);
        await Send("Page.startScreencast", new JsonObject { ["format"] = "jpeg", ["quality"] = 90 });
    }

    /// <summary>
    /// The context and source kinds are ignored: every request whose URL matches the pattern goes
    /// to WebResourceRequested, whatever its kind, whereas WebView2 filters on both.
    /// </summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext, CoreWebView2WebResourceRequestSourceKinds requestSourceKinds)
    {
        _filters.Add(uri);
        _ = EnableFetch();
    }

    public void Navigate(string uri) => _ = Send("Page.navigate", new JsonObject { ["url"] = uri });

    public void Reload() => _ = Send("Page.reload");

    /// <summary>The script's result as JSON text; null for undefined, and when the script fails.</summary>
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        var r = await Send("Runtime.evaluate", new JsonObject { ["expression"] = javaScript, ["returnByValue"] = true });
        return r["result"]?["value"]?.ToJsonString() ?? "null";
    }

    internal Task Resize(int width, int height) => Send("Emulation.setDeviceMetricsOverride", new JsonObject
    {
        ["width"] = Math.Max(width, 1),
        ["height"] = Math.Max(height, 1),
        ["deviceScaleFactor"] = 1,
        ["mobile"] = false,
    });

    internal void Input(string method, JsonObject args) => _ = Send(method, args);

    // Every document of the page is paused, for NavigationStarting, and so is every request
    // that a filter names, for WebResourceRequested.
    private Task EnableFetch() => Send("Fetch.enable", new JsonObject
    {
        ["patterns"] = new JsonArray(_filters.Select(f => (JsonNode)new JsonObject { ["urlPattern"] = f })
            .Append(new JsonObject { ["urlPattern"] = "*", ["resourceType"] = "Document" }).ToArray()),
    });

    private void Paused(JsonObject p)
    {
        var id = (string)p["requestId"];
        var url = (string)p["request"]["url"];
        if ((string)p["resourceType"] == "Document" && (string)p["frameId"] == _target)
        {
            var navigation = new CoreWebView2NavigationStartingEventArgs(url);
            NavigationStarting?.Invoke(this, navigation);
            if (navigation.Cancel)
            {
                _ = Send("Fetch.failRequest", new JsonObject { ["requestId"] = id, ["errorReason"] = "Aborted" });
                return;
            }
        }
        var request = new CoreWebView2WebResourceRequestedEventArgs(url);
        if (_filters.Any(f => Regex.IsMatch(url, "^" + Regex.Escape(f).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase)))
            WebResourceRequested?.Invoke(this, request);
        var r = request.Response;
        if (r == null)
        {
            _ = Send("Fetch.continueRequest", new JsonObject { ["requestId"] = id });
            return;
        }
        using var body = new MemoryStream();
        r.Content.CopyTo(body);
        _ = Send("Fetch.fulfillRequest", new JsonObject
        {
            ["requestId"] = id,
            ["responseCode"] = r.StatusCode,
            ["responsePhrase"] = r.ReasonPhrase,
            ["responseHeaders"] = new JsonArray(r.Headers.Split('\n').Where(h => h.Contains(':')).Select(h => (JsonNode)new JsonObject
            {
                ["name"] = h.Substring(0, h.IndexOf(':')).Trim(),
                ["value"] = h.Substring(h.IndexOf(':') + 1).Trim(),
            }).ToArray()),
            ["body"] = Convert.ToBase64String(body.ToArray()),
        });
    }

    private void Dispatch(JsonObject m)
    {
        if (m["id"] != null)
        {
            if (_calls.TryRemove((int)m["id"], out var call)) call.TrySetResult(m["result"] as JsonObject ?? new JsonObject());
            return;
        }
        var p = m["params"] as JsonObject;
        switch ((string)m["method"])
        {
            case "Fetch.requestPaused":
                OnUi(() => Paused(p));
                break;
            case "Runtime.bindingCalled" when (string)p["name"] == Binding:
                OnUi(() => WebMessageReceived?.Invoke(this, new((string)p["payload"])));
                break;
            case "Page.screencastFrame":
                _ = Send("Page.screencastFrameAck", new JsonObject { ["sessionId"] = (int)p["sessionId"] });
                // GDI+ is only used on the UI thread.
                var frame = new MemoryStream(Convert.FromBase64String((string)p["data"]));
                OnUi(() => _view.ShowFrame(Image.FromStream(frame)));
                break;
            case "Target.targetCreated" when (string)p["targetInfo"]["openerId"] == _target:
                OnUi(() =>
                {
                    var e = new CoreWebView2NewWindowRequestedEventArgs();
                    NewWindowRequested?.Invoke(this, e);
                    // Here the new page is already open when the event is raised, and it is closed
                    // afterwards when Handled is set; WebView2 raises the event before any window
                    // opens, and here a page left unhandled is never shown.
                    if (e.Handled) _ = Send("Target.closeTarget", new JsonObject { ["targetId"] = p["targetInfo"]["targetId"].DeepClone() }, page: false);
                });
                break;
            // Only a crash of this page raises ProcessFailed; chromium ending raises nothing,
            // whereas WebView2 also reports the browser process exiting.
            case "Target.targetCrashed" when (string)p["targetId"] == _target:
                OnUi(() => ProcessFailed?.Invoke(this, new()));
                break;
        }
    }

    private void OnUi(Action a)
    {
        if (!_view.IsDisposed) _view.BeginInvoke(a);
    }

    private Task<JsonObject> Send(string method, JsonObject args = null, bool page = true)
    {
        var id = Interlocked.Increment(ref _next);
        var done = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        _calls[id] = done;
        var m = new JsonObject { ["id"] = id, ["method"] = method, ["params"] = args ?? new JsonObject() };
        if (page) m["sessionId"] = _session;
        var bytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(m.ToJsonString()));
        // One message at a time goes out, in the order sent.
        lock (_calls)
            _sending = _sending.ContinueWith(_ => _ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None)).Unwrap()
                .ContinueWith(t => { if (t.IsFaulted) done.TrySetResult(new JsonObject()); });
        return done.Task;
    }

    private async Task ReceiveAsync()
    {
        var buffer = new byte[1 << 16];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var m = JsonNode.Parse(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length)) as JsonObject;
                message.SetLength(0);
                try
                {
                    Dispatch(m);
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
        foreach (var call in _calls.Values) call.TrySetResult(new JsonObject());
    }
}
