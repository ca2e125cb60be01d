using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ICOSetup.Tests;

/// <summary>
/// Reaches the form's private members by reflection, so that their visibility stays as it is.
/// </summary>
static class Reach
{
    const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

    public static T Get<T>(object target, string field) => (T)target.GetType().GetField(field, Any)!.GetValue(target)!;

    public static void Set(object target, string field, object? value) => target.GetType().GetField(field, Any)!.SetValue(target, value);

    public static object? Call(object target, string method, params object?[] args)
    {
        try { return target.GetType().GetMethod(method, Any)!.Invoke(target, args); }
        catch (TargetInvocationException e) { throw e.InnerException!; }
    }

    /// <summary>
    /// Answers the next message box, as a user would.
    /// </summary>
    public static void Answer(DialogResult answer)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is not MainForm && f.Visible);
            if (box == null) return;
            timer.Dispose();
            box.DialogResult = answer;
        };
        timer.Start();
    }

    /// <summary>
    /// Runs the message loop until the task is done and what it posted to the form is shown.
    /// </summary>
    public static void Pump(Task task)
    {
        var until = DateTime.Now.AddMinutes(2);
        while (!task.IsCompleted && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); }
        if (!task.IsCompleted) throw new TimeoutException();
        Thread.Sleep(100);
        Application.DoEvents();
        task.GetAwaiter().GetResult();
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "icosetup-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
