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
    /// Presses the left button at the first point, moves through the others with the message loop
    /// running between moves, and lets go at the last. Points are client coordinates at the press;
    /// as with a real mouse, each is the same place on the screen even when the window has moved
    /// since, and the cursor is moved along for drags that follow Cursor.Position.
    /// </summary>
    public static void Drag(Control control, params Point[] path)
    {
        Point origin = control.PointToScreen(Point.Empty);
        Invoke(control, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, path[0].X, path[0].Y, 0));
        Point client = path[0];

        foreach (Point point in path.Skip(1))
        {
            Pump(50);
            Cursor.Position = new Point(origin.X + point.X, origin.Y + point.Y);
            client = control.PointToClient(Cursor.Position);
            Invoke(control, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, client.X, client.Y, 0));
        }

        Invoke(control, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, client.X, client.Y, 0));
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
    /// Clicks a mouse button (1 left, 3 right) at a point of the X display, as the user does.
    /// </summary>
    public static void ScreenClick(Point point, int button) =>
        Xdotool("mousemove " + point.X + " " + point.Y + " click " + button);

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

    /// <summary>
    /// Closes and disposes every open form. Closing runs the forms' own clean-up (their timers stop
    /// in OnFormClosed), and any timer a form still holds is stopped, so no disposed form ticks into
    /// the next test.
    /// </summary>
    public static void DisposeAll()
    {
        foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
        {
            if (!form.IsDisposed)
            {
                form.Close();
            }

            foreach (FieldInfo field in form.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                (field.GetValue(form) as System.Windows.Forms.Timer)?.Stop();
            }

            form.Dispose();
        }
    }

    public static T Get<T>(object target, string fieldName) =>
        (T)Field(target.GetType(), fieldName).GetValue(target)!;

    public static void Set(object target, string fieldName, object? value) =>
        Field(target.GetType(), fieldName).SetValue(target, value);

    /// <summary>
    /// A form's own hit rectangle, read from its private property.
    /// </summary>
    public static Rectangle Area(object target, string propertyName) =>
        (Rectangle)target.GetType()
            .GetProperty(propertyName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!
            .GetValue(target)!;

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
