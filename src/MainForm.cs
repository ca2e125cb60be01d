/*
 * Collects install paths and options in a fixed-size form, shows the state of the toolchain, then
 * runs a multi-stage install off the UI thread. The constructor builds the controls, prefills
 * paths and probes tools; an Install click validates the inputs (which also sets _installDir),
 * asks for confirmation and runs RunAll on a pool thread. RunAll extracts the embedded payload or
 * uses the source override, creates a venv, runs pip and the pipeline script, then makes
 * shortcuts. Run starts each child process, copies its output to the log and turns "@@" lines from
 * the pipeline into status and progress. Worker code reaches the UI only through BeginInvoke in
 * Status, Log and SetBar, and Stop kills the process held in _proc.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Text;

namespace ICOSetup;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Three-part assembly version, or "0.0.0" when the assembly has none; it appears in the title
    /// and the log header, and is passed to the pipeline as --version.
    /// </summary>
    static string Version => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
    readonly TextBox _game = new(), _rpcs3 = new(), _elf = new(), _fw = new(), _dest = new();
    readonly RadioButton _auto = new(), _manual = new();
    readonly CheckBox _copy = new(), _shortcut = new();
    readonly Label _vsLabel = new(), _pyLabel = new(), _cpuLabel = new(), _status = new();
    readonly Button _vsFix = new(), _pyFix = new(), _install = new(), _cancel = new(), _logToggle = new(), _rpcs3Browse = new(), _elfBrowse = new();
    readonly ProgressBar _bar = new();
    readonly TextBox _log = new();
    /// <summary>
    /// Paths from the constructor. A non-null _sourceOverride makes RunAll skip payload extraction,
    /// and _ps3recompOverride replaces the default external\ps3recomp folder under the source.
    /// </summary>
    string? _sourceOverride, _ps3recompOverride;
    /// <summary>
    /// _running is set only by SetRunning and decides whether closing needs confirmation;
    /// _cancelRequested is set by Stop, read by the worker between stages and cleared after
    /// Cancelled is shown; _finished turns the next Install click into Launch.
    /// </summary>
    bool _running, _cancelRequested, _finished;
    /// <summary>
    /// Process currently run by Run, kept so Stop can kill it; it is null between processes.
    /// </summary>
    Process? _proc;
    Toolchain.VsInfo? _vs;
    Toolchain.PyInfo? _py;
    /// <summary>
    /// Assigned only when ValidateInputs succeeds, so every path RunAll builds depends on
    /// validation having run first.
    /// </summary>
    string _installDir = "";
    int stepIndex, stepCount = 1;
    /// <summary>
    /// Open only during a run; Log writes to it while it is non-null.
    /// </summary>
    TextWriter? _logFile;

    public MainForm(string? source, string? ps3recomp)
    {
        _sourceOverride = source;
        _ps3recompOverride = ps3recomp;
        Text = Strings.Title + " " + Version;
        Font = new Font("Segoe UI", 9F);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // BuildUi has to create and place the controls before Prefill fills them and UpdateElfMode
        // enables or disables them.
        BuildUi();
        Prefill();
        RefreshTools();
    }

    void BuildUi()
    {
        var root = new TableLayoutPanel { Location = Point.Empty, ColumnCount = 1, Padding = new(16, 12, 16, 12), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 700));
        Controls.Add(root);

        root.Controls.Add(new Label { Text = "ICO — PC Port", Font = new Font("Segoe UI Semibold", 16F), AutoSize = true, Margin = new(0, 0, 0, 2) });
        root.Controls.Add(new Label { Text = Strings.Intro, AutoSize = true, MaximumSize = new(680, 0), Margin = new(0, 0, 0, 8) });

        // 1 — game folder
        var g1 = Group(Strings.GameGroup);
        // The hint is placed at cell (0,0) and fetched back by position so it can span all three
        // columns.
        g1.Controls.Add(Hint(Strings.GameHint), 0, 0); g1.SetColumnSpan(g1.GetControlFromPosition(0, 0), 3);
        AddPathRow(g1, 1, "PS3_GAME:", _game, BrowseFolder(_game, Strings.GameHint));
        // Group returns the inner table, so its Parent is the GroupBox that goes into the root
        // layout.
        root.Controls.Add(g1.Parent!);
        // 2 — elf
        var g2 = Group(Strings.ElfGroup);
        _auto.Text = Strings.ElfAuto; _auto.AutoSize = true; _auto.Checked = true;
        _manual.Text = Strings.ElfManual; _manual.AutoSize = true;
        // Only _auto is handled, because checking either radio button in the group changes _auto
        // as well.
        _auto.CheckedChanged += (_, _) => UpdateElfMode();
        var help = new LinkLabel { Text = Strings.ElfHelp, AutoSize = true, Anchor = AnchorStyles.Right };
        help.LinkClicked += (_, _) => OpenUrl("https://github.com/pellenor/ico-recomp/blob/main/docs/DECRYPTING.md");
        g2.Controls.Add(_auto, 0, 0); g2.SetColumnSpan(_auto, 2);
        g2.Controls.Add(help, 2, 0);
        AddPathRow(g2, 1, Strings.Rpcs3Exe, _rpcs3, _rpcs3Browse);
        // After a file is picked, AutoFirmware may fill the firmware path from the folder beside
        // it.
        _rpcs3Browse.Click += (_, _) => PickFile(_rpcs3, "rpcs3.exe|rpcs3.exe", () => AutoFirmware());
        g2.Controls.Add(_manual, 0, 2); g2.SetColumnSpan(_manual, 3);
        AddPathRow(g2, 3, Strings.ElfFile, _elf, _elfBrowse);
        _elfBrowse.Click += (_, _) => PickFile(_elf, "ICO.elf|*.elf", null);
        root.Controls.Add(g2.Parent!);
        // 3 — firmware
        var g3 = Group(Strings.FwGroup);
        g3.Controls.Add(Hint(Strings.FwHint), 0, 0); g3.SetColumnSpan(g3.GetControlFromPosition(0, 0), 3);
        AddPathRow(g3, 1, "dev_flash:", _fw, BrowseFolder(_fw, Strings.FwGroup));
        root.Controls.Add(g3.Parent!);
        // 4 — destination
        var g4 = Group(Strings.DestGroup);
        g4.Controls.Add(Hint(Strings.DestHint), 0, 0); g4.SetColumnSpan(g4.GetControlFromPosition(0, 0), 3);
        AddPathRow(g4, 1, "", _dest, BrowseFolder(_dest, Strings.DestHint));
        _copy.Text = Strings.CopyGame; _copy.AutoSize = true; _copy.Checked = true;
        _shortcut.Text = Strings.Shortcut; _shortcut.AutoSize = true; _shortcut.Checked = true;
        g4.Controls.Add(_copy, 0, 2); g4.SetColumnSpan(_copy, 3);
        g4.Controls.Add(_shortcut, 0, 3); g4.SetColumnSpan(_shortcut, 3);
        root.Controls.Add(g4.Parent!);
        // 5 — tools
        var g5 = Group(Strings.ToolsGroup);
        ToolRow(g5, 0, _vsLabel, _vsFix);
        _vsFix.Click += (_, _) => FixVs();
        ToolRow(g5, 1, _pyLabel, _pyFix);
        _pyFix.Click += (_, _) => FixPython();
        _cpuLabel.AutoSize = true;
        g5.Controls.Add(_cpuLabel, 0, 2); g5.SetColumnSpan(_cpuLabel, 3);
        root.Controls.Add(g5.Parent!);
        // status + actions
        _bar.Dock = DockStyle.Top; _bar.Height = 18; _bar.Margin = new(0, 8, 0, 4);
        root.Controls.Add(_bar);
        _status.AutoSize = true; _status.MaximumSize = new(680, 0);
        root.Controls.Add(_status);
        var actions = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Top, AutoSize = true };
        _install.Text = Strings.Install; _install.AutoSize = true; _install.Padding = new(12, 2, 12, 2);
        // The handler is async so the window stays responsive while RunAll runs on a pool thread.
        _install.Click += async (_, _) => await OnInstall();
        _cancel.Text = Strings.Close; _cancel.AutoSize = true;
        _cancel.Click += (_, _) => OnCancel();
        _logToggle.Text = Strings.ShowLog; _logToggle.AutoSize = true;
        _logToggle.Click += (_, _) => { _log.Visible = !_log.Visible; _logToggle.Text = _log.Visible ? Strings.HideLog : Strings.ShowLog; };
        actions.Controls.AddRange(new Control[] { _install, _cancel, _logToggle });
        root.Controls.Add(actions);
        _log.Multiline = true; _log.ReadOnly = true; _log.ScrollBars = ScrollBars.Vertical;
        _log.Font = new Font("Consolas", 8.5F); _log.Height = 200; _log.Dock = DockStyle.Top;
        _log.Visible = false; _log.WordWrap = false;
        root.Controls.Add(_log);

        AcceptButton = _install;
        // Closing the window during a run needs confirmation. Declining keeps the form open;
        // confirming stops the run as Cancel does.
        FormClosing += (_, e) => { if (!_running) return; if (ConfirmStop()) Stop(); else e.Cancel = true; };
    }

    /// <summary>
    /// Wraps a three-column table in a GroupBox: an auto-sized label column, a field column taking
    /// the remaining width, and an auto-sized button column.
    /// </summary>
    static TableLayoutPanel Group(string title)
    {
        var gb = new GroupBox { Text = title, Dock = DockStyle.Top, AutoSize = true, Padding = new(8, 4, 8, 6) };
        var t = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 3, AutoSize = true };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        gb.Controls.Add(t);
        return t;
    }

    static Label Hint(string text) => new() { Text = text, AutoSize = true, ForeColor = SystemColors.GrayText, MaximumSize = new(640, 0), UseMnemonic = false, Margin = new(3, 0, 3, 4) };

    static void AddPathRow(TableLayoutPanel t, int row, string label, TextBox box, Button browse)
    {
        t.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new(3, 7, 3, 3) }, 0, row);
        box.Dock = DockStyle.Fill;
        t.Controls.Add(box, 1, row);
        browse.Text = Strings.Browse; browse.AutoSize = true;
        t.Controls.Add(browse, 2, row);
    }

    static void ToolRow(TableLayoutPanel t, int row, Label l, Button fix)
    {
        l.AutoSize = true; l.Anchor = AnchorStyles.Left; l.Margin = new(3, 7, 3, 3);
        t.Controls.Add(l, 0, row); t.SetColumnSpan(l, 2);
        fix.Text = Strings.InstallMissing; fix.AutoSize = true;
        t.Controls.Add(fix, 2, row);
    }

    /// <summary>
    /// Creates the Browse button for a folder field; the dialog starts in the current folder when
    /// it exists.
    /// </summary>
    Button BrowseFolder(TextBox target, string description)
    {
        var b = new Button();
        b.Click += (_, _) =>
        {
            using var d = new FolderBrowserDialog { Description = description, UseDescriptionForTitle = true };
            if (Directory.Exists(target.Text)) d.InitialDirectory = target.Text;
            // Choosing the game folder also tries to fill the elf path from it.
            if (d.ShowDialog(this) == DialogResult.OK) { target.Text = d.SelectedPath; if (target == _game) AutoFromGame(); }
        };
        return b;
    }

    void PickFile(TextBox target, string filter, Action? after)
    {
        using var d = new OpenFileDialog { Filter = filter };
        if (File.Exists(target.Text)) d.InitialDirectory = Path.GetDirectoryName(target.Text);
        if (d.ShowDialog(this) == DialogResult.OK) { target.Text = d.FileName; after?.Invoke(); }
    }

    void UpdateElfMode()
    {
        _rpcs3.Enabled = _rpcs3Browse.Enabled = _auto.Checked;
        _elf.Enabled = _elfBrowse.Enabled = !_auto.Checked;
    }

    void Prefill()
    {
        var rpcs3 = Toolchain.FindRpcs3();
        if (rpcs3 != null) { _rpcs3.Text = rpcs3; AutoFirmware(); }
        _dest.Text = @"C:\Games";
        UpdateElfMode();
    }

    void AutoFirmware()
    {
        // Never overwrites a firmware path already entered, and looks for dev_flash only beside an
        // existing _rpcs3 file.
        if (_fw.Text.Length > 0 || !File.Exists(_rpcs3.Text)) return;
        var dev = Path.Combine(Path.GetDirectoryName(_rpcs3.Text)!, "dev_flash");
        if (Directory.Exists(dev)) _fw.Text = dev;
    }

    void AutoFromGame()
    {
        var game = GameDir();
        if (game == null) return;
        var elf = Path.Combine(game, "USRDIR", "ICO.elf");
        // The elf path is filled only when the field is still empty and the file is present under
        // USRDIR.
        if (File.Exists(elf) && _elf.Text.Length == 0) _elf.Text = elf;
    }

    /// <summary>
    /// Accepts either PS3_GAME itself or its parent; for example "D:\dump" with a PS3_GAME
    /// subfolder becomes "D:\dump\PS3_GAME". Returns null unless USRDIR\ICO\ico.psarc exists, and
    /// both validation and the pipeline arguments use this result.
    /// </summary>
    string? GameDir()
    {
        var p = _game.Text.Trim();
        if (p.Length == 0) return null;
        if (Directory.Exists(Path.Combine(p, "PS3_GAME"))) p = Path.Combine(p, "PS3_GAME");
        return File.Exists(Path.Combine(p, "USRDIR", "ICO", "ico.psarc")) ? p : null;
    }

    /// <summary>
    /// Probes the toolchain again on each call. A complete _vs gets a check mark and hides its fix
    /// button; one found but incomplete shows its version with the missing-clang text and keeps the
    /// button.
    /// </summary>
    void RefreshTools()
    {
        _vs = Toolchain.FindVs();
        _vsLabel.Text = _vs?.Complete == true ? "✔ " + Strings.VsOk(_vs.Version)
            : _vs != null ? "✖ " + Strings.VsNoClang(_vs.Version) : "✖ " + Strings.VsMissing;
        _vsFix.Visible = _vs?.Complete != true;
        _py = Toolchain.FindPython();
        _pyLabel.Text = _py != null ? "✔ " + Strings.PyOk(_py.Version) : "✖ " + Strings.PyMissing;
        _pyFix.Visible = _py == null;
        _cpuLabel.Text = (Toolchain.HasAvx2 ? "✔ " : "• ") + (Toolchain.HasAvx2 ? Strings.CpuAvx2 : Strings.CpuNoAvx2);
    }

    /// <summary>
    /// An existing but incomplete _vs install is modified in place; otherwise installing needs
    /// winget. These calls block the UI thread, hence the wait cursor, and the labels are refreshed
    /// afterwards.
    /// </summary>
    void FixVs()
    {
        if (_vs != null && !_vs.Complete)
        {
            if (Ask(Strings.ConfirmVsModify)) { UseWaitCursor = true; Toolchain.ModifyVs(_vs.Path); UseWaitCursor = false; }
        }
        else if (!Toolchain.HasWinget()) { Error(Strings.NoWinget); return; }
        else if (Ask(Strings.ConfirmVs)) { UseWaitCursor = true; Toolchain.RunVisible("winget", Toolchain.WingetVsArgs()); UseWaitCursor = false; }
        RefreshTools();
    }

    void FixPython()
    {
        if (!Toolchain.HasWinget()) { Error(Strings.NoWinget); return; }
        if (Ask(Strings.ConfirmPy)) { UseWaitCursor = true; Toolchain.RunVisible("winget", Toolchain.WingetPythonArgs()); UseWaitCursor = false; }
        RefreshTools();
    }

    /// <summary>
    /// Returns the first failing check's message, or null on success; only the success path sets
    /// _installDir.
    /// </summary>
    string? ValidateInputs()
    {
        if (_game.Text.Trim().Length == 0) return Strings.ErrGame;
        if (GameDir() == null) return Strings.ErrGameNotIco;
        if (_auto.Checked && !File.Exists(_rpcs3.Text)) return Strings.ErrRpcs3;
        if (_manual.Checked && !File.Exists(_elf.Text)) return Strings.ErrElf;
        var fw = _fw.Text.Trim();
        // Like GameDir, this accepts either dev_flash itself or a folder containing it.
        if (Directory.Exists(Path.Combine(fw, "dev_flash"))) fw = Path.Combine(fw, "dev_flash");
        if (!File.Exists(Path.Combine(fw, "sys", "external", "flashATRAC.pic"))) return Strings.ErrFw;
        if (_dest.Text.Trim().Length == 0) return Strings.ErrDest;
        // The install always goes into an ICO subfolder; "C:\Games" becomes "C:\Games\ICO", 12
        // characters against the limit of 80.
        var dest = Path.Combine(Path.GetFullPath(_dest.Text.Trim()), "ICO");
        if (dest.Length > 80) return Strings.ErrDestLong;
        // An existing folder is accepted only when it is empty or already holds install.json.
        if (Directory.Exists(dest) && !File.Exists(Path.Combine(dest, "install.json")) && Directory.EnumerateFileSystemEntries(dest).Any())
            return Strings.ErrDestOther;
        if (_vs?.Complete != true || _py == null) return Strings.ErrTools;
        // Requires 5 GiB when the game is copied and 3 GiB otherwise; 5 * (1L << 30) is
        // 5,368,709,120 bytes. Any exception from DriveInfo skips the space check.
        var gib = _copy.Checked ? 5 : 3;
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(dest)!);
            if (drive.AvailableFreeSpace < gib * (1L << 30)) return Strings.ErrSpace(gib);
        }
        catch { }
        _installDir = dest;
        return null;
    }

    async Task OnInstall()
    {
        // After a successful run the same button reads Play and launches the game.
        if (_finished) { Launch(); return; }
        var error = ValidateInputs();
        if (error != null) { Error(error); return; }
        if (!Ask(Strings.ConfirmPip)) return;
        SetRunning(true);
        var t0 = DateTime.Now;
        int code;
        try
        {
            Directory.CreateDirectory(Path.Combine(_installDir, "logs"));
            // The log file is created only after validation, inside the install folder, and is
            // overwritten on each run.
            // Synchronized, because the stdout and stderr callbacks log from two threads at once.
            _logFile = TextWriter.Synchronized(new StreamWriter(Path.Combine(_installDir, "logs", "install.log"), false, Encoding.UTF8) { AutoFlush = true });
            Log($"{Strings.Title} {Version} — {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            // RunAll returns 0 on success and a nonzero code on failure or cancellation.
            code = await Task.Run(RunAll);
        }
        catch (Exception ex)
        {
            Log(ex.ToString()); code = -1; Status(Strings.Failed(ex.Message));
        }
        // Reached after success, failure or exception, so the controls are re-enabled and the log
        // file is closed on every path.
        SetRunning(false);
        _logFile?.Dispose(); _logFile = null;
        // Success fills the bar and reports whole minutes rounded up; a cancel shows Cancelled and
        // clears the flag for the next run; any other failure opens the log panel.
        if (code == 0)
        {
            _bar.Value = 100;
            Status("✔ " + Strings.Done((int)Math.Ceiling((DateTime.Now - t0).TotalMinutes)));
            _finished = true; _install.Text = Strings.Play;
        }
        else if (_cancelRequested) { Status(Strings.Cancelled); _cancelRequested = false; }
        else { _log.Visible = true; _logToggle.Text = Strings.HideLog; }
    }

    /// <summary>
    /// Runs on the worker thread; cancellation and Fail return 1, and the pipeline's own exit code
    /// is passed through unchanged.
    /// </summary>
    int RunAll()
    {
        Status(Strings.Extracting);
        string source;
        if (_sourceOverride != null) source = _sourceOverride;
        else
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")
                ?? throw new InvalidOperationException(Strings.ErrNoPayload);
            source = Path.Combine(_installDir, "setup", "src");
            // Removes a previous extraction first, because ExtractToDirectory without overwrite
            // throws when a file already exists.
            if (Directory.Exists(source)) Directory.Delete(source, true);
            ZipFile.ExtractToDirectory(stream, source);
        }
        var ps3recomp = _ps3recompOverride ?? Path.Combine(source, "external", "ps3recomp");

        // Cancellation is checked only between stages; a process already running is ended by Stop
        // killing it, which gives Run a nonzero exit code.
        if (_cancelRequested) return 1;
        Status(Strings.Venv);
        var venv = Path.Combine(_installDir, "setup", "venv");
        var venvPython = Path.Combine(venv, "Scripts", "python.exe");
        // An existing venv is reused when its python.exe exists, so a rerun skips creating it.
        if (!File.Exists(venvPython) && Run(_py!.Exe, new[] { "-m", "venv", venv }) != 0) return Fail("python -m venv");
        Status(Strings.Pip);
        var pip = new List<string> { "-m", "pip", "install", "--disable-pip-version-check", "-r", Path.Combine(ps3recomp, "requirements.txt") };
        var constraints = Path.Combine(source, "pipeline", "constraints.txt");
        // The constraints file is passed with -c only when the source contains it.
        if (File.Exists(constraints)) { pip.Add("-c"); pip.Add(constraints); }
        if (Run(venvPython, pip) != 0) return Fail("pip install");

        if (_cancelRequested) return 1;
        var argv = new List<string>
        {
            Path.Combine(source, "pipeline", "ico_pipeline.py"),
            "--game-dir", GameDir()!, "--dev-flash", _fw.Text.Trim(), "--install", _installDir,
            "--ps3recomp", ps3recomp, "--port", Path.Combine(source, "port"),
            "--python", venvPython, "--vs", _vs!.Path,
            "--link-mode", _copy.Checked ? "copy" : "junction",
            "--simd", Toolchain.HasAvx2 ? "avx2" : "sse41",
            "--version", Version,
        };
        // Auto mode gives the pipeline the _rpcs3 path, manual mode the elf file.
        if (_auto.Checked) { argv.Add("--rpcs3"); argv.Add(_rpcs3.Text); } else { argv.Add("--elf"); argv.Add(_elf.Text); }
        var code = Run(venvPython, argv, pipeline: true);
        if (code != 0) return code;

        if (_shortcut.Checked)
        {
            Status(Strings.Shortcuts);
            var exe = Path.Combine(_installDir, "ico.exe");
            Shortcuts.Create(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ICO.lnk"), exe);
            var menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ICO PC Port");
            Directory.CreateDirectory(menu);
            Shortcuts.Create(Path.Combine(menu, "ICO.lnk"), exe);
        }
        // Removing the build folder is best effort; any failure is ignored.
        try { Directory.Delete(Path.Combine(_installDir, "build"), true); } catch { }
        return 0;
    }

    int Fail(string what) { Status(Strings.Failed(what)); return 1; }

    /// <summary>
    /// Arguments go into ArgumentList one by one, so the runtime does the quoting and the quotes in
    /// the logged command line are only for display. The Python variables make output unbuffered
    /// and UTF-8, so lines arrive as they are printed and match the UTF-8 decoding set above.
    /// Blocks until exit and returns the exit code.
    /// </summary>
    int Run(string exe, IEnumerable<string> args, bool pipeline = false)
    {
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        psi.Environment["PYTHONUNBUFFERED"] = "1";
        psi.Environment["PYTHONIOENCODING"] = "utf-8";
        foreach (var a in args) psi.ArgumentList.Add(a);
        Log("> " + exe + " " + string.Join(" ", psi.ArgumentList.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)));
        using var p = new Process { StartInfo = psi };
        string? error = null;
        // Runs on the stdout and stderr reader threads. With pipeline set, "@@STEP 3/11 Build"
        // sets the status to "[3/11] …", stepIndex to 3 and stepCount to 11, and resets the bar to
        // the start of that step. @@PROGRESS lines return without being logged; every other line,
        // including unknown @@ verbs, is logged.
        void Handle(string? line)
        {
            if (line == null) return;
            if (pipeline && line.StartsWith("@@"))
            {
                var verb = line.Split(' ', 2)[0];
                var rest = line.Contains(' ') ? line.Split(' ', 2)[1] : "";
                switch (verb)
                {
                    case "@@STEP":
                        var f = rest.Split(' ', 2);
                        var idx = f[0].Split('/');
                        Status("[" + f[0] + "] " + Strings.Step(f.Length > 1 ? f[1] : ""));
                        stepIndex = int.Parse(idx[0]); stepCount = int.Parse(idx[1]);
                        SetBar(0);
                        break;
                    case "@@PROGRESS":
                        if (double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) SetBar(v);
                        return;
                    case "@@ERROR":
                        // The last @@ERROR line wins and becomes the failure status after the
                        // process exits.
                        error = rest;
                        break;
                    case "@@WARN":
                        // Shown via BeginInvoke so the dialog opens on the UI thread without
                        // stalling the reader thread.
                        BeginInvoke(() => MessageBox.Show(this, rest, Strings.Warn, MessageBoxButtons.OK, MessageBoxIcon.Warning));
                        break;
                }
            }
            Log(line);
        }
        p.OutputDataReceived += (_, e) => Handle(e.Data);
        p.ErrorDataReceived += (_, e) => Handle(e.Data);
        p.Start(); _proc = p;
        p.BeginOutputReadLine(); p.BeginErrorReadLine();
        p.WaitForExit();
        _proc = null;
        if (error != null) Status(Strings.Failed(error));
        return p.ExitCode;
    }

    // Per-step weights in the order the pipeline emits its steps.
    void SetBar(double stepPct)
    {
        // The weights add up to 100. With 11 steps, stepIndex 10 and 50 percent, the earlier steps
        // sum to 21 and the current one is 75, so the bar shows (21 + 37.5) / 100 = 58.5,
        // truncated to 58. For any other step count each step weighs 1; 4 steps at step 2 and 50
        // percent give 1.5 / 4, shown as 37.
        var weights = new double[] { 1, 3, 1, 6, 1, 4, 1, 1, 3, 75, 4 };
        if (stepCount != weights.Length) weights = Enumerable.Repeat(1.0, Math.Max(1, stepCount)).ToArray();
        var before = weights.Take(Math.Max(0, stepIndex - 1)).Sum();
        var total = weights.Sum();
        var cur = stepIndex >= 1 && stepIndex <= weights.Length ? weights[stepIndex - 1] : 0.0;
        var pct = (int)Math.Clamp(100 * (before + cur * stepPct / 100) / total, 0, 100);
        BeginInvoke(() => _bar.Value = pct);
    }

    /// <summary>
    /// Updates the label on the UI thread and also logs the status with an "== " prefix.
    /// </summary>
    void Status(string s) => BeginInvoke(() => { _status.Text = s; Log("== " + s); });

    void Log(string s)
    {
        _logFile?.WriteLine(s);
        // The file line is written even before the window exists; the on-screen append is skipped
        // then, because BeginInvoke needs a created handle.
        if (!IsHandleCreated) return;
        BeginInvoke(() =>
        {
            // Once the box holds more than 2,000,000 characters, only the last 1,000,000 are kept
            // before appending.
            if (_log.TextLength > 2_000_000) _log.Text = _log.Text[^1_000_000..];
            _log.AppendText(s + Environment.NewLine);
        });
    }

    /// <summary>
    /// Locks the inputs during a run. At the end the loop re-enables every field, so UpdateElfMode
    /// disables whichever of the _rpcs3 and _elf pairs is inactive again.
    /// </summary>
    void SetRunning(bool on)
    {
        _running = on;
        foreach (var c in new Control[] { _game, _rpcs3, _elf, _fw, _dest, _auto, _manual, _copy, _shortcut,
            _vsFix, _pyFix, _install, _rpcs3Browse, _elfBrowse })
            c.Enabled = !on;
        if (!on) UpdateElfMode();
        _cancel.Text = on ? Strings.Cancel : Strings.Close;
    }

    void OnCancel()
    {
        if (!_running) { Close(); return; }
        if (ConfirmStop()) Stop();
    }

    /// <summary>
    /// The flag is set before the kill so the worker reports Cancelled instead of a failure; any
    /// error from Kill is ignored.
    /// </summary>
    void Stop()
    {
        _cancelRequested = true;
        try { _proc?.Kill(entireProcessTree: true); } catch { }
    }

    bool ConfirmStop() => MessageBox.Show(this, Strings.ConfirmCancel, Strings.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    void Launch()
    {
        // Starts ico.exe through the shell with the install folder as its working directory, then
        // closes the form.
        Process.Start(new ProcessStartInfo(Path.Combine(_installDir, "ico.exe")) { UseShellExecute = true, WorkingDirectory = _installDir });
        Close();
    }

    bool Ask(string q) => MessageBox.Show(this, q, Strings.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    void Error(string e) => MessageBox.Show(this, e, Strings.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>
    /// Any failure to open the link is ignored.
    /// </summary>
    static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }
}
