using NAudio.Wave;

namespace DesktopGalleonReborn.Core;

/// <summary>
/// Plays the game's sound cues from Assets/Sounds. One-shots overlap each other and play only
/// while sound is on; each loop plays at most once at a time. Turning sound off stops the seagull
/// ambience and turning it on resumes it; the sailing and tacking loops are left to their callers.
/// </summary>
public static class SoundManager
{
    private static WaveOutEvent? seagullLoop;
    private static WaveOutEvent? sailingLoop;
    private static WaveOutEvent? tackingLoop;

    private static bool seagullAmbienceStarted;

    public static bool SoundEnabled { get; private set; } = true;

    public static void SetSoundEnabled(bool enabled)
    {
        if (SoundEnabled == enabled)
        {
            return;
        }

        SoundEnabled = enabled;

        if (!enabled)
        {
            StopLoop(ref seagullLoop);
        }
        else if (seagullAmbienceStarted)
        {
            StartLoop(ref seagullLoop, "SEAGULLS");
        }
    }

    public static void ToggleSound() => SetSoundEnabled(!SoundEnabled);

    public static void PlayIntro() => PlayOneShot("INTRO");
    public static void PlayAnchor() => PlayOneShot("ANCHOR");
    public static void PlayCannonFire() => PlayOneShot("CANNONFIRE");
    public static void PlayGoldenCannon() => PlayOneShot("GOLDENCANNON");
    public static void PlayFieryCannon() => PlayOneShot("FIERYCANNON");
    public static void PlayEnemyCannon() => PlayOneShot("ENEMYCANNON");
    public static void PlayWaterSplash() => PlayOneShot("WATERSPLASH");
    public static void PlayWoodImpact() => PlayOneShot("WOODIMPACT");
    public static void PlayShipSink() => PlayOneShot("SHIPSINK");
    public static void PlayBattleStart() => PlayOneShot("BATTLESTART");
    public static void PlayStormCloud() => PlayOneShot("STORMCLOUD");
    public static void PlayBarrelDestroyed() => PlayOneShot("BARRELDESTROYED");
    public static void PlayGoldPickup() => PlayOneShot("GOLDPICKUP");
    public static void PlayPickup() => PlayOneShot("PICKUP");
    public static void PlayHealthPickup() => PlayOneShot("HEALTHPICKUP");
    public static void PlayShieldPickup() => PlayOneShot("SHIELDPICKUP");
    public static void PlayPortRoyalVictory() => PlayOneShot("PORTROYALVICTORY");
    public static void PlayTortugaVictory() => PlayOneShot("TORTUGAVICTORY");
    public static void PlayDelFuegoVictory() => PlayOneShot("DELFUEGOVICTORY");
    public static void PlayFreePlayVictory() => PlayOneShot("FREEPLAYVICTORY");
    public static void PlayGuiButton() => PlayOneShot("GUIBUTTON");
    public static void PlayGuiExitButton() => PlayOneShot("GUIEXITBUTTON");

    /// <summary>
    /// Called once at start-up; the ambience then follows the sound setting.
    /// </summary>
    public static void StartSeagullAmbience()
    {
        seagullAmbienceStarted = true;

        if (SoundEnabled)
        {
            StartLoop(ref seagullLoop, "SEAGULLS");
        }
    }

    public static void StartSailingLoop() => StartLoop(ref sailingLoop, "SAILING");
    public static void StopSailingLoop() => StopLoop(ref sailingLoop);
    public static void StartTackingLoop() => StartLoop(ref tackingLoop, "TACKING");
    public static void StopTackingLoop() => StopLoop(ref tackingLoop);

    private static void PlayOneShot(string name)
    {
        if (SoundEnabled)
        {
            Play(new WaveFileReader(GetSoundPath(name)));
        }
    }

    private static void StartLoop(ref WaveOutEvent? loop, string name)
    {
        if (loop is null && SoundEnabled)
        {
            loop = Play(new LoopStream(new WaveFileReader(GetSoundPath(name))));
        }
    }

    private static void StopLoop(ref WaveOutEvent? loop)
    {
        loop?.Stop();
        loop = null;
    }

    /// <summary>
    /// The player and its stream are disposed when playback stops, at the end of a one-shot or
    /// when a loop is stopped. NAudio plays on a background thread, which does not keep the
    /// process alive.
    /// </summary>
    private static WaveOutEvent Play(WaveStream stream)
    {
        var player = new WaveOutEvent();

        player.PlaybackStopped += (_, _) =>
        {
            player.Dispose();
            stream.Dispose();
        };

        player.Init(stream);
        player.Play();

        return player;
    }

    private static string GetSoundPath(string name) =>
        Path.Combine(AppContext.BaseDirectory, "Assets", "Sounds", name + ".WAV");

    /// <summary>
    /// Rewinds its source at the end, so a loop never runs out.
    /// </summary>
    private sealed class LoopStream : WaveStream
    {
        private readonly WaveStream source;

        public LoopStream(WaveStream source)
        {
            this.source = source;
        }

        public override WaveFormat WaveFormat => source.WaveFormat;

        public override long Length => source.Length;

        public override long Position
        {
            get => source.Position;
            set => source.Position = value;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int total = 0;

            while (total < count)
            {
                int read = source.Read(buffer, offset + total, count - total);

                if (read == 0)
                {
                    if (source.Position == 0)
                    {
                        break;
                    }

                    source.Position = 0;
                }

                total += read;
            }

            return total;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                source.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
