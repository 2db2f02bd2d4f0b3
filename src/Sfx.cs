using UnityEngine;

namespace GorePlus;

/// <summary>
/// Gore sounds. No sound files ship with the mod, so each kind is one clip made from samples in code the
/// first time it plays, like Flesh makes its textures: a wet squelch, a sharp bone crack and a heavy wet burst.
/// </summary>
internal static class Sfx
{
    private const int Rate = 22050;
    private static AudioClip _squelch;
    private static AudioClip _crack;
    private static AudioClip _burst;

    /// <summary>Intensity scales the volume up to full, so damage 2 (intensity 1) squelches at GoreVolume.</summary>
    public static void Squelch(Vector3 pos, float intensity)
    {
        if (!Settings.GoreSounds.Value) return;
        if (_squelch == null) _squelch = MakeSquelch();
        AudioSource.PlayClipAtPoint(_squelch, pos, Settings.GoreVolume.Value * Mathf.Clamp01(intensity));
    }

    public static void Crack(Vector3 pos)
    {
        if (!Settings.GoreSounds.Value) return;
        if (_crack == null) _crack = MakeCrack();
        AudioSource.PlayClipAtPoint(_crack, pos, Settings.GoreVolume.Value);
    }

    public static void Burst(Vector3 pos)
    {
        if (!Settings.GoreSounds.Value) return;
        if (_burst == null) _burst = MakeBurst();
        AudioSource.PlayClipAtPoint(_burst, pos, Settings.GoreVolume.Value);
    }

    /// <summary>Smoothed noise with a bubbling tremolo: soft onset, gone in about 0.4 s.</summary>
    private static AudioClip MakeSquelch()
    {
        float low = 0f;
        return Make("GorePlus_Squelch", 0.4f, (t, noise) =>
        {
            // A one-pole low-pass leaves only the dull, wet part of the noise.
            low += (noise - low) * 0.05f;
            float bubble = 0.6f + 0.4f * Mathf.Sin(2f * Mathf.PI * 14f * t);
            return low * 4f * bubble * Mathf.Min(1f, t / 0.01f) * Mathf.Exp(-t * 8f);
        });
    }

    /// <summary>A hard click that dies within milliseconds, then two splinter snaps.</summary>
    private static AudioClip MakeCrack()
    {
        float last = 0f;
        return Make("GorePlus_Crack", 0.18f, (t, noise) =>
        {
            // The difference of successive noise values keeps only the high, sharp part.
            float high = noise - last;
            last = noise;
            return high * 0.9f * (Mathf.Exp(-t * 60f) + 0.5f * Snap(t, 0.03f) + 0.3f * Snap(t, 0.07f));
        });
    }

    private static float Snap(float t, float at) => t < at ? 0f : Mathf.Exp(-(t - at) * 120f);

    /// <summary>A low thump under a longer wet spray.</summary>
    private static AudioClip MakeBurst()
    {
        float low = 0f;
        return Make("GorePlus_Burst", 0.7f, (t, noise) =>
        {
            low += (noise - low) * 0.12f;
            float thump = Mathf.Sin(2f * Mathf.PI * 55f * t) * Mathf.Exp(-t * 7f);
            return thump * 0.8f + low * 2f * Mathf.Exp(-t * 4f);
        });
    }

    /// <summary>A mono clip; shape gets the time in seconds and a fresh white-noise value in -1..1.</summary>
    private static AudioClip Make(string name, float seconds, System.Func<float, float, float> shape)
    {
        int n = (int)(seconds * Rate);
        var data = new float[n];
        var rng = new System.Random(n);
        for (int i = 0; i < n; i++)
            data[i] = Mathf.Clamp(shape((float)i / Rate, (float)rng.NextDouble() * 2f - 1f), -1f, 1f);
        AudioClip clip = AudioClip.Create(name, n, 1, Rate, false);
        clip.SetData(data, 0);
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return clip;
    }
}
