// Stand-in for WinForms' TaskDialog, which WinForms has from .NET 5 only and net48 and Mono lack:
// the members Lift 3D calls, shown on a plain Form (caption, icon, bold heading, text, the page's
// buttons in order).
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace System.Windows.Forms;

/// <summary>
/// Only Information and Warning exist in this stub; WinForms' TaskDialogIcon also has others, such
/// as Error and Shield.
/// </summary>
public sealed class TaskDialogIcon
{
    public static readonly TaskDialogIcon Information = new(SystemIcons.Information);
    public static readonly TaskDialogIcon Warning = new(SystemIcons.Warning);

    private TaskDialogIcon(Icon icon) => Icon = icon;

    internal Icon Icon { get; }
}

public sealed class TaskDialogButton
{
    /// <summary>
    /// Only OK and Cancel exist here; WinForms also has standard buttons such as Yes, No and Close.
    /// </summary>
    public static TaskDialogButton OK { get; } = new("OK");
    public static TaskDialogButton Cancel { get; } = new("Cancel");

    public TaskDialogButton(string text, bool enabled = true, bool allowCloseDialog = true)
    {
        Text = text;
        Enabled = enabled;
        AllowCloseDialog = allowCloseDialog;
    }

    public string Text { get; }
    public bool Enabled { get; }
    public bool AllowCloseDialog { get; }
}

public sealed class TaskDialogPage
{
    public string Caption { get; set; }
    public string Heading { get; set; }
    public string Text { get; set; }
    public TaskDialogIcon Icon { get; set; }
    public List<TaskDialogButton> Buttons { get; } = [];
}

public static class TaskDialog
{
    private const int Width = 480, Margin = 16;

    /// <summary>Shows the page and returns the button clicked, or Cancel when the dialog is closed any other way.</summary>
    public static TaskDialogButton ShowDialog(IWin32Window owner, TaskDialogPage page)
    {
        using var form = new Form
        {
            Text = page.Caption,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent,
        };
        var left = Margin;
        if (page.Icon != null)
        {
            form.Controls.Add(new PictureBox { Image = page.Icon.Icon.ToBitmap(), Bounds = new Rectangle(Margin, Margin, 32, 32) });
            left += 48;
        }
        var y = Margin;
        var bold = new Font(form.Font.FontFamily, form.Font.Size * 1.25f, FontStyle.Bold);
        foreach (var (text, font) in new[] { (page.Heading, bold), (page.Text, form.Font) })
        {
            var size = TextRenderer.MeasureText(text ?? "", font, new Size(Width - left - Margin, 0), TextFormatFlags.WordBreak);
            form.Controls.Add(new Label { Text = text, Font = font, Bounds = new Rectangle(new Point(left, y), size) });
            y += size.Height + 10;
        }

        var result = TaskDialogButton.Cancel;
        var widths = page.Buttons.Select(b => Math.Max(88, TextRenderer.MeasureText(b.Text, form.Font).Width + 24)).ToList();
        var x = Width - Margin - widths.Sum() - 8 * (widths.Count - 1);
        y = Math.Max(y, 64) + 10;
        for (var i = 0; i < page.Buttons.Count; i++)
        {
            var b = page.Buttons[i];
            var button = new Button { Text = b.Text, Enabled = b.Enabled, Bounds = new Rectangle(x, y, widths[i], 28) };
            button.Click += (_, _) =>
            {
                // This stub's button has no Click event, unlike WinForms', so a button that may
                // not close the dialog does nothing at all.
                if (!b.AllowCloseDialog) return;
                result = b;
                form.Close();
            };
            form.Controls.Add(button);
            if (i == 0) form.ActiveControl = button;
            if (b == TaskDialogButton.Cancel) form.CancelButton = button;
            x += widths[i] + 8;
        }
        form.ClientSize = new Size(Width, y + 28 + Margin);
        form.ShowDialog(owner);
        return result;
    }
}
