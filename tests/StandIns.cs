namespace ICOSetup.Tests;

/// <summary>
/// The stand-ins of stubs/ in place of the Windows tools, first on PATH. Under Mono, Program Files
/// (x86) is "", so Toolchain finds the Visual Studio Installer in the working directory, and
/// LocalApplicationData is $XDG_DATA_HOME.
/// </summary>
public abstract class StandIns : IDisposable
{
    internal static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs"));
    readonly string _cwd = Environment.CurrentDirectory;
    protected readonly string SavedPath = Environment.GetEnvironmentVariable("PATH")!, Dir = Reach.TempDir();

    protected StandIns()
    {
        var installer = Path.Combine(Dir, "Microsoft Visual Studio", "Installer");
        Directory.CreateDirectory(installer);
        foreach (var exe in new[] { "vswhere.exe", "setup.exe" })
            File.Copy(Path.Combine(Stubs, "Microsoft Visual Studio", "Installer", exe), Path.Combine(installer, exe));
        Environment.CurrentDirectory = Dir;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Dir);
        UsePath(Path.Combine(Stubs, "bin"), Path.Combine(Stubs, "python"), SavedPath);
    }

    public virtual void Dispose()
    {
        Environment.CurrentDirectory = _cwd;
        Environment.SetEnvironmentVariable("PATH", SavedPath);
        Environment.SetEnvironmentVariable("PYTHONIOENCODING", null);
    }

    protected static void UsePath(params string[] dirs) => Environment.SetEnvironmentVariable("PATH", string.Join(":", dirs));

    protected string Installation(params string[] components)
    {
        var path = Path.Combine(Dir, "Microsoft Visual Studio", "2022", "Community");
        Directory.CreateDirectory(path);
        File.WriteAllText(Path.Combine(path, "version.txt"), "17.14.0\n");
        File.WriteAllLines(Path.Combine(path, "components.txt"), components);
        return path;
    }
}
