using DesktopGalleonReborn.Core;

namespace DesktopGalleonReborn;

internal static class Program
{
    private const string SingleInstanceMutexName = "DesktopGalleonReborn_SingleInstance";

    [STAThread]
    static void Main()
    {
        // The initially-owned named mutex lets only the first process run; it is held until Main
        // returns, so a second launch exits at once.
        using var singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out bool isFirstInstance);

        if (!isFirstInstance)
        {
            return;
        }

        ApplicationConfiguration.Initialize();

        SaveGameManager.Load();

        SoundManager.PlayIntro();
        SoundManager.StartSeagullAmbience();

        GameplayInputGuard.Start();

        try
        {
            Application.Run(new SplashForm());
        }
        finally
        {
            // Stop runs even if the form loop throws, so the guard started above never outlives
            // the app.
            GameplayInputGuard.Stop();
        }
    }
}

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
