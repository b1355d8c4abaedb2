/*
 * Plays short WAV sounds embedded as application resources under Assets/CollapseReference/Sounds,
 * each named without its .wav extension. Play returns at once, while PlayAndWait blocks the
 * calling thread until the sound ends. Both do nothing when Enabled is false, and both log
 * failures instead of throwing. GetPlayer loads each sound once into a SoundPlayer cached by name,
 * ignoring case, under a lock so concurrent callers share one player.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DraveLix.Wpf;

internal static class UiSoundService
{
    private static readonly Dictionary<string, System.Media.SoundPlayer> Players = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Sync = new();

    public static bool Enabled { get; set; } = true;

    public static void Play(string sound)
    {
        if (!Enabled)
            return;

        try
        {
            GetPlayer(sound).Play();
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Reproduzir som da interface: " + sound, ex);
        }
    }

    public static void PlayAndWait(string sound)
    {
        if (!Enabled)
            return;

        try
        {
            GetPlayer(sound).PlaySync();
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Reproduzir som da interface: " + sound, ex);
        }
    }

    private static System.Media.SoundPlayer GetPlayer(string sound)
    {
        lock (Sync)
        {
            // A failed load is not cached, so a missing sound is tried again on every call.
            if (Players.TryGetValue(sound, out var player))
                return player;

            var resource = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/CollapseReference/Sounds/" + sound + ".wav", UriKind.Absolute))
                ?? throw new FileNotFoundException("Som da interface não encontrado: " + sound + ".wav");

            using (resource.Stream)
            {
                // SoundPlayer keeps using the stream after this resource stream is disposed.
                var audio = new MemoryStream();
                resource.Stream.CopyTo(audio);
                audio.Position = 0;
                player = new System.Media.SoundPlayer(audio);
                player.Load();
                Players[sound] = player;
                return player;
            }
        }
    }
}
