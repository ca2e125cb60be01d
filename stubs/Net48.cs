// Stand-ins, compiled into the net48 build only (the one that runs under Mono), for the .NET 8
// members that the product calls and that neither .NET Framework 4.8 nor the Polyfill package has.
// Each does the real work; the net8.0-windows build uses the framework's own members.
using System.IO.Compression;

namespace System.Runtime.Intrinsics.X86
{
    static class CpuFlags
    {
        // The flags of the first processor in /proc/cpuinfo; none where that file or line is missing.
        static readonly string[] Flags = File.Exists("/proc/cpuinfo")
            ? File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("flags"))?.Split(':')[1].Split(' ') ?? []
            : [];

        public static bool Has(string flag) => Flags.Contains(flag);
    }

    static class Avx2 { public static bool IsSupported => CpuFlags.Has("avx2"); }

    static class Fma { public static bool IsSupported => CpuFlags.Has("fma"); }
}

namespace ICOSetup
{
    /// <summary>
    /// What the generated ApplicationConfiguration does on .NET Framework.
    /// </summary>
    static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    static class Net48Extensions
    {
        extension(FolderBrowserDialog dialog)
        {
            public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }

            // The .NET Framework dialog has no title of its own to show the description in.
            public bool UseDescriptionForTitle { get => false; set { } }
        }

        extension(ZipFile)
        {
            public static void ExtractToDirectory(Stream source, string destination)
            {
                using var archive = new ZipArchive(source);
                archive.ExtractToDirectory(destination);
            }
        }
    }
}
