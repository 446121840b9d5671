/*
 * Drives the application's MainForm from tests on one shared UI thread that runs a message loop
 * for the whole test run, with XDG config and data homes pointed at a fresh temporary folder.
 * Start builds and shows the form on that thread, then polls until the form's private _ready flag
 * is set. Test code reaches the form and its WebView2 page through OnUi, Eval, Ask, Menu and
 * Click. Polling helpers retry every 100 ms and fail the test after 300 tries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace Lift3D.Tests;

/// <summary>MainForm as Program runs it, on one UI thread for the whole run, with the settings in a folder of the run's own.</summary>
internal sealed class Window : IDisposable
{
    /// <summary>
    /// Declared before Ui, so the folder exists when StartUi reads it during static initialization.
    /// </summary>
    public static readonly string Home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lift3d-tests", Guid.NewGuid().ToString("N"))).FullName;
    private static readonly SynchronizationContext Ui = StartUi();
    private int _asked;

    private Window(MainForm form) => Form = form;

    public MainForm Form { get; }

    public static string Settings(string file) => Path.Combine(Program.Paths.SettingsDir, file);

    public static string Drawing(string name)
    {
        var path = Path.Combine(Home, name);
        using var picture = new System.Drawing.Bitmap(30, 20);
        picture.Save(path);
        return path;
    }

    public static async Task<Window> Start(string file = null)
    {
        // Set before the form is constructed on the UI thread.
        Program.FileToOpen = file;
        var window = new Window(await OnUi(() =>
        {
            var form = new MainForm();
            form.Show();
            return form;
        }));
        await Until(() => (bool)typeof(MainForm).GetField("_ready", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window.Form));
        return window;
    }

    public static Task<T> OnUi<T>(Func<T> work) => Task.Run(() =>
    {
        T result = default;
        // Send blocks this pool thread until the UI thread has run work, so the result is assigned
        // before it is returned.
        Ui.Send(_ => result = work(), null);
        return result;
    });

    public static async Task Until(Func<Task<bool>> check)
    {
        // 300 tries × 100 ms gives the 30 s in the failure message.
        for (var i = 0; i < 300; i++)
        {
            if (await check()) return;
            await Task.Delay(100);
        }
        Assert.Fail("waited 30 s in vain");
    }

    public static Task Until(Func<bool> check) => Until(() => OnUi(check));

    public Task<string> Eval(string script) =>
        ((WebView2)typeof(MainForm).GetField("_web", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form)).CoreWebView2.ExecuteScriptAsync(script);

    /// <summary>
    /// ExecuteScriptAsync returns the result as JSON text, so a true condition comes back as the
    /// string "true".
    /// </summary>
    public Task UntilPage(string condition) => Until(async () => await Eval(condition) == "true");

    /// <summary>Posts msg as the page does and returns MainForm's answer.</summary>
    public async Task<JsonNode> Ask(string msg)
    {
        // Ids start at 1001 for each window and never repeat within it.
        var id = 1000 + ++_asked;
        // Wraps the current __liftReply so the reply for this id is stored and every other id
        // still reaches the earlier handler; msg is inserted as a raw script expression.
        await Eval("(() => { const reply = window.__liftReply; window.__answers ??= {}; " +
            $"window.__liftReply = (id, text) => id === {id} ? (__answers[id] = text) : reply(id, text); " +
            $"chrome.webview.postMessage(JSON.stringify({{ id: {id}, msg: {msg} }})); }})()");
        await UntilPage($"__answers[{id}] !== undefined");
        // The first parse unwraps the JSON string returned by Eval, and the second parses the
        // reply text itself.
        return JsonNode.Parse(JsonNode.Parse(await Eval($"__answers[{id}]")).GetValue<string>());
    }

    /// <summary>Clicks a menu item without waiting for what it does, which may be a modal dialog.</summary>
    public Task Menu(string text) => Task.Run(() => Ui.Post(_ => Items(Form.MainMenuStrip.Items).First(i => i.Text == text).PerformClick(), null));

    /// <summary>Clicks a button of the dialog that is open, as a user does; a file dialog gets the path typed in first.</summary>
    public static Task Click(string button, string path = null) => Until(() =>
    {
        // Only the newest visible form other than MainForm counts as the open dialog.
        var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f is not MainForm && f.Visible);
        var b = dialog == null ? null : Controls(dialog).OfType<Button>().FirstOrDefault(c => c.Text.Replace("&", "") == button);
        if (b == null) return false;
        // Single throws unless exactly one plain, editable ComboBox exists.
        if (path != null) Controls(dialog).OfType<ComboBox>().Single(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        b.PerformClick();
        return true;
    });

    public void Dispose() => OnUi(() =>
    {
        Form.Dispose();
        return 0;
    }).Wait();

    /// <summary>
    /// Depth-first, with each item listed before its submenu items.
    /// </summary>
    private static IEnumerable<ToolStripMenuItem> Items(ToolStripItemCollection items) =>
        items.OfType<ToolStripMenuItem>().SelectMany(i => Items(i.DropDownItems).Prepend(i));

    private static IEnumerable<Control> Controls(Control c) => c.Controls.Cast<Control>().SelectMany(Controls).Prepend(c);

    private static SynchronizationContext StartUi()
    {
        // Set before the UI thread starts and before any form is built.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        var context = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            var ui = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(ui);
            // Published before Application.Run, so calls queued by Send and Post run once the loop
            // starts.
            context.SetResult(ui);
            Application.Run();
        }) { IsBackground = true };
        // WinForms needs an STA thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return context.Task.Result;
    }
}
