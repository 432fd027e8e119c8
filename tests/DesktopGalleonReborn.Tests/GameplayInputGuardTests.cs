/*
 * Checks how GameplayInputGuard lends the selection to the desktop while text is being entered and
 * hands it back afterwards, working through the static selection in DesktopInteractionState. Each
 * test sets its own starting selection because that state is shared across tests.
 */
using DesktopGalleonReborn.Core;

namespace DesktopGalleonReborn.Tests;

public class GameplayInputGuardTests
{
    [Fact]
    public void TextEntrySelectsTheDesktopAndGivesTheSelectionBack()
    {
        // The game starts selected so the hand-back can be seen: beginning entry must clear the
        // selection and ending entry must restore it.
        DesktopInteractionState.SelectGame();

        GameplayInputGuard.BeginTextEntry();
        Assert.False(DesktopInteractionState.GameSelected);

        GameplayInputGuard.EndTextEntry();
        Assert.True(DesktopInteractionState.GameSelected);
    }

    [Fact]
    public void EndingTextEntryLeavesTheDesktopSelectedWhenItWasBefore()
    {
        DesktopInteractionState.SelectDesktop();

        GameplayInputGuard.BeginTextEntry();
        GameplayInputGuard.EndTextEntry();

        Assert.False(DesktopInteractionState.GameSelected);
    }

    [Fact]
    public void EndTextEntryWithoutAnEntryChangesNothing()
    {
        DesktopInteractionState.SelectDesktop();
        // No BeginTextEntry came first, so each selection must stay as it was.
        GameplayInputGuard.EndTextEntry();
        Assert.False(DesktopInteractionState.GameSelected);

        DesktopInteractionState.SelectGame();
        GameplayInputGuard.EndTextEntry();
        Assert.True(DesktopInteractionState.GameSelected);
    }

    [Fact]
    public void SelectedGameplayEndsTheEntryAndSelectsTheGame()
    {
        DesktopInteractionState.SelectDesktop();
        GameplayInputGuard.BeginTextEntry();

        GameplayInputGuard.BeginSelectedGameplay();
        Assert.True(DesktopInteractionState.GameSelected);

        // The entry is over, so a later end does not hand back the old selection.
        DesktopInteractionState.SelectDesktop();
        GameplayInputGuard.EndTextEntry();
        Assert.False(DesktopInteractionState.GameSelected);
    }
}
