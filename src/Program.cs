using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Lift3D;

internal static class Program
{
    /// <summary>The file named on the command line; MainForm opens it once the page is ready.</summary>
    public static string FileToOpen { get; set; }

    /// <summary>A second start leaves its file here for the window that runs, and ends.</summary>
    public static string HandOver => Path.Combine(Paths.SettingsDir, "handover.txt");

    public static class Paths
    {
        public static string SettingsDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Valnovik", "Lift 3D");
        public static string LocalDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valnovik", "Lift 3D");
    }

    public static class Product
    {
        public static string Version => typeof(Program).Assembly.GetName().Version.ToString(3);
    }

    [STAThread]
    private static void Main(string[] args)
    {
        FileToOpen = args.FirstOrDefault();
        Directory.CreateDirectory(Paths.SettingsDir);
        // One window at a time: it holds a lock on this file while it runs.
        using var running = new FileStream(Path.Combine(Paths.SettingsDir, "running.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        try
        {
            running.Lock(0, 1);
        }
        catch (IOException)
        {
            // The path is written aside and moved in whole, so the running window never reads half of it.
            var part = HandOver + "." + Guid.NewGuid().ToString("N");
            File.WriteAllText(part, FileToOpen == null ? "" : Path.GetFullPath(FileToOpen));
            File.Delete(HandOver);
            File.Move(part, HandOver);
            return;
        }
        Application.EnableVisualStyles();
        var form = new MainForm();
        using var watch = new FileSystemWatcher(Paths.SettingsDir, Path.GetFileName(HandOver));
        watch.Created += (_, _) => form.BeginInvoke(new Action(form.ComeForward));
        watch.Renamed += (_, _) => form.BeginInvoke(new Action(form.ComeForward));
        // A file handed over before the window was shown is taken up then.
        form.Shown += (_, _) =>
        {
            watch.EnableRaisingEvents = true;
            form.ComeForward();
        };
        Application.Run(form);
    }
}
