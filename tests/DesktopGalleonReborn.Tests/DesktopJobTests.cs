using DesktopGalleonReborn.Core;

namespace DesktopGalleonReborn.Tests;

/// <summary>
/// The splash, ship set-up and desktop jobs, driven through the forms as the program joins them.
/// </summary>
public class DesktopJobTests : IDisposable
{
    public DesktopJobTests()
    {
        TestSaveFolder.Use();
    }

    public void Dispose()
    {
        // Closed first, as the program closes them, so their FormClosed handlers stop their timers.
        foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
        {
            if (!form.IsDisposed)
            {
                form.Close();
            }

            form.Dispose();
        }
    }

    [Fact]
    public void FirstShipSetupSavesTheProfileAndPutsTheShipOnTheDesktop()
    {
        ShipProfile.ShipName = "";
        var setup = new ShipSetupForm(false);
        setup.Show();

        Assert.False(string.IsNullOrWhiteSpace(ShipProfile.ShipName));

        FormDriver.Click(setup, new Rectangle(505, 342, 405, 54));
        Assert.False(DesktopInteractionState.GameSelected);
        for (int i = 0; i < 40; i++)
        {
            FormDriver.Key(setup, Keys.Back);
        }
        FormDriver.Type(setup, "The Flying Dutchman Returns");
        FormDriver.Key(setup, Keys.Enter);
        Assert.Equal("The Flying Dutchma", ShipProfile.ShipName);

        FormDriver.Click(setup, new Rectangle(565, 477, 310, 80));

        Assert.False(setup.Visible);
        Assert.Contains(Application.OpenForms.Cast<Form>(), form => form is DesktopOverlayForm);
        Assert.True(DesktopInteractionState.GameSelected);

        ShipProfile.ShipName = "";
        SaveGameManager.Load();
        Assert.Equal("The Flying Dutchma", ShipProfile.ShipName);
    }
}
