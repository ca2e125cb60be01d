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

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "icosetup-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
