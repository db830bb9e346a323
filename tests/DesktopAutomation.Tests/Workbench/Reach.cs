using System.Diagnostics;
using System.Reflection;
using DesktopAutomation.Workbench;

namespace DesktopAutomation.Tests.Workbench;

/// <summary>Reaches the workbench form's private members, as its own handlers call them.</summary>
internal static class Reach
{
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static object? Call(this object target, string name, params object?[] arguments)
    {
        var type = target as Type ?? target.GetType();
        var method = type.GetMethods(All).Single(candidate => candidate.Name == name && candidate.GetParameters().Length == arguments.Length);
        try { return method.Invoke(target is Type ? null : target, arguments); }
        catch (TargetInvocationException error) { throw error.InnerException!; }
    }

    public static T Get<T>(this object target, string name) =>
        (T)(target.GetType().GetField(name, All) is { } field ? field.GetValue(target) : target.GetType().GetProperty(name, All)!.GetValue(target))!;

    public static void Set(this object target, string name, object? value) => target.GetType().GetField(name, All)!.SetValue(target, value);

    /// <summary>One of the form's private helper classes, its fields set as the form sets them.</summary>
    public static object New(string name, params (string Field, object Value)[] fields)
    {
        var helper = Activator.CreateInstance(typeof(WorkbenchForm).GetNestedType(name, All)!)!;
        foreach (var (field, value) in fields) helper.Set(field, value);
        return helper;
    }

    /// <summary>A shown workbench with the example image loaded.</summary>
    public static WorkbenchForm Example()
    {
        var form = new WorkbenchForm();
        form.Show();
        form.Call("SetExample");
        Pump();
        return form;
    }

    public static void Pump(int milliseconds = 50)
    {
        var until = Stopwatch.StartNew();
        do Application.DoEvents(); while (until.ElapsedMilliseconds < milliseconds);
    }

    /// <summary>Waits for the form's async work, pumping the messages its continuations post.</summary>
    public static void Await(object? task)
    {
        var work = (Task)task!;
        while (!work.IsCompleted) Application.DoEvents();
        work.GetAwaiter().GetResult();
    }

    /// <summary>Runs open, which shows a modal dialog, hands the dialog to use once it is shown, then closes it.</summary>
    public static void Modal(Action open, Action<Form> use)
    {
        Exception? failure = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal) is not { } dialog) return;
            timer.Stop();
            try { use(dialog); } catch (Exception error) { failure = error; } finally { dialog.Close(); }
        };
        timer.Start();
        open();
        if (failure is not null) throw failure;
    }

    /// <summary>The first control of type T below parent that matches.</summary>
    public static T? Find<T>(this Control parent, Func<T, bool> match) where T : Control
    {
        foreach (Control child in parent.Controls)
            if ((child is T found && match(found) ? found : child.Find(match)) is { } hit) return hit;
        return null;
    }

    public static string Status(this WorkbenchForm form) => form.Get<Label>("status").Text;

    /// <summary>An X client to capture and pick: xeyes, with its window id.</summary>
    public static (Process Process, IntPtr Window) Eyes(string arguments = "")
    {
        var name = "eyes" + Guid.NewGuid().ToString("N");
        // In a UTF-8 locale xeyes sets a non-Latin-1 title as COMPOUND_TEXT.
        var start = new ProcessStartInfo("xeyes", "-geometry 120x90+20+20 -name " + name + " " + arguments) { UseShellExecute = false };
        start.EnvironmentVariables["LANG"] = "C.UTF-8";
        var eyes = Process.Start(start)!;
        using var search = Process.Start(new ProcessStartInfo("xdotool", "search --sync --classname " + name) { RedirectStandardOutput = true, UseShellExecute = false })!;
        var window = search.StandardOutput.ReadToEnd().Split('\n')[0];
        search.WaitForExit();
        return (eyes, new IntPtr(long.Parse(window)));
    }
}
