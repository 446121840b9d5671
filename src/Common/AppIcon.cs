using System.Drawing;

namespace Valnovik.Common;

public static class AppIcon
{
    /// <summary>The window's icon. The art is not here yet: app.ico is a blank placeholder.</summary>
    public static Icon ForWindow()
    {
        using var s = typeof(AppIcon).Assembly.GetManifestResourceStream("app.ico");
        return new Icon(s);
    }
}
