/*
 * Detects and installs build prerequisites: vswhere queries for a compiler installation, probes of
 * several Python launchers for 3.10 or newer, a CPU feature check and fixed-folder probes for the
 * emulator. Detection runs hidden child processes through Capture, which returns their output or
 * an empty string; installs go through RunElevated or RunVisible, which wait and return the exit
 * code. VsComponents is the one component list shared by detection and both install paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Intrinsics.X86;

namespace ICOSetup;

static class Toolchain
{
    static string VsWhere => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        "Microsoft Visual Studio", "Installer", "vswhere.exe");

    public record VsInfo(string Path, string Version, bool Complete);

    /// <summary>
    /// Used as vswhere -requires filters and as --add arguments for winget and setup.exe, so a
    /// component added here is both checked and installed.
    /// </summary>
    public static readonly string[] VsComponents =
    {
        "Microsoft.VisualStudio.Component.VC.Tools.x86.x64",
        "Microsoft.VisualStudio.Component.VC.Llvm.Clang",
        "Microsoft.VisualStudio.Component.VC.CMake.Project",
    };

    public static bool HasAvx2 => Avx2.IsSupported && Fma.IsSupported;

    public static VsInfo? FindVs()
    {
        if (!File.Exists(VsWhere)) return null;
        var args = new List<string> { "-latest", "-products", "*", "-requires" };
        args.AddRange(VsComponents);
        args.AddRange(new[] { "-format", "value", "-property", "installationPath" });
        // With -requires every listed component must be present; -latest and -format value print
        // at most one installationPath line, and only the first line is taken.
        string full = Capture(VsWhere, args).Trim();
        if (full.Length > 0)
        {
            string path = full.Split('\n')[0].Trim();
            return new VsInfo(path, VsVersion(path), true);
        }
        // Fallback without -requires finds an installation lacking components, reported with
        // Complete false; null means vswhere is absent or found nothing.
        string any = Capture(VsWhere, new[] { "-latest", "-products", "*", "-format", "value", "-property", "installationPath" }).Trim();
        if (any.Length > 0)
        {
            string path = any.Split('\n')[0].Trim();
            return new VsInfo(path, VsVersion(path), false);
        }
        return null;
    }

    static string VsVersion(string path) =>
        Capture(VsWhere, new[] { "-path", path, "-format", "value", "-property", "catalog_productDisplayVersion" }).Trim() is { Length: > 0 } v ? v : "?";

    public record PyInfo(string Exe, string Version);

    public static PyInfo? FindPython()
    {
        var candidates = new List<(string, string[])> { ("py", new[] { "-3" }), ("python", Array.Empty<string>()) };
        string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Python");
        // Per-user folders are tried after py and python, names sorted descending, so Python313
        // comes before Python312; Python39 sorts first but fails the minor-version check.
        if (Directory.Exists(local))
            foreach (var dir in Directory.GetDirectories(local, "Python3*").OrderByDescending(x => x))
                candidates.Add((Path.Combine(dir, "python.exe"), Array.Empty<string>()));
        foreach (var (exe, prefix) in candidates)
        {
            var a = new List<string>(prefix); a.AddRange(new[] { "-c", "import sys;print(sys.version_info[0],sys.version_info[1],sys.executable)" });
            // At most three parts keeps spaces inside the path, so "3 12 C:\Program
            // Files\Python312\python.exe" gives major 3, minor 12 and the whole path.
            string[] p = Capture(exe, a).Trim().Split(' ', 3);
            // Accepts only 3.10 and later, an existing file, and a path without WindowsApps; the
            // reported sys.executable, not the launcher name, becomes Exe.
            if (p.Length == 3 && int.TryParse(p[0], out int ma) && int.TryParse(p[1], out int mi)
                && ma == 3 && mi >= 10 && File.Exists(p[2]) && !p[2].Contains("WindowsApps"))
                return new PyInfo(p[2], $"{ma}.{mi}");
        }
        return null;
    }

    /// <summary>
    /// Capture returns an empty string when winget cannot start, so a missing winget gives false.
    /// </summary>
    public static bool HasWinget() => Capture("winget", new[] { "--version" }).StartsWith("v");

    public static string WingetVsArgs()
    {
        // These options go inside the quoted --override value and are handed to the Build Tools
        // installer, not to winget itself.
        var ov = new System.Text.StringBuilder("--passive --wait --norestart --add Microsoft.VisualStudio.Workload.VCTools --includeRecommended");
        foreach (var c in VsComponents) ov.Append(" --add ").Append(c);
        return "install --id Microsoft.VisualStudio.BuildTools -e --source winget --accept-package-agreements --accept-source-agreements " +
               "--override \"" + ov + "\"";
    }

    public static string WingetPythonArgs() =>
        "install --id Python.Python.3.12 -e --source winget --scope user --silent --accept-package-agreements --accept-source-agreements";

    public static int ModifyVs(string installPath)
    {
        string setup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "Microsoft Visual Studio", "Installer", "setup.exe");
        var args = new System.Text.StringBuilder("modify --installPath \"" + installPath + "\" --passive --norestart");
        foreach (var c in VsComponents) args.Append(" --add ").Append(c);
        return RunElevated(setup, args.ToString());
    }

    public static int RunElevated(string exe, string args)
    {
        // Verb runas asks Windows for elevation and needs UseShellExecute; the call blocks until
        // the process exits.
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = true, Verb = "runas" };
        using var p = Process.Start(psi)!;
        p.WaitForExit();
        return p.ExitCode;
    }

    public static int RunVisible(string exe, string args)
    {
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = true };
        using var p = Process.Start(psi)!;
        p.WaitForExit();
        return p.ExitCode;
    }

    public static string Capture(string exe, IEnumerable<string> args)
    {
        try
        {
            var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
            // Redirected Python writes in the ANSI code page unless told to match the UTF-8 read here.
            psi.Environment["PYTHONIOENCODING"] = "utf-8";
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // Only standard output is returned; reading it to the end blocks until the child
            // closes it, and any exception, such as an executable that cannot be found, yields an
            // empty string.
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit(15000);
            return o;
        }
        catch { return ""; }
    }

    public static string? FindRpcs3()
    {
        string[] probes =
        {
            @"C:\RPCS3\rpcs3.exe",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RPCS3", "rpcs3.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RPCS3", "rpcs3.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "RPCS3", "rpcs3.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "RPCS3", "rpcs3.exe"),
        };
        // Returns the first probe that exists, in the listed order, or null when none does.
        return probes.FirstOrDefault(File.Exists);
    }
}
