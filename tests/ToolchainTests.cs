namespace ICOSetup.Tests;

/// <summary>
/// Toolchain through the stand-ins of stubs/. Under Mono, Program Files (x86) is "", so Toolchain
/// finds the Visual Studio Installer in the working directory, and LocalApplicationData is
/// $XDG_DATA_HOME.
/// </summary>
public class ToolchainTests : IDisposable
{
    internal static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs"));
    readonly string _cwd = Environment.CurrentDirectory, _path = Environment.GetEnvironmentVariable("PATH")!;
    readonly string _dir = Reach.TempDir();

    public ToolchainTests()
    {
        var installer = Path.Combine(_dir, "Microsoft Visual Studio", "Installer");
        Directory.CreateDirectory(installer);
        foreach (var exe in new[] { "vswhere.exe", "setup.exe" })
            File.Copy(Path.Combine(Stubs, "Microsoft Visual Studio", "Installer", exe), Path.Combine(installer, exe));
        Environment.CurrentDirectory = _dir;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
        UsePath(Path.Combine(Stubs, "bin"), Path.Combine(Stubs, "python"), _path);
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = _cwd;
        Environment.SetEnvironmentVariable("PATH", _path);
    }

    static void UsePath(params string[] dirs) => Environment.SetEnvironmentVariable("PATH", string.Join(":", dirs));

    string Installation(params string[] components)
    {
        var path = Path.Combine(_dir, "Microsoft Visual Studio", "2022", "Community");
        Directory.CreateDirectory(path);
        File.WriteAllText(Path.Combine(path, "version.txt"), "17.14.0\n");
        File.WriteAllLines(Path.Combine(path, "components.txt"), components);
        return path;
    }

    [Fact]
    public void FindVsTellsNoneIncompleteAndComplete()
    {
        Assert.Null(Toolchain.FindVs());
        var path = Installation(Toolchain.VsComponents[0]);
        Assert.Equal(new Toolchain.VsInfo(path, "17.14.0", false), Toolchain.FindVs());
        Installation(Toolchain.VsComponents);
        Assert.Equal(new Toolchain.VsInfo(path, "17.14.0", true), Toolchain.FindVs());
    }

    [Fact]
    public void InstallVsModifiesAnIncompleteOneInPlaceAndInstallsAFreshOneThroughWinget()
    {
        var path = Installation(Toolchain.VsComponents[0]);
        Assert.Equal(0, Toolchain.ModifyVs(path));
        Assert.Equal(new Toolchain.VsInfo(path, "17.14.0", true), Toolchain.FindVs());

        Directory.Delete(path, true);
        Assert.Equal(0, Toolchain.RunVisible("winget", Toolchain.WingetVsArgs()));
        var fresh = Toolchain.FindVs()!;
        Assert.True(fresh.Complete);
        Assert.EndsWith("BuildTools", fresh.Path);
    }

    [Fact]
    public void FindPythonThroughTheLauncherAndAfterTheWingetInstallWithoutIt()
    {
        Assert.Equal(Path.Combine(Stubs, "python", "py"), Toolchain.FindPython()!.Exe);

        UsePath(Path.Combine(Stubs, "bin"), "/usr/bin", "/bin");
        Assert.Null(Toolchain.FindPython());
        Assert.Equal(0, Toolchain.RunVisible("winget", Toolchain.WingetPythonArgs()));
        var py = Toolchain.FindPython()!;
        Assert.Equal(Path.Combine(_dir, "Programs", "Python", "Python312", "python.exe"), py.Exe);
        Assert.Matches(@"^3\.\d+$", py.Version);
    }

    [Fact]
    public void HasWingetOnlyWithWingetOnPath()
    {
        Assert.True(Toolchain.HasWinget());
        UsePath(Path.Combine(Stubs, "python"), "/usr/bin", "/bin");
        Assert.False(Toolchain.HasWinget());
    }
}
