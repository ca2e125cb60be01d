/*
 * Drives MainForm through reflection, against a temporary game folder, an RPCS3 folder with
 * firmware, and a complete Visual Studio component list, all built in the constructor. Install
 * starts OnInstall and queues the answer to its consent prompt, and Reach.Pump runs the message
 * loop until the task ends. The tests check the order in which inputs are validated, a full
 * install followed by Play, a failing pipeline, cancelling and closing mid-run, and the progress
 * bar's arithmetic. Each test gets a fresh form and directory, and Dispose closes the form before
 * the base restores the working directory and PATH.
 */
namespace ICOSetup.Tests;

/// <summary>
/// Checking the inputs, installing, the progress bar, failure and cancel, through MainForm as
/// Program starts it, with the stand-in pipeline of stubs/payload and a game dump, firmware and
/// rpcs3.exe made here. "Create desktop shortcut" is unchecked: Mono has no COM.
/// </summary>
public class InstallTests : StandIns
{
    readonly MainForm _form;
    readonly string _disc, _elf, _install;

    public InstallTests()
    {
        // With every listed component present, the Visual Studio check passes, so the tool check
        // in ValidateInputs only fails where a test removes Python.
        Installation(Toolchain.VsComponents);
        _disc = Path.Combine(Dir, "BCUS98259");
        // The PS3_GAME/USRDIR layout is what separates this folder from Dir, which ValidateInputs
        // rejects as not ICO; AutoFromGame picks the ELF up from here.
        var usrdir = Path.Combine(_disc, "PS3_GAME", "USRDIR");
        Directory.CreateDirectory(Path.Combine(usrdir, "ICO"));
        File.WriteAllText(Path.Combine(usrdir, "ICO", "ico.psarc"), "archive");
        _elf = Path.Combine(usrdir, "ICO.elf");
        File.WriteAllBytes(_elf, new byte[] { 0x7f, (byte)'E', (byte)'L', (byte)'F', 2, 2, 1 });
        // RPCS3 and its firmware where Setup looks: LocalApplicationData/RPCS3.
        var rpcs3 = Path.Combine(Dir, "RPCS3");
        Directory.CreateDirectory(Path.Combine(rpcs3, "dev_flash", "sys", "external"));
        File.WriteAllText(Path.Combine(rpcs3, "dev_flash", "sys", "external", "flashATRAC.pic"), "codec");
        File.WriteAllText(Path.Combine(rpcs3, "rpcs3.exe"), "");

        _form = new MainForm(Path.Combine(Stubs, "payload"), null);
        // Showing the form lets Visible on child controls such as _log report true, because a
        // control inside a hidden form never reads as visible.
        _form.Show();
        Box("_game").Text = _disc;
        Box("_dest").Text = Path.Combine(Dir, "Games");
        Reach.Get<CheckBox>(_form, "_shortcut").Checked = false;
        // The destination folder joined with "ICO"; the test at 157 confirms that validation
        // derives the same path.
        _install = Path.Combine(Dir, "Games", "ICO");
    }

    public override void Dispose()
    {
        _form.Dispose();
        base.Dispose();
    }

    TextBox Box(string name) => Reach.Get<TextBox>(_form, name);
    string? Validate() => (string?)Reach.Call(_form, "ValidateInputs");
    string Status => Reach.Get<Label>(_form, "_status").Text;

    Task Install()
    {
        // The test thread has no synchronization context, so OnInstall's continuations would
        // otherwise run on the thread pool instead of the thread Pump is pumping.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // The timer has to start before the call, because the prompt is modal and blocks until the
        // timer's tick closes it.
        Reach.Answer(DialogResult.Yes); // the consent to download the Python packages
        return (Task)Reach.Call(_form, "OnInstall")!;
    }

    [Fact]
    public void TheGameFillsAnEmptyElfAndEachElfChoiceEnablesItsOwnRow()
    {
        // AutoFromGame fills _elf only while it is empty, so the path typed at 116 survives the
        // second call.
        Reach.Call(_form, "AutoFromGame");
        Assert.Equal(_elf, Box("_elf").Text);
        Box("_elf").Text = "mine.elf";
        Reach.Call(_form, "AutoFromGame");
        Assert.Equal("mine.elf", Box("_elf").Text);

        // By default the RPCS3 row is active; choosing _manual swaps which row is enabled.
        Assert.True(Box("_rpcs3").Enabled && !Box("_elf").Enabled);
        Reach.Get<RadioButton>(_form, "_manual").Checked = true;
        Assert.True(Box("_elf").Enabled && !Box("_rpcs3").Enabled);
    }

