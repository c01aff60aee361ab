using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Quaravio.Updater.Tests;

/// <summary>
/// Runs the updater's window as Program.Main does, on an STA thread with its own message loop,
/// and reaches its private parts by name.
/// </summary>
internal static class Ui
{
    /// <summary>
    /// The test's build output, which holds the built updater and stand-ins (xunit runs a shadow
    /// copy of the test assembly alone).
    /// </summary>
    public static string BuildDir => AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// In-process, the "updater's folder" is the test host's, where a found client gets saved.
    /// </summary>
    public static string HostConfigPath => Path.Combine(Path.GetDirectoryName(Application.ExecutablePath)!, "pelreno-updater.path");

    public static void Run(Action<MainForm> step) => Run(form => { step(form); return Task.CompletedTask; });

    /// <summary>
    /// The step starts half a second after Shown, past the form's own 200 ms wait before its
    /// automatic check, and the window closes when the step ends.
    /// </summary>
    public static void Run(Func<MainForm, Task> step)
    {
        Exception? error = null;
        var closed = new ManualResetEventSlim();
        UiThread.Add(() =>
        {
            try
            {
                Application.EnableVisualStyles();
                var form = new MainForm();
                var timer = new System.Windows.Forms.Timer { Interval = 500 };
                timer.Tick += async (_, _) =>
                {
                    timer.Stop();
                    try { await step(form); }
                    catch (Exception e) { error = e; }
                    form.Close();
                };
                form.Shown += (_, _) => timer.Start();
                Application.Run(form);
            }
            finally { closed.Set(); }
        });
        Assert.True(closed.Wait(TimeSpan.FromMinutes(2)), "the window did not close");
        File.Delete(HostConfigPath);
        if (error is not null)
            ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>
    /// One STA thread runs every window in turn: Mono's WindowsFormsSynchronizationContext posts
    /// awaits to the thread that made the first control, so a window on a later thread never
    /// resumes them.
    /// </summary>
    private static readonly BlockingCollection<Action> UiThread = StartUiThread();

    private static BlockingCollection<Action> StartUiThread()
    {
        var jobs = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            foreach (Action job in jobs.GetConsumingEnumerable())
                job();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return jobs;
    }

    /// <summary>
    /// Accepts the next dialog that opens (Mono's FolderBrowserDialog is a form with an
    /// AcceptButton). Its timer must start before the click: a timer inside a modal loop of its
    /// own Tick handler does not tick again.
    /// </summary>
    public static void AcceptNextDialog(MainForm owner)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 300 };
        timer.Tick += (_, _) =>
        {
            Form? dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != owner && f.Visible && f.AcceptButton is not null);
            if (dialog is null)
                return;
            timer.Stop();
            dialog.AcceptButton!.PerformClick();
        };
        timer.Start();
    }

    public static T Get<T>(this MainForm form, string field) =>
        (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);

    public static object? Call(this MainForm form, string method, params object?[] args) =>
        typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!.Invoke(form, args);

    public static void Press(this MainForm form, string button) => form.Get<Button>(button).PerformClick();

    public static string Log(this MainForm form) => form.Get<TextBox>("_log").Text;

    /// <summary>A client folder: system\L2.exe is what makes a folder one.</summary>
    public static string MakeClient(string root)
    {
        Write(root, Path.Combine("system", "L2.exe"), "");
        return root;
    }

    public static string Write(string root, string relative, string text)
    {
        string path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "quaravio-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
