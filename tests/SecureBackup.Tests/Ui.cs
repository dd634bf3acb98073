using System.Reflection;
using System.Runtime.ExceptionServices;

namespace SecureBackup.Tests;

/// <summary>
/// Drives the program's windows as a user would: runs a body on an STA thread with a message loop,
/// calls the windows' own handlers, and answers the modal dialogs (message boxes, PIN and folder
/// dialogs) that they open, recording what each one said.
/// </summary>
public static class Ui
{
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new();

    // One UI thread for the whole run: Mono's WindowsFormsSynchronizationContext posts every
    // continuation to the thread that first made it, so the windows' async work must stay there.
    private static readonly Thread UiThread = StartUiThread();

    private static Thread StartUiThread()
    {
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var work in Work.GetConsumingEnumerable()) work();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    /// <summary>Runs body on the UI thread, and disposes the windows it left.</summary>
    public static void Run(Action body)
    {
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { body(); }
            catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
            finally
            {
                foreach (var tray in Trays) { Field<System.Windows.Forms.Timer>(tray, "_schedulerTimer").Dispose(); Field<NotifyIcon>(tray, "_trayIcon").Dispose(); }
                Trays.Clear();
                foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
                done.Set();
            }
        });
        done.Wait();
        error?.Throw();
    }

    /// <summary>Pumps messages until the task ends, then returns its result.</summary>
    public static void Wait(Task task, int seconds = 120)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!task.IsCompleted)
        {
            if (DateTime.Now > until) throw new TimeoutException("the window's task did not end");
            Application.DoEvents();
            Thread.Sleep(10);
        }
        task.GetAwaiter().GetResult();
    }

    /// <summary>Pumps messages until the condition holds (the windows' startup work runs in the background).</summary>
    public static void Until(Func<bool> condition, int seconds = 60)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > until) throw new TimeoutException("the window did not get there");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private static readonly List<BackupApp.TrayApplicationContext> Trays = new();

    /// <summary>Starts the tray application; its scheduler's timer and icon go when the body ends.</summary>
    public static BackupApp.TrayApplicationContext Tray(bool startMinimized = false)
    {
        var tray = new BackupApp.TrayApplicationContext(startMinimized);
        Trays.Add(tray);
        return tray;
    }

    /// <summary>Opens the settings window and waits until its start-up trial check has shown its message.</summary>
    public static BackupApp.MainForm SettingsWindow(Dialogs dialogs)
    {
        int before = dialogs.Messages.Count;
        var form = new BackupApp.MainForm();
        form.Show();
        Until(() => dialogs.Messages.Skip(before).Any(m => m.Contains("تجرب")));
        return form;
    }

    public static object? Call(object target, string method, params object[] args)
    {
        var m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                ?? throw new MissingMethodException(target.GetType().Name, method);
        try { return m.Invoke(m.IsStatic ? null : target, args); }
        catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException!).Throw(); throw; }
    }

    public static void CallAsync(object target, string method, params object[] args) => Wait((Task)Call(target, method, args)!);

    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    /// <summary>Answers Mono's folder dialog as a user would: picks the folder, then presses its OK button.</summary>
    public static DialogResult PickFolder(Form dialog, string folder)
    {
        var owner = dialog.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(dialog);
        ((FolderBrowserDialog)owner!).SelectedPath = folder;
        All(dialog).OfType<Button>().First(b => b.Text == "OK").PerformClick();
        return DialogResult.None;
    }

    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    /// <summary>
    /// While it is in use, every modal dialog that opens is handed to answer (which sets its fields
    /// and returns the DialogResult to close it with); message boxes are recorded in Messages.
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
        private readonly HashSet<Form> _seen = new();
        public List<string> Messages { get; } = new();

        public Dialogs(Func<Form, DialogResult> answer)
        {
            _seen.UnionWith(Application.OpenForms.Cast<Form>());
            _timer.Tick += (_, _) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (!form.Modal || !form.Visible || !_seen.Add(form)) continue;
                    Messages.Add(form.Text + ": " + string.Join(" ", AllText(form)));
                    var result = answer(form);
                    if (result != DialogResult.None) form.DialogResult = result;
                }
            };
            _timer.Start();
        }

        private static IEnumerable<string> AllText(Control c)
        {
            foreach (var f in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                if (f.FieldType == typeof(string) && f.GetValue(c) is string s && s.Length > 0) yield return s;
            foreach (Control child in c.Controls)
                foreach (var s in AllText(child)) yield return s;
            if (c.Controls.Count == 0 && !string.IsNullOrEmpty(c.Text)) yield return c.Text;
        }

        public void Dispose() { _timer.Stop(); _timer.Dispose(); }
    }
}
