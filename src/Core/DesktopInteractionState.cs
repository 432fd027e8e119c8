using System;

namespace DesktopGalleonReborn.Core;

/// <summary>
/// Tracks whether the game or the desktop is currently selected, and raises
/// SelectionChanged whenever that selection changes.
/// </summary>
public static class DesktopInteractionState
{
    /// <summary>
    /// This starts as true, so the game counts as selected until something selects the desktop.
    /// </summary>
    public static bool GameSelected => gameSelected;

    public static event Action<bool>? SelectionChanged;

    public static void SelectGame() => SetGameSelected(true);

    public static void SelectDesktop() => SetGameSelected(false);

    private static void SetGameSelected(bool selected)
    {
        // Repeated selections of the same side do not raise the event, so handlers only see real
        // changes.
        if (gameSelected == selected)
            return;

        gameSelected = selected;
        SelectionChanged?.Invoke(gameSelected);
    }

    /// <summary>
    /// The field is volatile so reads from other threads see the latest value. The check and the
    /// set are still not one atomic step.
    /// </summary>
    private static volatile bool gameSelected = true;
}
