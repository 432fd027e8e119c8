namespace DesktopGalleonReborn.Core;

/// <summary>
/// Selects the desktop when another application takes the focus, and while a text box of the
/// game is being typed into, so that keys meant elsewhere neither steer nor fire.
/// </summary>
public static class GameplayInputGuard
{
    private static Timer? focusTimer;

    private static bool textEntryActive;

    /// <summary>
    /// Ticks in a row with no active form. Under X the focus passes between the program's own
    /// windows through a moment with none, so only a lasting gap means another application.
    /// </summary>
    private static int ticksWithoutActiveForm;

    /// <summary>
    /// Whether the game was selected when the text entry began, so ending it can give the
    /// selection back.
    /// </summary>
    private static bool gameSelectedBeforeTextEntry;

    /// <summary>
    /// Runs on the UI thread, so Form.ActiveForm is read where WinForms keeps it.
    /// </summary>
    public static void Start()
    {
        if (focusTimer is not null)
        {
            return;
        }

        ticksWithoutActiveForm = 0;
        focusTimer = new Timer { Interval = 100 };
        focusTimer.Tick += OnFocusTimerTick;
        focusTimer.Start();
    }

    public static void Stop()
    {
        focusTimer?.Stop();
        focusTimer?.Dispose();
        focusTimer = null;
    }

    private static void OnFocusTimerTick(object? sender, EventArgs e)
    {
        ticksWithoutActiveForm = Form.ActiveForm is null ? ticksWithoutActiveForm + 1 : 0;

        // No active form of this program for 300 ms means another application has the focus.
        if (DesktopInteractionState.GameSelected &&
            !textEntryActive &&
            ticksWithoutActiveForm >= 3)
        {
            DesktopInteractionState.SelectDesktop();
        }
    }

    public static void BeginTextEntry()
    {
        if (textEntryActive)
        {
            return;
        }

        textEntryActive = true;
        gameSelectedBeforeTextEntry = DesktopInteractionState.GameSelected;
        DesktopInteractionState.SelectDesktop();
    }

    /// <summary>
    /// Does nothing when no text entry is going on.
    /// </summary>
    public static void EndTextEntry()
    {
        if (!textEntryActive)
        {
            return;
        }

        textEntryActive = false;

        if (gameSelectedBeforeTextEntry)
        {
            DesktopInteractionState.SelectGame();
        }
    }

    public static void BeginSelectedGameplay()
    {
        EndTextEntry();
        DesktopInteractionState.SelectGame();
    }
}
