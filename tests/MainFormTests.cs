/*
 * Drives the main window end to end. Each test starts a window, sometimes with a file, then runs
 * script in its page, waits for page conditions, picks menu items and clicks dialog buttons. It
 * then checks the page's answers, the form's title, the clipboard or the files written.
 * Parallelization is off for the assembly, so the tests run one after another; they share the
 * clipboard, the settings files and this process's environment variables.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lift3D.Tests;

public class MainFormTests
{
    [Fact]
    public async Task StartLoadsThePageAndServesResourcesByReadWebsRules()
    {
        using var w = await Window.Start();
        await w.Eval("Promise.all(['/missing.html', '/lib/..%2Findex.html', '/lib/%2E%2E%2Findex.html', '/', '/lib/pdf.js', '/lib/standard_fonts/FoxitSerif.pfb']" +
            ".map(p => fetch(p).then(r => r.status + ' ' + r.headers.get('Content-Type')))).then(a => window.__served = a)");
        // The page stores its answers once all the fetches have settled, and the test waits for
        // that before reading them.
        await w.UntilPage("window.__served !== undefined");
        // The answers follow the order of the paths. A missing file and both encoded tries to
        // climb out of lib with .. give 404 text/plain. The root serves the HTML page, and the
        // .pfb font comes as application/octet-stream.
        Assert.Equal("[\"404 text/plain\",\"404 text/plain\",\"404 text/plain\",\"200 text/html; charset=utf-8\"," +
            "\"200 text/javascript; charset=utf-8\",\"200 application/octet-stream\"]", await w.Eval("__served"));
    }

    [Fact]
    public async Task FileNamedOnTheCommandLineOpensOnceReady()
    {
        var pdf = Path.Combine(Window.Home, "plan.pdf");
        File.WriteAllText(pdf, "%PDF-1.4\n1 0 obj <</Type/Catalog/Pages 2 0 R>> endobj\n2 0 obj <</Type/Pages/Kids[3 0 R]/Count 1>> endobj\n" +
            "3 0 obj <</Type/Page/Parent 2 0 R/MediaBox[0 0 200 100]>> endobj\ntrailer <</Root 1 0 R>>\n%%EOF\n");
        using var w = await Window.Start(pdf);
        // The MediaBox is 200 wide, so the canvas is expected at twice that, 400.
        await w.UntilPage("document.querySelector('#view canvas')?.width === 400");
        Assert.Equal("plan.pdf — Lift 3D", await Window.OnUi(() => w.Form.Text));
    }

    [Fact]
    public async Task SavedProjectClosesWithoutAskingAndOpensAgainClean()
    {
        using var w = await Window.Start(Window.Drawing("room.png"));
        // A drawing just opened from a picture is expected to be dirty. After saving it is clean,
        // and when opened again from the project it stays clean.
        await w.UntilPage("Lift.stats()?.dirty === true");
        await w.Menu("Save Project…");
        var project = Path.Combine(Window.Home, "room.lift3d");
        await Window.Click("Save", project);
        await w.UntilPage("Lift.stats().dirty === false");
        await w.Menu("Close Drawing");
        await w.UntilPage("window.Lift && !Lift.stats()");
        await w.Menu("Open…");
        await Window.Click("Open", project);
        // The canvas is 60 wide, twice the 30 of the picture that Copy Image gives in the export
        // test.
        await w.UntilPage("Lift.stats()?.name === 'room.png' && document.querySelector('#view canvas').width === 60");
        Assert.Equal("false", await w.Eval("Lift.stats().dirty"));
    }

    [Fact]
    public async Task SecondStartHandsItsFileToTheRunningWindow()
    {
        var home = Path.Combine(Window.Home, "handover");
        Process Start(string args)
        {
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lift3D.exe")}\" {args}") { UseShellExecute = false, RedirectStandardOutput = true };
            // On Mono, ApplicationData and LocalApplicationData follow these variables, so both
            // processes keep their lock, handover and recent files under home.
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = start.EnvironmentVariables["XDG_DATA_HOME"] = home;
            return Process.Start(start);
        }
        var first = Start("");
        try
        {
            var recent = Path.Combine(home, "Valnovik", "Lift 3D", "recent.json");
            // Main makes the settings folder before it locks running.lock, so the folder alone
            // does not show that the lock is held; a further second passes before the second
            // start.
            await Window.Until(() => Directory.Exists(Path.GetDirectoryName(recent)));
            await Task.Delay(1000);
            // The second start must end within 30 seconds, leaving its file to the first, whose
            // recent list then names it while it keeps running.
            Assert.True(Start($"\"{Window.Drawing("handed.png")}\"").WaitForExit(30000));
            await Window.Until(() => File.Exists(recent) && File.ReadAllText(recent).Contains("handed.png"));
            Assert.False(first.HasExited);
        }
        finally
        {
            first.Kill();
        }
    }

    [Fact]
    public async Task RecentDrawingsAreListedOpenedAndCleared()
    {
        var room = Window.Drawing("recent.png");
        // The second entry names a file that is never made, and only the first is expected in the
        // list.
        File.WriteAllText(Window.Settings("recent.json"), $"[\"{room}\", \"{Path.Combine(Window.Home, "gone.png")}\"]");
        using var w = await Window.Start();
        await w.UntilPage("document.querySelectorAll('#recent li').length === 1");
        await w.Eval("document.querySelector('#recent li').click()");
        await w.UntilPage("Lift.stats()?.name === 'recent.png'");
        await w.Menu("Clear Menu");
        await Window.Until(() => File.ReadAllText(Window.Settings("recent.json")) == "[]");
        Assert.Equal("[]", (await w.Ask("{ action: 'recent' }")).ToJsonString());
    }

    [Fact]
    public async Task ExportAndCopyArePngsOfTheDrawing()
    {
        using var w = await Window.Start(Window.Drawing("export.png"));
        await w.UntilPage("Lift.stats()?.name === 'export.png'");
        await w.Menu("Export PNG 4×");
        var png = Path.Combine(Window.Home, "export-4.png");
        await Window.Click("Save", png);
        await Window.Until(() => File.Exists(png) && new FileInfo(png).Length > 0);
        // 120 by 80 is four times the 30 by 20 picture that Copy Image puts on the clipboard.
        using (var picture = Image.FromFile(png)) Assert.Equal(new Size(120, 80), picture.Size);
        await w.Menu("Copy Image");
        await w.UntilPage("document.getElementById('bar').textContent === 'The drawing is copied as a picture.'");
        var copied = await Window.OnUi(() => (MemoryStream)Clipboard.GetDataObject().GetData("PNG"));
        using (var picture = Image.FromStream(copied)) Assert.Equal(new Size(30, 20), picture.Size);
    }

    [Fact]
    public async Task SettingsSetAndRemovedStayAfterANewStart()
    {
        using (var w = await Window.Start())
        {
            async Task Set(string key, string value, int entries)
            {
                await w.Eval("(([k, v]) => { k.value = '" + key + "'; v.value = '" + value + "'; })(document.querySelectorAll('#panel input'));" +
                    "[...document.querySelectorAll('#panel button')].find(b => b.textContent === 'Set').click()");
                await w.UntilPage($"document.querySelectorAll('#panel div').length === {entries}");
            }
            await w.Menu("Settings…");
            await w.UntilPage("document.querySelectorAll('#panel input').length === 2");
            // Traced: grid makes 1 entry and units makes 2. Grid with an empty value removes grid,
            // back to 1. A value that is not JSON sets nothing and leaves 1.
            await Set("grid", "{\"on\": true}", 1);
            await Set("units", "\"mm\"", 2);
            await Set("grid", "", 1);
            await Set("scale", "not json", 1);
            await w.UntilPage("document.getElementById('bar').textContent === 'not json is not JSON: nothing was set.'");
        }
        // A new window reads back only units, and the file holds the same JSON.
        using (var w = await Window.Start())
            Assert.Equal("{\"units\":\"mm\"}", (await w.Ask("{ action: 'prefs' }")).ToJsonString());
        Assert.Equal("{\"units\":\"mm\"}", File.ReadAllText(Window.Settings("prefs.json")));
    }

    [Fact]
    public async Task TitleAndDirtyFollowTheDrawingAndCloseAsksWhenDirty()
    {
        using var w = await Window.Start(Window.Drawing("dirty.png"));
        await w.UntilPage("Lift.stats()?.dirty === true");
        Assert.Equal("dirty.png — Lift 3D", await Window.OnUi(() => w.Form.Text));
        await w.Menu("Close Drawing");
        // Cancel leaves the drawing open and dirty; Close discards it, and the title goes back to
        // Lift 3D alone.
        await Window.Click("Cancel");
        Assert.Equal("true", await w.Eval("Lift.stats().dirty"));
        await w.Menu("Close Drawing");
        await Window.Click("Close");
        await w.UntilPage("window.Lift && !Lift.stats()");
        Assert.Equal("Lift 3D", await Window.OnUi(() => w.Form.Text));
    }

    [Fact]
    public async Task RevealAndOpenFileRefuseAPathTheWindowDidNotSaveOrList()
    {
        using var w = await Window.Start();
        // JsonValue turns the path into a quoted, escaped string literal for the script.
        var path = JsonValue.Create(Window.Drawing("stranger.png")).ToJsonString();
        Assert.False((bool)await w.Ask($"{{ action: 'reveal', path: {path} }}"));
        Assert.False((bool)await w.Ask($"{{ action: 'openFile', path: {path} }}"));
    }

    [Fact]
    public async Task DroppedFileOpensAndOneThatIsNoDrawingIsRefused()
    {
        using var w = await Window.Start();
        // OnDragDrop is non-public, so it is called by reflection on the UI thread with a FileDrop
        // of one file.
        Task Drop(string file) => Window.OnUi(() => typeof(MainForm).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(w.Form,
            [new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { file }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy)]));
        await Drop(Window.Drawing("dropped.png"));
        await w.UntilPage("Lift.stats()?.name === 'dropped.png'");
        var notes = Path.Combine(Window.Home, "notes.txt");
        File.WriteAllText(notes, "no drawing");
        await Drop(notes);
        await w.UntilPage("document.getElementById('bar').textContent.startsWith('notes.txt could not be opened')");
        Assert.Equal("\"dropped.png\"", await w.Eval("Lift.stats().name"));
    }

    [Fact]
    public async Task KbtupAndShapeGetTheWindowsAnswers()
    {
        using var w = await Window.Start();
        Assert.Equal("{\"ok\":false,\"error\":\"KBTUP is a Mac app\"}", (await w.Ask("{ action: 'kbtup' }")).ToJsonString());
        Assert.Equal("[]", (await w.Ask("{ action: 'shape' }")).ToJsonString());
    }

    [Fact]
    public async Task LicenceIsRefusedByTheServerWithItsReasonAndAnEmptyKeyWithoutAskingIt()
    {
        // Listening on port 0 lets the system pick a free port, which is then released for the
        // node server to take.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs");
        using var server = Process.Start(new ProcessStartInfo("node", $"\"{stubs}/licence-server\" {port}") { UseShellExecute = false });
        // Licence reads this variable on each request, and the window is started after it is set.
        Environment.SetEnvironmentVariable("LIFT3D_LICENCE_SERVER", $"http://127.0.0.1:{port}/activate");
        using var w = await Window.Start();
        // A key of one space is trimmed to empty and refused before any request.
        Assert.Equal("Enter a licence key.", (string)(await w.Ask("{ action: 'licence', op: 'activate', key: ' ' }"))["error"]);
        await w.Menu("Licence…");
        await w.UntilPage("document.querySelector('#panel p')?.textContent === 'This copy is not licensed.'");
        await w.Eval("document.querySelector('#panel input').value = 'LIFT-1234'; [...document.querySelectorAll('#panel button')].find(b => b.textContent === 'Activate').click()");
        await w.UntilPage("document.querySelector('#panel div').textContent === 'This key is not a valid Lift 3D licence.'");
        // The refused key leaves no licence file, so status stays false.
        Assert.False((bool)(await w.Ask("{ action: 'licence', op: 'status' }"))["licensed"]);
        server.Kill();
    }
}
