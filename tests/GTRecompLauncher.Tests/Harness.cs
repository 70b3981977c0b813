using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Starts the launcher the way Main does, on a UI thread of its own, and reaches its private members by
// reflection. The console runner runs from the output folder, which is the launcher's Base: the
// stand-ins are laid there by tests/run.
sealed class LauncherRun : IDisposable
{
    public static readonly Type Launcher = Assembly.Load("GTRecompLauncher").GetType("Launcher", true);
    public static readonly string Base = Path.GetDirectoryName(Launcher.Assembly.Location);
    public static readonly string Data = Path.Combine(Base, "data");
    public static readonly string Game = Path.Combine(Base, "game");
    public static readonly string Win32 = Environment.GetEnvironmentVariable("GTRECOMP_WIN32_DIR") ?? "/tmp/gtrecomp-win32";
    public readonly Form Form;
    private readonly Thread thread;

    /// <summary>Empties what a run leaves behind and the launcher's static session state.</summary>
    public static void Reset()
    {
        foreach (string folder in new[] { Data, Game, Path.Combine(Base, "bezels") })
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(Win32);
        foreach (string file in Directory.GetFiles(Win32)) File.Delete(file);
        R.SetStatic(Launcher, "uiLanguage", 0);
        R.SetStatic(Launcher, "raUser", null);
        R.SetStatic(Launcher, "raToken", null);
    }

    /// <summary>Runs Main with the arguments and waits for its window.</summary>
    public LauncherRun(params string[] args)
    {
        MethodInfo main = Launcher.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
        thread = new Thread(() => { OwnPosts(); main.Invoke(null, new object[] { args }); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Form = Wait(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => Launcher.IsInstanceOfType(f) && f.Visible && f.IsHandleCreated), 60);
        Ui(() => Application.DoEvents());
        TakeFocus();
    }

    /// <summary>
    /// Parks the pointer on the window's lower right corner and gives it the keyboard: without a
    /// window manager nothing does after a dialog of an earlier run closed.
    /// </summary>
    public void TakeFocus()
    {
        Point corner = Ui(() => Form.PointToScreen(new Point(Form.ClientSize.Width - 8, Form.ClientSize.Height - 8)));
        X("mousemove", corner.X.ToString(), corner.Y.ToString());
        X("windowfocus", Ui(() => Form.Handle.ToInt64()).ToString());
    }

    /// <summary>Mono's WindowsFormsSynchronizationContext posts through one static control, bound to the thread
    /// that made it: each run's UI thread makes its own, so awaits resume there after earlier runs ended.</summary>
    private static void OwnPosts()
    {
        Control posts = new Control();
        posts.CreateControl();
        typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, posts);
    }

    public T Ui<T>(Func<T> work) { return (T)Form.Invoke(work); }
    public void Ui(Action work) { Form.Invoke(work); }
    public object this[string member] { get { return Ui(() => R.Get(Form, member)); } }
    public object Call(string method, params object[] args) { return Ui(() => R.Call(Form, method, args)); }

    /// <summary>Polls the condition until it gives a value, failing after the timeout.</summary>
    public static T Wait<T>(Func<T> probe, int seconds = 20)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (true)
        {
            T value = probe();
            if (!Equals(value, default(T))) return value;
            if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Waited " + seconds + " s in vain.");
            Thread.Sleep(50);
        }
    }

    public void WaitUi(Func<bool> condition, int seconds = 20) { Wait(() => Ui(condition), seconds); }

    /// <summary>Real X key presses (xdotool) into the window.</summary>
    public void Keys(params string[] keys)
    {
        TakeFocus();
        foreach (string key in keys)
        {
            X("key", key);
            Ui(() => Application.DoEvents());
        }
    }

    public static void X(params string[] args)
    {
        using (Process tool = Process.Start(new ProcessStartInfo("xdotool", string.Join(" ", args)) { UseShellExecute = false }))
            tool.WaitForExit();
        Thread.Sleep(150);
    }

    /// <summary>Closes the window, waits for Main to return and fails on a logged crash.</summary>
    public void Dispose()
    {
        try { Ui(() => Form.Close()); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
        thread.Join(30000);
        string log = Path.Combine(Data, "launcher-erro.log");
        Assert.False(File.Exists(log), File.Exists(log) ? File.ReadAllText(log) : "");
    }
}

// Private members by name, on the object's type and its base types.
static class R
{
    private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy;

    public static object Get(object target, string name) { return Get(target.GetType(), target, name); }
    public static object GetStatic(Type type, string name) { return Get(type, null, name); }

    private static object Get(Type type, object target, string name)
    {
        for (Type t = type; t != null; t = t.BaseType)
        {
            FieldInfo field = t.GetField(name, All);
            if (field != null) return field.GetValue(target);
            PropertyInfo property = t.GetProperty(name, All);
            if (property != null) return property.GetValue(target);
        }
        throw new MissingMemberException(type.Name, name);
    }

    public static void Set(object target, string name, object value) { Set(target.GetType(), target, name, value); }
    public static void SetStatic(Type type, string name, object value) { Set(type, null, name, value); }

    private static void Set(Type type, object target, string name, object value)
    {
        for (Type t = type; t != null; t = t.BaseType)
        {
            FieldInfo field = t.GetField(name, All);
            if (field != null) { field.SetValue(target, value); return; }
        }
        throw new MissingMemberException(type.Name, name);
    }

    public static object Call(object target, string name, params object[] args) { return Invoke(target.GetType(), target, name, args); }
    public static object CallStatic(Type type, string name, params object[] args) { return Invoke(type, null, name, args); }

    private static object Invoke(Type type, object target, string name, object[] args)
    {
        for (Type t = type; t != null; t = t.BaseType)
        {
            MethodInfo method = t.GetMethods(All).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
            if (method != null)
            {
                try { return method.Invoke(target, args); }
                catch (TargetInvocationException error) { throw error.InnerException; }
            }
        }
        throw new MissingMethodException(type.Name, name);
    }

    /// <summary>A nested type of the launcher, such as TvSettings or HubHome.</summary>
    public static Type Nested(string name) { return LauncherRun.Launcher.GetNestedType(name, BindingFlags.NonPublic); }
}
