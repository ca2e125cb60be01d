/*
 * Calls Toolchain's discovery and install helpers while the base class's scripts stand first on
 * PATH and its Visual Studio Installer sits in the working directory. Installation writes the
 * version and component list that FindVs reads, and the winget script installs into Dir, so each
 * test can check a find both before and after an install.
 */
namespace ICOSetup.Tests;

/// <summary>
/// Toolchain through the stand-ins of stubs/.
/// </summary>
public class ToolchainTests : StandIns
{
    [Fact]
    public void FindVsTellsNoneIncompleteAndComplete()
    {
        // No Installation call has run yet, so nothing is found.
        Assert.Null(Toolchain.FindVs());
        // A single component makes the install incomplete, and listing them all makes it complete.
        var path = Installation(Toolchain.VsComponents[0]);
        Assert.Equal(new Toolchain.VsInfo(path, "17.14.0", false), Toolchain.FindVs());
        Installation(Toolchain.VsComponents);
        Assert.Equal(new Toolchain.VsInfo(path, "17.14.0", true), Toolchain.FindVs());
    }

    [Fact]
    public void InstallVsModifiesAnIncompleteOneInPlaceAndInstallsAFreshOneThroughWinget()
    {
        var path = Installation(Toolchain.VsComponents[0]);
        // ModifyVs completes the existing install in place and returns exit code 0.
        Assert.Equal(0, Toolchain.ModifyVs(path));
        Assert.Equal(new Toolchain.VsInfo(path, "17.14.0", true), Toolchain.FindVs());

        Directory.Delete(path, true);
        // Once the old install is gone, the winget arguments install a fresh BuildTools edition
        // that FindVs reports as complete.
        Assert.Equal(0, Toolchain.RunVisible("winget", Toolchain.WingetVsArgs()));
        var fresh = Toolchain.FindVs()!;
        Assert.True(fresh.Complete);
        Assert.EndsWith("BuildTools", fresh.Path);
    }

    [Fact]
    public void FindPythonThroughTheLauncherAndAfterTheWingetInstallWithoutIt()
    {
        // The launcher in the python directory is found first.
        Assert.Equal(Path.Combine(Stubs, "python", "py"), Toolchain.FindPython()!.Exe);

        // Without that directory on PATH, nothing is found until winget puts Python under Dir, the
        // local application data folder.
        UsePath(Path.Combine(Stubs, "bin"), "/usr/bin", "/bin");
        Assert.Null(Toolchain.FindPython());
        Assert.Equal(0, Toolchain.RunVisible("winget", Toolchain.WingetPythonArgs()));
        var py = Toolchain.FindPython()!;
        Assert.Equal(Path.Combine(Dir, "Programs", "Python", "Python312", "python.exe"), py.Exe);
        Assert.Matches(@"^3\.\d+$", py.Version);

        // Under a profile with non-ASCII letters, where redirected Python writes the ANSI code page.
        var profile = Path.Combine(Dir, "Jürgen");
        Directory.CreateDirectory(profile);
        File.Copy(Path.Combine(Stubs, "python", "py"), Path.Combine(profile, "python"));
        UsePath(profile, "/usr/bin", "/bin");
        Environment.SetEnvironmentVariable("PYTHONIOENCODING", "cp1252");
        Assert.Equal(Path.Combine(profile, "python"), Toolchain.FindPython()!.Exe);
    }

    [Fact]
    public void HasWingetOnlyWithWingetOnPath()
    {
        Assert.True(Toolchain.HasWinget());
        // The python directory holds no winget, so dropping the bin directory from PATH leaves
        // none.
        UsePath(Path.Combine(Stubs, "python"), "/usr/bin", "/bin");
        Assert.False(Toolchain.HasWinget());
    }
}
