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
        // Mono's named mutex is not shared between processes, so the first process also locks a
        // file in the user's application-data folder; the lock is held until Main returns as well.
        Directory.CreateDirectory(SaveGameManager.SaveFolder);
        using var singleInstanceFile = new FileStream(
            Path.Combine(SaveGameManager.SaveFolder, "instance.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.ReadWrite);

        if (!isFirstInstance || !TryLock(singleInstanceFile))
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

    /// <summary>
    /// False when another process already holds the lock.
    /// </summary>
    private static bool TryLock(FileStream file)
    {
        try
        {
            file.Lock(0, 1);
            return true;
        }
        catch (IOException)
        {
            return false;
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