    [Fact]
    public void ValidateInputsRefusesWhatIsMissingOrWrongAndPassesTheRest()
    {
        // Whitespace counts as empty. Each later step fixes one input, so every assertion shows
        // which check comes next.
        Box("_game").Text = " ";
        Assert.Equal(Strings.ErrGame, Validate());
        Box("_game").Text = Dir;
        Assert.Equal(Strings.ErrGameNotIco, Validate());
        Box("_game").Text = _disc;
        Box("_rpcs3").Text = "";
        Assert.Equal(Strings.ErrRpcs3, Validate());
        // In manual mode the empty _rpcs3 no longer fails, and the missing ELF is reported
        // instead.
        Reach.Get<RadioButton>(_form, "_manual").Checked = true;
        Assert.Equal(Strings.ErrElf, Validate());
        Box("_elf").Text = _elf;
        var firmware = Box("_fw").Text;
        Box("_fw").Text = Dir;
        Assert.Equal(Strings.ErrFw, Validate());
        Box("_fw").Text = Path.GetDirectoryName(firmware); // the parent of dev_flash is taken too
        Box("_dest").Text = "";
        Assert.Equal(Strings.ErrDest, Validate());
        // Eighty characters under Dir push the path past the length ValidateInputs accepts.
        Box("_dest").Text = Path.Combine(Dir, new string('d', 80));
        Assert.Equal(Strings.ErrDestLong, Validate());
        Box("_dest").Text = Path.Combine(Dir, "Games");
        // A non-empty target folder without install.json is refused.
        Directory.CreateDirectory(_install);
        File.WriteAllText(Path.Combine(_install, "notes.txt"), "");
        Assert.Equal(Strings.ErrDestOther, Validate());
        File.WriteAllText(Path.Combine(_install, "install.json"), "{}"); // an earlier install: an update
        var python = Reach.Get<Toolchain.PyInfo>(_form, "_py");
        // A missing Python fails the tool check; restoring it lets the final call pass.
        Reach.Set(_form, "_py", null);
        Assert.Equal(Strings.ErrTools, Validate());
        Reach.Set(_form, "_py", python);

        // Null means valid. Validation also stores _installDir as it goes.
        Assert.Null(Validate());
        Assert.Equal(_install, Reach.Get<string>(_form, "_installDir"));
    }

    [Fact]
    public void InstallRunsThePipelineAndPlayStartsTheGame()
    {
        Reach.Pump(Install());

        Assert.StartsWith("✔ Installed in ", Status);
        Assert.Equal(100, Reach.Get<ProgressBar>(_form, "_bar").Value);
        Assert.True(File.Exists(Path.Combine(_install, "install.json")));
        Assert.True(File.Exists(Path.Combine(_install, "USRDIR", "ICO", "ico.psarc")));
        // The build folder is removed after a successful run, and the log keeps the step markers
        // but not the progress lines.
        Assert.False(Directory.Exists(Path.Combine(_install, "build")));
        var log = File.ReadAllText(Path.Combine(_install, "logs", "install.log"));
        Assert.Contains("@@STEP 11/11", log);
        Assert.DoesNotContain("@@PROGRESS", log);
        Assert.Equal(Strings.Play, Reach.Get<Button>(_form, "_install").Text);

        // The button now reads Play, so a second OnInstall starts the game instead of installing.
        Reach.Pump((Task)Reach.Call(_form, "OnInstall")!);
        var played = Path.Combine(_install, "ico.log");
        // The game writes ico.log on its own; this polls for at most 50 × 100 ms, five seconds.
        for (int i = 0; i < 50 && !File.Exists(played); i++) Thread.Sleep(100);
        Assert.StartsWith("ICO started", File.ReadAllText(played));
        Assert.True(_form.IsDisposed);
    }

    [Fact]
    public void APipelineFaultShowsItsErrorAndOpensTheDetails()
    {
        Reach.Get<RadioButton>(_form, "_manual").Checked = true;
        // The ELF no longer begins with the bytes written in the constructor, so the pipeline
        // rejects it and its message appears in the status.
        File.WriteAllText(_elf, "SCE\0 still encrypted");
        Box("_elf").Text = _elf;

        Reach.Pump(Install());

        Assert.Equal(Strings.Failed(_elf + " is not a decrypted ELF file"), Status);
        Assert.True(Reach.Get<TextBox>(_form, "_log").Visible);
        Assert.Equal(Strings.Install, Reach.Get<Button>(_form, "_install").Text);
    }

    Task InstallUntilCompiling()
    {
        var run = Install();
        // The loop also ends if the run finishes, so a pipeline that never reaches step 10 fails
        // the assertion instead of hanging.
        while (!Status.StartsWith("[10/11]") && !run.IsCompleted) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.StartsWith("[10/11]", Status);
        Reach.Answer(DialogResult.Yes); // Stop the installation?
        return run;
    }

    [Fact]
    public void CancelOrClosingTheWindowStopsTheRunningPipeline()
    {
        var run = InstallUntilCompiling();
        Reach.Call(_form, "OnCancel");
        Reach.Pump(run);
        Assert.Equal(Strings.Cancelled, Status);
        // After a cancel, the Cancel button turns into Close.
        Assert.Equal(Strings.Close, Reach.Get<Button>(_form, "_cancel").Text);
        Assert.False(File.Exists(Path.Combine(_install, "ico.exe")));

        // A cancelled install holds no install.json, so it is not taken as one to update.
        Box("_dest").Text = Path.Combine(Dir, "Other");
        // This run is left unawaited; closing the form is what must stop it.
        InstallUntilCompiling();
        _form.Close();
        // The closed form shows no outcome: the pipeline, left alone, would finish within this.
        Thread.Sleep(3000);
        Assert.True(_form.IsDisposed);
        Assert.False(File.Exists(Path.Combine(Dir, "Other", "ICO", "ico.exe")));
    }

    [Fact]
    public void SetBarWeighsTheElevenStepsAndSharesEquallyOtherwise()
    {
        void Bar(int index, int count, double pct, int expected)
        {
            // The step fields are set directly, and DoEvents handles pending messages before the
            // bar is read.
            Reach.Set(_form, "stepIndex", index);
            Reach.Set(_form, "stepCount", count);
            Reach.Call(_form, "SetBar", pct);
            Application.DoEvents();
            Assert.Equal(expected, Reach.Get<ProgressBar>(_form, "_bar").Value);
        }
        // With four equal steps, 37 matches one full step of 25 plus half of the second, 12.5,
        // truncated. Eleven equal steps would put 50% of step 10 near (9 + 0.5) / 11 ≈ 86, so 58
        // shows that these steps carry unequal weights. An index past the count fills the bar at
        // 100.
        Bar(10, 11, 50, 58);
        Bar(2, 4, 50, 37);
        Bar(12, 11, 0, 100);
    }
}
