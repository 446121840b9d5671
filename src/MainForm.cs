/*
 * Hosts a single-page web app in a WebView2 control and acts as its native side. Page files are
 * served from resources embedded in the assembly under a private host name. The page talks back by
 * posting JSON messages that carry an id and an action, and Handle answers each one by calling a
 * page-side reply function with the same id. Files to open wait in a pending list until the page
 * reports it is ready. Preferences and a recent-files list are kept in memory and mirrored to JSON
 * files in the settings folder, and closing a drawing or the window first asks the page whether it
 * has unsaved changes.
 */
#pragma warning disable CA1416 // Lift 3D is Windows-only
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Lift3D;

/// <summary>One window holding the host page in WebView2. The page asks the host for
/// recent files and settings, and for opening, saving, copying and closing.
/// Everything is answered here in C#.</summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Host name the page is loaded from. No network is involved: every request under it is
    /// answered from embedded resources, and navigation anywhere else is cancelled.
    /// </summary>
    private const string Host = "lift3d.valnovik";

    private readonly WebView2 _web = new()
    {
        Dock = DockStyle.Fill,
    };

    private readonly MenuStrip _menu = new();
    private readonly ToolStripMenuItem _recent = new("Open Recent");

    /// <summary>
    /// Both JSON files live in the settings folder; they are read once in the constructor and
    /// rewritten after each change.
    /// </summary>
    private string PrefsFile => Path.Combine(Program.Paths.SettingsDir, "prefs.json");
    private string RecentFile => Path.Combine(Program.Paths.SettingsDir, "recent.json");

    /// <summary>
    /// Maps a file extension to the Content-Type sent with an embedded resource. Lookup ignores
    /// case, so ".JS" matches, and any extension not listed is served as application/octet-stream.
    /// </summary>
    private static readonly Dictionary<string, string> WebTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8",
        [".js"] = "text/javascript; charset=utf-8",
        [".css"] = "text/css; charset=utf-8",
        [".json"] = "application/json; charset=utf-8",
        [".png"] = "image/png",
        [".svg"] = "image/svg+xml",
        [".ttf"] = "font/ttf",
        [".pfb"] = "application/octet-stream",
        [".txt"] = "text/plain; charset=utf-8",
    };

    /// <summary>
    /// Set when the page sends its "ready" message and cleared when CloseDrawing reloads the page;
    /// while false, OpenPath queues paths in _pending instead of sending them.
    /// </summary>
    private bool _ready;
    private bool _dirty;
    /// <summary>
    /// Set just before the second Close call in OnFormClosing, so the close that follows passes
    /// straight through instead of asking again.
    /// </summary>
    private bool _closingAsked;
    private JsonObject _prefs = new();
    private List<string> _recents = [];
    /// <summary>
    /// Window state saved on entering full screen and restored on leaving it.
    /// </summary>
    private FormWindowState _beforeFull;
    /// <summary>
    /// Paths waiting for the page to become ready, in arrival order; the "ready" message flushes
    /// and empties this list.
    /// </summary>
    private readonly List<string> _pending = [];
    /// <summary>
    /// Paths written through the save dialog in this session, compared ignoring case. Together with
    /// the recent list, they decide which paths the page may reveal or open.
    /// </summary>
    private readonly HashSet<string> _saved = new(StringComparer.OrdinalIgnoreCase);

    public MainForm()
    {
        Text = "Lift 3D";
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        ClientSize = new Size(1400, 880);
        MinimumSize = new Size(900, 600);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Valnovik.Common.AppIcon.ForWindow();
        BackColor = Color.FromArgb(16, 20, 29);
        _web.DefaultBackgroundColor = BackColor;
        KeyPreview = true;

        // A missing, unreadable or malformed prefs file, or one whose root is not an object,
        // leaves the preferences empty rather than stopping startup.
        try
        {
            if (File.Exists(PrefsFile))
                _prefs = JsonNode.Parse(File.ReadAllText(PrefsFile)) as JsonObject ?? new();
        }
        catch (Exception) { }
        try
        {
            // Recent entries whose file no longer exists are dropped on load. A null entry becomes
            // an empty string, which File.Exists rejects, and any error leaves the list empty.
            if (File.Exists(RecentFile))
                _recents = (JsonNode.Parse(File.ReadAllText(RecentFile)) as JsonArray ?? new())
                    .Select(n => n?.GetValue<string>() ?? "").Where(File.Exists).ToList();
        }
        catch (Exception) { }

        BuildMenu();
        Controls.Add(_web);
        Controls.Add(_menu);
        MainMenuStrip = _menu;
        AllowDrop = true;

        // WebView2 setup starts only when the form loads, so a file named on the command line
        // cannot be sent yet and is queued instead.
        Load += async (_, _) => await StartAsync();
        if (Program.FileToOpen != null) _pending.Add(Program.FileToOpen);
    }

    /// <summary>Another copy handed its file over; come to the front and open it.</summary>
    public void ComeForward()
    {
        // Restores a minimized window before showing and activating it, so the window really comes
        // to the front.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        Activate();
        try
        {
            // The hand-over file holds one path and is deleted after reading, so the same request
            // is not opened twice. The path is opened only if it still exists, and errors are
            // ignored.
            if (File.Exists(Program.HandOver))
            {
                var path = File.ReadAllText(Program.HandOver).Trim();
                File.Delete(Program.HandOver);
                if (File.Exists(path)) OpenPath(path);
            }
        }
        catch (Exception) { }
    }

    // MARK: menu

    private ToolStripMenuItem Item(string text, string cmd = null, string keys = "", Action act = null)
    {
        // ShortcutKeyDisplayString only sets the text shown beside the item; no ShortcutKeys are
        // assigned here.
        var it = new ToolStripMenuItem(text) { ShortcutKeyDisplayString = keys };
        it.Click += (_, _) =>
        {
            // A supplied action takes precedence; otherwise the command name is passed to the
            // page's menu function. With neither, a click does nothing.
            if (act != null) act();
            else if (cmd != null) Js("Lift.menu('" + cmd + "')");
        };
        return it;
    }

    private void BuildMenu()
    {
        _menu.RenderMode = ToolStripRenderMode.System; // plain system menu bar
        // The submenu is rebuilt each time it opens, so files deleted since the last look drop
        // out. The first fill, at build time, gives it items before it is ever opened.
        _recent.DropDownOpening += (_, _) => FillRecent();
        FillRecent();

        var file = new ToolStripMenuItem("&File")
        {
            DropDownItems =
            {
                Item("Open…", "open", "Ctrl+O"),
                _recent,
                Item("Close Drawing", act: () => CloseDrawing(), keys: "Ctrl+W"),
                new ToolStripSeparator(),
                Item("Save Project…", "project", "Ctrl+S"),
                Item("Clean Up Drawing…", "clean", "Ctrl+Alt+K"),
                new ToolStripSeparator(),
                Item("Export PNG 4×", "png4", "Ctrl+E"),
                Item("Copy Image", "copy", "Ctrl+Shift+C"),
                Item("Export Vector PDF…", "pdf", "Ctrl+Shift+P"),
                Item("Export PDF - Route and Legend Editable…", "pdfh"),
                Item("Save Tour as Web Page…", "tour", "Ctrl+Shift+S"),
                Item("Save Tour as Classic Web Page…", "tourclassic"),
                Item("Save Tour as PDF…", "tourpdf"),
                new ToolStripSeparator(),
                Item("Export 3D Model for PowerPoint (GLB)…", "glb"),
                Item("Export 3D Model (USDZ)…", "usdz"),
                Item("Export Video Clip…", "video"),
                new ToolStripSeparator(),
                Item("Exit", act: Close, keys: "Alt+F4"),
            },
        };

        var edit = new ToolStripMenuItem("&Edit")
        {
            DropDownItems =
            {
                Item("Undo", "undo", "Ctrl+Z"),
                Item("Redo", "redo", "Ctrl+Shift+Z"),
                new ToolStripSeparator(),
                Item("Group", "group", "Ctrl+G"),
                Item("Ungroup", "ungroup", "Ctrl+Shift+G"),
                new ToolStripMenuItem("Arrange")
                {
                    DropDownItems =
                    {
                        Item("Bring to Front", "front", "Ctrl+Shift+]"),
                        Item("Bring Forward", "forward", "Ctrl+]"),
                        Item("Send Backward", "backward", "Ctrl+["),
                        Item("Send to Back", "back", "Ctrl+Shift+["),
                    },
                },
                new ToolStripSeparator(),
                Item("Cut", act: () => EditCmd("cut"), keys: "Ctrl+X"),
                Item("Copy", act: () => EditCmd("copy"), keys: "Ctrl+C"),
                Item("Paste", act: () => EditCmd("paste"), keys: "Ctrl+V"),
                Item("Duplicate", "duplicate", "Ctrl+D"),
                new ToolStripSeparator(),
                Item("Settings…", "prefs", "Ctrl+,"),
                Item("Licence…", act: () => Js("window.ObviVik && ObviVik.show()")),
            },
        };

        var view = new ToolStripMenuItem("&View")
        {
            DropDownItems =
            {
                Item("Fit to Window", "fit", "F"),
                Item("Play Rise", "rise", "R"),
                Item("Turntable Spin", "spin"),
                Item("Walk Through", "walk", "Ctrl+J"),
                new ToolStripSeparator(),
                Item("Full Screen", act: ToggleFull, keys: "F11"),
            },
        };

        var help = new ToolStripMenuItem("&Help")
        {
            DropDownItems = { Item("About Lift 3D", act: About) },
        };

        _menu.Items.AddRange([file, edit, view, help]);
    }

    /// <summary>
    /// Tries the page's edit handler first. If there is no handler, or it returns a falsy value, it
    /// falls back to the document's built-in execCommand, so cut, copy and paste still reach text
    /// fields.
    /// </summary>
    private void EditCmd(string c) => Js("(window.Lift && Lift.edit && Lift.edit('" + c + "')) || document.execCommand('" + c + "')");

    private void FillRecent()
    {
        _recent.DropDownItems.Clear();
        // Shows at most ten existing files. Each item's tooltip carries the full path, and
        // clicking goes through OpenPath, so the file is queued if the page is not ready.
        foreach (var p in _recents.Where(File.Exists).Take(10))
        {
            var it = new ToolStripMenuItem(Path.GetFileName(p)) { ToolTipText = p };
            it.Click += (_, _) => OpenPath(p);
            _recent.DropDownItems.Add(it);
        }
        // With no usable entries a disabled placeholder is shown. Otherwise a separator is added,
        // plus a Clear Menu item that empties the list and writes the empty list to disk.
        if (_recent.DropDownItems.Count == 0)
            _recent.DropDownItems.Add(new ToolStripMenuItem("No Recent Drawings") { Enabled = false });
        else
        {
            _recent.DropDownItems.Add(new ToolStripSeparator());
            var it = new ToolStripMenuItem("Clear Menu");
            it.Click += (_, _) => { _recents.Clear(); SaveRecents(); };
            _recent.DropDownItems.Add(it);
        }
    }

    /// <summary>
    /// Moves the path to the front, removing any copy that differs only in case, and trims the list
    /// to ten. Example: with [a, b, c], noting B gives [B, a, c].
    /// </summary>
    private void NoteRecent(string path)
    {
        _recents.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        _recents.Insert(0, path);
        if (_recents.Count > 10) _recents.RemoveRange(10, _recents.Count - 10);
        SaveRecents();
    }

    private void SaveRecents()
    {
        try
        {
            Directory.CreateDirectory(Program.Paths.SettingsDir);
            // Saved as a plain JSON array of path strings, the same shape the constructor reads
            // back. Write failures are ignored, and the in-memory list stays current.
            File.WriteAllText(RecentFile, new JsonArray(_recents.Select(p => (JsonNode)JsonValue.Create(p)).ToArray()).ToJsonString());
        }
        catch (Exception) { }
    }

    private void ToggleFull()
    {
        // Any border other than None means the window is not yet full screen, so this branch
        // enters it. Leaving restores the sizable border, the menu bar and the saved window state.
        if (FormBorderStyle != FormBorderStyle.None)
        {
            _beforeFull = WindowState;
            _menu.Visible = false;
            FormBorderStyle = FormBorderStyle.None;
            // Undo any maximize so the borderless window is genuinely full screen, then maximize again.
            WindowState = FormWindowState.Normal;
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            _menu.Visible = true;
            WindowState = _beforeFull;
        }
    }

    private void About() => Valnovik.Common.ValnovikDialogs.Note(this, "About Lift 3D",
        "Lift 3D " + Program.Product.Version, "VALNOVIK™ ULTIMATE · valnovik.app\n\nPDF drawings to live 3D.\n\nPowerPoint and Windows are trademarks of Microsoft Corporation; Keynote is a trademark of Apple Inc. VALNOVIK is not affiliated with or endorsed by them.\n\nMade with three.js, PDF.js and fflate (open source; their licences are inside the app: web/lib/THIRD-PARTY-LICENSES.txt).\n\n© 2026 VALNOVIK. All rights reserved.");

    // MARK: the page host

    private async Task StartAsync()
    {
        try
        {
            // The browser profile is kept in a WebView2 folder under the local data directory,
            // created first so the environment has somewhere to write.
            var data = Path.Combine(Program.Paths.LocalDataDir, "WebView2");
            Directory.CreateDirectory(data);
            var env = await CoreWebView2Environment.CreateAsync(userDataFolder: data);
            await _web.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or COMException or IOException or UnauthorizedAccessException)
        {
            // Only a missing runtime or COM, I/O or access errors are caught here. The user is
            // told the runtime is needed and the page is never loaded, so later Js calls stay
            // no-ops.
            Valnovik.Common.ValnovikDialogs.Note(this, "Lift 3D", "Lift 3D needs Microsoft Edge WebView2",
                "Windows 10 and 11 normally have it. Install the free WebView2 Runtime from Microsoft (search for \"WebView2 Runtime\"), then open Lift 3D again.",
                TaskDialogIcon.Warning);
            return;
        }
        var cw = _web.CoreWebView2;
        // Dev tools, the status bar, browser shortcut keys, zoom, default context menus and
        // autofill are turned off, so the page behaves like part of the window.
        cw.Settings.AreDevToolsEnabled = false;
        cw.Settings.IsStatusBarEnabled = false;
        cw.Settings.AreBrowserAcceleratorKeysEnabled = false;
        cw.Settings.IsZoomControlEnabled = false;
        cw.Settings.AreDefaultContextMenusEnabled = false;
        cw.Settings.IsGeneralAutofillEnabled = false;
        // Routes every request under the private host, of any resource kind and from any source,
        // to the handler below.
        cw.AddWebResourceRequestedFilter("https://" + Host + "/*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
        cw.WebResourceRequested += (_, e) =>
        {
            // The URL path is mapped to an embedded resource. A miss returns a plain-text 404; a
            // hit returns the bytes with their type and no-store, so the page never uses a cached
            // copy.
            var data = ReadWeb(new Uri(e.Request.Uri).AbsolutePath, out var type);
            e.Response = data == null
                ? cw.Environment.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes("Not found")), 404, "Not found", "Content-Type: text/plain")
                : cw.Environment.CreateWebResourceResponse(new MemoryStream(data), 200, "OK", "Content-Type: " + type + "\nCache-Control: no-store");
        };
        cw.WebMessageReceived += (_, e) =>
        {
            try
            {
                // Messages are expected as JSON strings of the form {id, msg}, and a missing id
                // becomes 0. Handle is started without awaiting, so several requests can be in
                // flight at once. Non-string or malformed messages are dropped silently.
                var post = JsonNode.Parse(e.TryGetWebMessageAsString()) as JsonObject;
                if (post?["msg"] is JsonObject msg)
                    _ = Handle(post["id"]?.GetValue<int>() ?? 0, msg);
            }
            catch (Exception) { }
        };

        // Requests for new windows are marked handled without opening anything, and navigation is
        // cancelled unless it stays under the private host.
        cw.NewWindowRequested += (_, e) => e.Handled = true;
        cw.NavigationStarting += (_, e) =>
        {
            if (!e.Uri.StartsWith("https://" + Host + "/", StringComparison.OrdinalIgnoreCase)) e.Cancel = true;
        };
        // A failed browser process triggers a reload of the current page.
        cw.ProcessFailed += (_, _) => cw.Reload();
        cw.Navigate("https://" + Host + "/index.html");
    }

    private static byte[] ReadWeb(string path, out string type)
    {
        // Example: "/" gives an empty key and so "index.html"; "/js/main.js" gives the resource
        // "web/js/main.js", served as text/javascript.
        var key = Uri.UnescapeDataString(path).TrimStart('/');
        if (key.Length == 0) key = "index.html";
        // The type is assigned before any early return because an out parameter must be set on
        // every path.
        type = WebTypes.TryGetValue(Path.GetExtension(key), out var t) ? t : "application/octet-stream";
        // Any key containing ".." gets no resource.
        if (key.Contains("..")) return null;
        using var s = typeof(MainForm).Assembly.GetManifestResourceStream("web/" + key);
        // An unknown resource name gives null, which the request handler turns into a 404.
        if (s == null) return null;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    private void Js(string code)
    {
        // Does nothing before the WebView2 core exists. The script's result, and any failure, is
        // not awaited.
        if (_web.CoreWebView2 != null) _ = _web.CoreWebView2.ExecuteScriptAsync(code);
    }

    private void Reply(int id, JsonNode v)
    {
        // The reply is encoded twice: the value becomes JSON text, then that text becomes a
        // JavaScript string literal. Example: true with id 5 runs window.__liftReply(5, "true"),
        // so the page receives a string it parses itself; a null value sends "null".
        var json = v == null ? "null" : v.ToJsonString();
        Js("window.__liftReply(" + id + ", " + JsonValue.Create(json).ToJsonString() + ")");
    }

    private void OpenPath(string path)
    {
        // Before the page is ready the path is only queued; the "ready" message later replays the
        // queue through this method.
        if (!_ready) { _pending.Add(path); return; }
        try
        {
            // The file is recorded as recent only after it reads successfully. Its name and base64
            // bytes are passed to the page's open function as JSON string literals.
            var bytes = File.ReadAllBytes(path);
            NoteRecent(path);
            Js("Lift.openData(" + JsonValue.Create(Path.GetFileName(path)).ToJsonString() + ", " + JsonValue.Create(Convert.ToBase64String(bytes)).ToJsonString() + ")");
        }
        catch (Exception ex)
        {
            // Read errors are shown to the user with the exception text.
            Valnovik.Common.ValnovikDialogs.Note(this, "Lift 3D", "This file could not be opened", ex.Message, TaskDialogIcon.Warning);
        }
    }

    // Only files this window saved or listed as recent are opened or shown in Explorer.
    private bool IsKnownPath(string path) =>
        _saved.Contains(path) || _recents.Contains(path, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Picks the save dialog's filter from the suggested name's extension, ignoring case. Example:
    /// "plan.PDF" gives "PDF|*.pdf", and an unlisted extension gives all files.
    /// </summary>
    private static string FilterFor(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".png" => "PNG picture|*.png",
        ".pdf" => "PDF|*.pdf",
        ".html" => "Web page|*.html",
        ".glb" => "GLB 3D model|*.glb",
        ".usdz" => "USDZ 3D model|*.usdz",
        ".webm" => "Video|*.webm",
        ".mp4" => "Video|*.mp4",
        ".lift3d" => "Lift 3D project|*.lift3d",
        ".kbtup" => "KBTUP document|*.kbtup",
        _ => "All files|*.*",
    };

    // MARK: the page's questions, answered in C#

    private async Task Handle(int id, JsonObject m)
    {
        // A missing action becomes empty and falls through to the default null reply.
        var action = m["action"]?.GetValue<string>() ?? "";
        try
        {
            switch (action)
            {
                // Marks the page ready, then replays queued paths. Because _ready is already true,
                // each one is read and sent at once.
                case "ready":
                    _ready = true;
                    Reply(id, true);
                    foreach (var p in _pending) OpenPath(p);
                    _pending.Clear();
                    break;

                case "recent":
                    // Returns up to ten existing entries as objects holding the file name, folder
                    // and full path.
                    Reply(id, new JsonArray(_recents.Where(File.Exists).Take(10).Select(p => (JsonNode)new JsonObject
                    {
                        ["name"] = Path.GetFileName(p),
                        ["dir"] = Path.GetDirectoryName(p),
                        ["path"] = p,
                    }).ToArray()));
                    break;

                case "openRecent":
                    {
                        // Only existence is checked here, not IsKnownPath; the reply says whether
                        // opening began.
                        var p = m["path"]?.GetValue<string>() ?? "";
                        if (File.Exists(p)) { OpenPath(p); Reply(id, true); }
                        else Reply(id, false);
                        break;
                    }

                case "open":
                    using (var dlg = new OpenFileDialog
                    {
                        Filter = "Drawings and projects|*.pdf;*.svg;*.png;*.jpg;*.jpeg;*.webp;*.lift3d|All files|*.*",
                        Title = "Open a drawing",
                    })
                    {
                        // Cancel replies null. Otherwise the chosen file is read, recorded as
                        // recent and returned in the reply as name plus base64, instead of being
                        // pushed to the page the way OpenPath does.
                        if (dlg.ShowDialog(this) != DialogResult.OK) { Reply(id, null); break; }
                        var bytes = await File.ReadAllBytesAsync(dlg.FileName);
                        NoteRecent(dlg.FileName);
                        Reply(id, new JsonObject { ["name"] = Path.GetFileName(dlg.FileName), ["b64"] = Convert.ToBase64String(bytes) });
                    }
                    break;

                case "save":
                    {
                        var name = m["name"]?.GetValue<string>() ?? "Lift 3D";
                        // Bytes arrive as base64 and the page's name seeds the dialog. A missing
                        // name falls back to a default title, and missing data writes an empty
                        // file.
                        var bytes = Convert.FromBase64String(m["b64"]?.GetValue<string>() ?? "");
                        using var dlg = new SaveFileDialog
                        {
                            FileName = name,
                            Filter = FilterFor(name),
                            OverwritePrompt = true,
                            AddExtension = true,
                        };
                        if (dlg.ShowDialog(this) != DialogResult.OK) { Reply(id, null); break; }
                        await File.WriteAllBytesAsync(dlg.FileName, bytes);
                        _saved.Add(dlg.FileName);
                        // Only project files join the recent list and clear the dirty flag; other
                        // exports are just remembered in _saved. The reply is the chosen path, or
                        // null if the dialog was cancelled.
                        if (dlg.FileName.EndsWith(".lift3d", StringComparison.OrdinalIgnoreCase)) { NoteRecent(dlg.FileName); _dirty = false; }
                        Reply(id, dlg.FileName);
                        break;
                    }

                case "reveal":
                case "openFile":
                    {
                        var p = m["path"]?.GetValue<string>() ?? "";
                        // Both actions need an existing file that this window saved or lists as
                        // recent. Explorer's /select switch opens the file's folder with it
                        // selected, while openFile hands the file to its default program.
                        if (!File.Exists(p) || !IsKnownPath(p)) { Reply(id, false); break; }
                        if (action == "reveal") Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + p + "\"") { UseShellExecute = true });
                        else Process.Start(new ProcessStartInfo(p) { UseShellExecute = true });
                        Reply(id, true);
                        break;
                    }

                case "copyImage":
                    {
                        var bytes = Convert.FromBase64String(m["b64"]?.GetValue<string>() ?? "");
                        var obj = new DataObject();
                        // The clipboard gets the raw PNG bytes under "PNG" plus a Bitmap copy. The
                        // copy is made because an image from Image.FromStream depends on its
                        // stream, which is disposed here. Passing true keeps the data after the
                        // app exits.
                        obj.SetData("PNG", false, new MemoryStream(bytes));
                        using (var ms = new MemoryStream(bytes)) using (var img = Image.FromStream(ms)) obj.SetImage(new Bitmap(img));
                        Clipboard.SetDataObject(obj, true);
                        Reply(id, true);
                        break;
                    }

                case "kbtup":
                    // These actions always return the same fixed result here.
                    Reply(id, new JsonObject { ["ok"] = false, ["error"] = "KBTUP is a Mac app" });
                    break;

                case "shape":
                    Reply(id, new JsonArray());
                    break;

                case "prefs":
                    {
                        // A "set" with a null or missing value removes the key. Any other value is
                        // deep-cloned, because a JSON node can belong to only one parent and this
                        // one still sits in the message. The file is then rewritten and errors are
                        // ignored. Both get and set reply with the full preferences.
                        if (m["op"]?.GetValue<string>() == "set")
                        {
                            var key = m["key"]?.GetValue<string>() ?? "";
                            var val = m["value"];
                            if (val == null) _prefs.Remove(key); else _prefs[key] = val.DeepClone();
                            try
                            {
                                Directory.CreateDirectory(Program.Paths.SettingsDir);
                                File.WriteAllText(PrefsFile, _prefs.ToJsonString());
                            }
                            catch (Exception) { }
                        }
                        Reply(id, _prefs.DeepClone());
                        break;
                    }

                case "licence":
                    // Licence requests are passed to Licence.Handle, and its result becomes the
                    // reply.
                    Reply(id, await Licence.Handle(m));
                    break;

                case "log":
                    Reply(id, true);
                    break;

                case "title":
                    {
                        // An empty title restores the base window title; any other title gets the
                        // app name appended after a dash.
                        var t = m["title"]?.GetValue<string>() ?? "";
                        Text = t.Length == 0 ? "Lift 3D" : t + " — Lift 3D";
                        Reply(id, true);
                        break;
                    }

                case "dirty":
                    // A missing value counts as clean.
                    _dirty = m["v"]?.GetValue<bool>() ?? false;
                    Reply(id, true);
                    break;

                case "close":
                    CloseDrawing();
                    Reply(id, true);
                    break;

                case "full":
                    ToggleFull();
                    Reply(id, true);
                    break;

                default:
                    Reply(id, null);
                    break;
            }
        }
        catch (Exception)
        {
            // Any failure in a case, such as bad base64 or a dialog or file error, still answers
            // null, so the page's request with this id is not left waiting.
            Reply(id, null);
        }
    }

    /// <summary>Close the open drawing and return to the empty page (menu File > Close).</summary>
    private async void CloseDrawing()
    {
        if (_web.CoreWebView2 == null) return;
        // ExecuteScriptAsync returns its result JSON-encoded, for example "\"dirty\"", so the
        // checks below look for contained words rather than equality. "none" means no drawing is
        // open.
        var state = await _web.CoreWebView2.ExecuteScriptAsync("(function(){var s=window.Lift&&Lift.stats();return !s?'none':s.dirty?'dirty':'open';})()");
        if (state.Contains("none")) return;                 // nothing open
        if (state.Contains("dirty") && !AskClose()) return; // asked, and decided to stay
        // Clearing _ready before the reload makes files opened during the reload queue until the
        // fresh page sends "ready".
        _ready = false;
        _web.CoreWebView2.Reload();
        Text = "Lift 3D";
    }

    private bool AskClose()
    {
        // Returns true only for Close. Save Project starts the page's project save and returns
        // false, so the drawing stays open; Cancel or dismissing the dialog also returns false.
        var save = new TaskDialogButton("Save Project…", enabled: true, allowCloseDialog: true);
        var close = new TaskDialogButton("Close", enabled: true, allowCloseDialog: true);
        var page = new TaskDialogPage
        {
            Caption = "Lift 3D",
            Heading = "Close this drawing?",
            Text = "Your changes are not saved in a project. Save Project keeps them in a .lift3d file you can open later.",
            Buttons = { save, close, TaskDialogButton.Cancel },
            Icon = TaskDialogIcon.Warning,
        };
        var r = TaskDialog.ShowDialog(this, page);
        if (r == save) { Js("Lift.menu('project')"); return false; }
        return r == close;
    }

    // Unsaved changes are asked about before the window goes.
    protected override async void OnFormClosing(FormClosingEventArgs e)
    {
        // The second pass, after the user has answered, and a window whose browser never started
        // both close normally.
        if (_closingAsked || _web.CoreWebView2 == null)
        {
            base.OnFormClosing(e);
            return;
        }
        // Closing is cancelled at once because the dirty check is asynchronous and the handler
        // returns at the first await. If the user confirms, Close is called again with the flag
        // set.
        e.Cancel = true;
        var state = await _web.CoreWebView2.ExecuteScriptAsync("(function(){var s=window.Lift&&Lift.stats();return s&&s.dirty?'dirty':'';})()");
        // Choosing Save or Cancel leaves the flag unset, so a later close asks again.
        if (state.Contains("dirty") && !AskClose()) return;
        _closingAsked = true;
        Close();
    }

    // A drag from outside lands the file just like Open.
    protected override void OnDragEnter(DragEventArgs e)
    {
        base.OnDragEnter(e);
        // Only file drops are accepted, as copies; the constructor set AllowDrop so drops can
        // arrive at all.
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) ?? false) e.Effect = DragDropEffects.Copy;
    }

    protected override void OnDragDrop(DragEventArgs e)
    {
        base.OnDragDrop(e);
        // Only the first file of a multi-file drop is opened, through the same queue-aware
        // OpenPath as the recent menu.
        if (e.Data?.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            OpenPath(files[0]);
    }
}
