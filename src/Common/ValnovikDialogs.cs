using System.Windows.Forms;

namespace Valnovik.Common;

public static class ValnovikDialogs
{
    /// <summary>A note with its heading, its text and an OK button; the information icon when none is given.</summary>
    public static void Note(IWin32Window owner, string caption, string heading, string text, TaskDialogIcon icon = null) =>
        TaskDialog.ShowDialog(owner, new TaskDialogPage
        {
            Caption = caption,
            Heading = heading,
            Text = text,
            Icon = icon ?? TaskDialogIcon.Information,
            Buttons = { TaskDialogButton.OK },
        });
}
