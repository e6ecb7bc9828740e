/*
 * Reflection and threading helpers for the test classes. They reach private members by name, run a
 * program's Main on its own STA thread, send work to a form's UI thread with a time limit, and
 * poll until a form or condition appears. Test parallelization is turned off because the tests
 * share process-wide state such as Application.OpenForms, environment variables and static updater
 * settings.
 */
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Helpers
{
    /// <summary>
    /// Includes non-public members, so tests can read fields such as _toolbar or _image that the
    /// forms keep private.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    public static T Get<T>(object target, string field) => (T)target.GetType().GetField(field, Any)!.GetValue(target);

    public static object? Call(object target, string method, params object[] args)
        => target.GetType().GetMethod(method, Any)!.Invoke(target, args);

    /// <summary>
    /// The method is looked up on Control rather than the runtime type, so protected On* methods
    /// declared there are found even where a subclass does not declare them.
    /// </summary>
    public static void Raise(Control control, string method, EventArgs e) => typeof(Control).GetMethod(method, Any)!.Invoke(control, [e]);

    /// <summary>Runs the delegate on the control's thread, failing instead of hanging when that thread does not answer.</summary>
    public static object? On(Control control, Delegate action)
    {
        var call = control.BeginInvoke(action);
        if (!call.AsyncWaitHandle.WaitOne(15000)) throw new TimeoutException("the UI thread did not answer");
        // This is reached only after the wait succeeded, so EndInvoke does not block; it returns
        // what the delegate returned.
        return control.EndInvoke(call);
    }

    public static object? RunMain(Type program, params string[] args) => program.GetMethod("Main", Any)!.Invoke(null, [args]);

    /// <summary>Runs the action on a new STA thread, as a program's Main runs.</summary>
    public static Thread StartSta(Action action)
    {
        // Background, so a thread whose message loop never ends does not keep the test process
        // alive.
        var thread = new Thread(() => action()) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    public static T WaitFor<T>(Func<T?> probe, int seconds = 15) where T : class
    {
        // Polls every 100 ms until the probe returns non-null or the deadline passes.
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            if (probe() is { } found) return found;
        throw new TimeoutException("waited in vain for " + typeof(T).Name);
    }

    /// <summary>
    /// Maps true to a non-null string so that the class-constrained WaitFor can poll a bool.
    /// </summary>
    public static void WaitUntil(Func<bool> condition, int seconds = 15) => WaitFor(() => condition() ? "" : null, seconds);

    /// <summary>
    /// Requires a created handle as well as visibility, so callers can BeginInvoke on the returned
    /// form at once.
    /// </summary>
    public static T OpenForm<T>() where T : Form => WaitFor(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.IsHandleCreated && f.Visible));

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ps-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Alpha is ignored, so only the colour channels decide.
    /// </summary>
    public static bool IsBlank(Color c) => c.R == 255 && c.G == 255 && c.B == 255;
}
