/*
 * Reads optional --source and --ps3recomp paths from the command line, makes them absolute and
 * opens the setup window with them; Shortcuts separately writes a Windows shell link through the
 * scripting host's COM object.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace ICOSetup;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        string? source = null, ps3recomp = null;
        // Stopping one short of the end keeps args[++i] in range, so a flag given last without a
        // value is ignored.
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--source") source = Path.GetFullPath(args[++i]);
            else if (args[i] == "--ps3recomp") ps3recomp = Path.GetFullPath(args[++i]);
        }
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm(source, ps3recomp));
    }
}

static class Shortcuts
{
    public static void Create(string lnk, string target)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("WScript.Shell is unavailable");
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic sc = shell.CreateShortcut(lnk);
        sc.TargetPath = target;
        sc.WorkingDirectory = Path.GetDirectoryName(target);
        sc.Description = "ICO (PC port)";
        sc.IconLocation = target + ",0";
        sc.Save();
    }
}
