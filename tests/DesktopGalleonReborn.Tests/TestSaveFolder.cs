// The tests share the game's static state (selection, profile, save), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DesktopGalleonReborn.Tests;

/// <summary>
/// Points the user's application-data folder, where the save file lives, at a new empty folder.
/// </summary>
internal static class TestSaveFolder
{
    public static string Use()
    {
        string folder = Path.Combine(Path.GetTempPath(), "galleon-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        return folder;
    }
}
