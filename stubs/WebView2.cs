// Stand-in for the WebView2 WinForms control (see WebView2.Core.cs): it paints the page from
// chromium's screencast, and sends the control's mouse and keys to the page.
using System;
using System.Drawing;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

/// <summary>Shows the page's frames and sends the mouse and keys to it.</summary>
public class WebView2 : Control
{
    private Image _frame;
    private int _clicks;

    public WebView2() =>
        SetStyle(ControlStyles.Selectable | ControlStyles.UserPaint, true);

    public CoreWebView2 CoreWebView2 { get; private set; }

    public Color DefaultBackgroundColor
    {
        get => BackColor;
        set => BackColor = value;
    }

    /// <summary>
    /// The environment must be given: a null one fails while attaching, whereas WebView2 creates a
    /// default environment for null.
    /// </summary>
    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        var core = new CoreWebView2(environment, this);
        await core.AttachAsync();
        CoreWebView2 = core;
    }

    internal void ShowFrame(Image frame)
    {
        _frame?.Dispose();
        _frame = frame;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_frame != null) e.Graphics.DrawImage(_frame, 0, 0, _frame.Width, _frame.Height);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        _ = CoreWebView2?.Resize(Width, Height);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        _clicks = Math.Max(e.Clicks, 1);
        Mouse("mousePressed", e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        Mouse("mouseReleased", e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Mouse("mouseMoved", e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        Mouse("mouseWheel", e);
    }

    // Every key and character is the page's, never a dialog key or a menu's mnemonic.
    protected override bool IsInputKey(Keys keyData) => true;

    protected override bool IsInputChar(char charCode) => true;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        Key("rawKeyDown", e.KeyCode, KeyName(e.KeyCode));
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        Key("keyUp", e.KeyCode, KeyName(e.KeyCode));
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        if (!char.IsControl(e.KeyChar) || e.KeyChar == '\r') Key("char", Keys.None, e.KeyChar.ToString(), e.KeyChar.ToString());
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) CoreWebView2?.Environment.Close();
        base.Dispose(disposing);
    }

    private static int Modifiers() =>
        ((ModifierKeys & Keys.Alt) != 0 ? 1 : 0) | ((ModifierKeys & Keys.Control) != 0 ? 2 : 0) | ((ModifierKeys & Keys.Shift) != 0 ? 8 : 0);

    private void Mouse(string type, MouseEventArgs e) => CoreWebView2?.Input("Input.dispatchMouseEvent", new JsonObject
    {
        ["type"] = type,
        ["x"] = e.X,
        ["y"] = e.Y,
        ["modifiers"] = Modifiers(),
        ["button"] = e.Button switch { MouseButtons.Left => "left", MouseButtons.Right => "right", MouseButtons.Middle => "middle", _ => "none" },
        ["clickCount"] = type == "mouseMoved" ? 0 : _clicks,
        ["deltaX"] = 0,
        ["deltaY"] = -e.Delta,
    });

    private void Key(string type, Keys key, string name, string text = null)
    {
        var args = new JsonObject { ["type"] = type, ["modifiers"] = Modifiers(), ["windowsVirtualKeyCode"] = (int)key, ["key"] = name };
        if (text != null) args["text"] = text;
        CoreWebView2?.Input("Input.dispatchKeyEvent", args);
    }

    /// <summary>
    /// Only the keys named here get the page's key names. Any other key gets its Keys name, such as
    /// NumPad1 or OemMinus, which a page does not know, whereas WebView2 passes the real key.
    /// </summary>
    private static string KeyName(Keys k) => k switch
    {
        >= Keys.A and <= Keys.Z => ((char)(k - Keys.A + ((ModifierKeys & Keys.Shift) != 0 ? 'A' : 'a'))).ToString(),
        >= Keys.D0 and <= Keys.D9 => ((char)(k - Keys.D0 + '0')).ToString(),
        Keys.Return => "Enter",
        Keys.Back => "Backspace",
        Keys.Space => " ",
        Keys.Left => "ArrowLeft",
        Keys.Right => "ArrowRight",
        Keys.Up => "ArrowUp",
        Keys.Down => "ArrowDown",
        Keys.Prior => "PageUp",
        Keys.Next => "PageDown",
        Keys.ShiftKey => "Shift",
        Keys.ControlKey => "Control",
        Keys.Menu => "Alt",
        Keys.Oemcomma => ",",
        Keys.OemPeriod => ".",
        _ => k.ToString(), // Escape, Tab, Delete, Home, End, F1 to F24
    };
}
