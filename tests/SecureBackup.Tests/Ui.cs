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
    private static readonly object Gate = new();

    public static void Run(Action body)
    {
        lock (Gate)
        {
            ExceptionDispatchInfo? error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    body();
                }
                catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
                finally
                {
                    foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            error?.Throw();
        }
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

    /// <summary>
    /// While it is in use, every modal dialog that opens is handed to answer (which sets its fields
    /// and returns the DialogResult to close it with); message boxes are recorded in Messages.
    /// </summary>
    /// <summary>Answers Mono's folder dialog as a user would: picks the folder, then presses its OK button.</summary>
    public static DialogResult PickFolder(Form dialog, string folder)
    {
        var owner = dialog.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(dialog);
        ((FolderBrowserDialog)owner!).SelectedPath = folder;
        All(dialog).OfType<Button>().First(b => b.Text == "OK").PerformClick();
        return DialogResult.None;
    }

    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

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
