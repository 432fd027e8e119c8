using System.Reflection;

namespace DesktopGalleonReborn.Tests;

/// <summary>
/// Drives the game's forms as the user would: mouse and key events go through the forms' own
/// protected On* methods, so every handler the form wired runs. Held keys that the game polls
/// (arrows, Space, Ctrl, F8) are pressed on the X display with xdotool.
/// </summary>
internal static class FormDriver
{
    public static void Click(Control control, int x, int y, MouseButtons button = MouseButtons.Left)
    {
        var args = new MouseEventArgs(button, 1, x, y, 0);
        Invoke(control, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, x, y, 0));
        Invoke(control, "OnMouseDown", args);
        Invoke(control, "OnMouseUp", args);
        Invoke(control, "OnMouseClick", args);
    }

    public static void Click(Control control, Rectangle area, MouseButtons button = MouseButtons.Left) =>
        Click(control, area.X + area.Width / 2, area.Y + area.Height / 2, button);

    /// <summary>
    /// Presses the left button at one client point and releases it at another, with the cursor
    /// moved there, as a drag that follows Cursor.Position sees it.
    /// </summary>
    public static void Drag(Control control, Point from, Point to)
    {
        Invoke(control, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, from.X, from.Y, 0));
        Point screenTo = control.PointToScreen(to);
        Cursor.Position = screenTo;
        Invoke(control, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, to.X, to.Y, 0));
        Invoke(control, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, to.X, to.Y, 0));
    }

    public static void Key(Control control, Keys key)
    {
        Invoke(control, "OnKeyDown", new KeyEventArgs(key));
        Invoke(control, "OnKeyUp", new KeyEventArgs(key));
    }

    public static void Type(Control control, string text)
    {
        foreach (char c in text)
        {
            Invoke(control, "OnKeyPress", new KeyPressEventArgs(c));
        }
    }

    /// <summary>
    /// Holds a key on the X display while the message loop runs for the given time.
    /// </summary>
    public static void HoldKey(string xKeyName, int milliseconds)
    {
        Xdotool("keydown " + xKeyName);

        try
        {
            Pump(milliseconds);
        }
        finally
        {
            Xdotool("keyup " + xKeyName);
        }
    }

    /// <summary>
    /// Runs the WinForms message loop, so timers tick, for the given time. Mono's DoEvents returns
    /// only once no message is left, which never happens while a battle's timers run behind, so a
    /// message loop is run and ended by a timer.
    /// </summary>
    public static void Pump(int milliseconds)
    {
        using var loop = new ApplicationContext();
        using var stop = new System.Windows.Forms.Timer { Interval = Math.Max(1, milliseconds) };

        stop.Tick += (_, _) =>
        {
            stop.Stop();
            loop.ExitThread();
        };
        stop.Start();
        Application.Run(loop);
    }

    public static T Get<T>(object target, string fieldName) =>
        (T)Field(target.GetType(), fieldName).GetValue(target)!;

    public static void Set(object target, string fieldName, object? value) =>
        Field(target.GetType(), fieldName).SetValue(target, value);

    public static object? Call(object target, string methodName, params object?[] arguments) =>
        target.GetType()
            .GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!
            .Invoke(target, arguments);

    private static FieldInfo Field(Type type, string name) =>
        type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
        ?? Field(type.BaseType!, name);

    private static void Invoke(Control control, string method, EventArgs args) =>
        typeof(Control)
            .GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(control, new object[] { args });

    private static void Xdotool(string arguments)
    {
        using var process = System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo("xdotool", arguments) { UseShellExecute = false })!;
        process.WaitForExit();
    }
}
