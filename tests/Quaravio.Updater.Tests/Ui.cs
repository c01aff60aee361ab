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
    public static void Run(Action<MainForm> step) => Run(form => { step(form); return Task.CompletedTask; });

    /// <summary>
    /// The step starts half a second after Shown, past the form's own 200 ms wait before its
    /// automatic check, and the window closes when the step ends.
    /// </summary>
    public static void Run(Func<MainForm, Task> step)
    {
        Exception? error = null;
        var thread = new Thread(() =>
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
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromMinutes(2)), "the window did not close");
        if (error is not null)
            ExceptionDispatchInfo.Capture(error).Throw();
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
            Form? dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != owner && f.AcceptButton is not null);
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
        Directory.CreateDirectory(Path.Combine(root, "system"));
        File.WriteAllText(Path.Combine(root, "system", "L2.exe"), "");
        return root;
    }

    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "quaravio-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// In-process, the "updater's folder" is the test host's, where a found client gets saved.
    /// </summary>
    public static string HostConfigPath => Path.Combine(Path.GetDirectoryName(Application.ExecutablePath)!, "pelreno-updater.path");
}
