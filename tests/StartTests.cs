/*
 * Builds MainForm with no pipeline in the real environment, apart from pointing XDG_DATA_HOME at a
 * temporary RPCS3 folder, and checks the defaults filled in at construction and the log toggle.
 */
namespace ICOSetup.Tests;

public class StartTests
{
    [Fact]
    public void StartFillsRpcs3FirmwareDestinationAndToolRows()
    {
        // Under Mono, LocalApplicationData is $XDG_DATA_HOME, one of the places RPCS3 is looked for.
        var data = Reach.TempDir();
        var rpcs3 = Path.Combine(data, "RPCS3");
        Directory.CreateDirectory(Path.Combine(rpcs3, "dev_flash"));
        File.WriteAllText(Path.Combine(rpcs3, "rpcs3.exe"), "");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);

        using var form = new MainForm(null, null);

        // The title ends in a three-part version number. The destination defaults to C:\Games even
        // under Mono.
        Assert.Matches(@"^ICO PC Port Setup \d+\.\d+\.\d+$", form.Text);
        Assert.Equal(Path.Combine(rpcs3, "rpcs3.exe"), Reach.Get<TextBox>(form, "_rpcs3").Text);
        Assert.Equal(Path.Combine(rpcs3, "dev_flash"), Reach.Get<TextBox>(form, "_fw").Text);
        Assert.Equal(@"C:\Games", Reach.Get<TextBox>(form, "_dest").Text);
        // This class sets up no Visual Studio installation, so the label reports it missing.
        Assert.StartsWith("✖ Visual Studio", Reach.Get<Label>(form, "_vsLabel").Text);
        Assert.Contains("Python", Reach.Get<Label>(form, "_pyLabel").Text);
        Assert.Contains("CPU:", Reach.Get<Label>(form, "_cpuLabel").Text);
    }

    [Fact]
    public void ShowAndHideDetailsToggleTheLog()
    {
        using var form = new MainForm(null, null);
        // Without Show, log.Visible would stay false after the toggle.
        form.Show();
        var toggle = Reach.Get<Button>(form, "_logToggle");
        var log = Reach.Get<TextBox>(form, "_log");

        toggle.PerformClick();
        Assert.True(log.Visible);
        Assert.Equal(Strings.HideLog, toggle.Text);
        toggle.PerformClick();
        Assert.False(log.Visible);
        Assert.Equal(Strings.ShowLog, toggle.Text);
    }
}
