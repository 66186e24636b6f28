/*
 * Derives a simulated heart rate from medical state, blood loss and total trauma. It turns that
 * rate into display pieces: a colour band, a text label, an ECG-style waveform and a trace
 * amplitude. A rate at or below 0.5 counts as no pulse for the label and amplitude helpers.
 */
using UnityEngine;

namespace Examination.Medical;

internal static class MedicalVitals
{
    internal const float RestingBpm = 74f;

    private static readonly Color HealthCrit = new Color(0.9f, 0.2f, 0.15f, 1f);
    private static readonly Color HealthWarn = new Color(0.9f, 0.8f, 0.2f, 1f);
    private static readonly Color HealthGood = new Color(0.25f, 0.85f, 0.3f, 1f);

    internal static float GetBpm(MedicalState state, float bloodLoss, float totalTrauma, bool bleeding)
    {
        // Dead and Respawning have no pulse. Any state not listed below, such as Alive, returns
        // the resting 74.
        switch (state)
        {
            case MedicalState.Dead:
            case MedicalState.Respawning:
                return 0f;
            case MedicalState.Incapacitated:
            {
                // Faint pulse fading toward near-flatline as they bleed out.
                var t = Mathf.Clamp01(bloodLoss / 100f);
                return Mathf.Max(0f, Mathf.Lerp(34f, 8f, t));
            }
            case MedicalState.Critical:
            {
                // Tachycardic heart rate rising with trauma, collapsing as blood loss mounts.
                var fromTrauma = Mathf.Lerp(118f, 152f, Mathf.Clamp01(totalTrauma / 140f));
                var bleedPanic = Mathf.Clamp01((bloodLoss - 60f) / 40f);
                return Mathf.Lerp(fromTrauma, 46f, bleedPanic);
            }
            case MedicalState.Injured:
            {
                // The larger stress wins: trauma 45 and blood loss 30 both give 0.5, so the rate
                // is 101, or 107 while bleeding.
                var traumaStress = Mathf.Clamp01(totalTrauma / 90f);
                var bleedStress = Mathf.Clamp01(bloodLoss / 60f);
                var bpm = Mathf.Lerp(84f, 118f, Mathf.Max(traumaStress, bleedStress));
                return bleeding ? bpm + 6f : bpm;
            }
            default:
                return RestingBpm;
        }
    }

    internal static Color BpmColor(float bpm)
    {
        // Below 45 or above 130 is critical; 45–55 or 105–130 is a warning; anything else is good.
        if (bpm <= 0.5f || bpm < 45f || bpm > 130f)
            return HealthCrit;
        if (bpm < 55f || bpm > 105f)
            return HealthWarn;
        return HealthGood;
    }

    internal static string FormatBpm(float bpm)
    {
        return bpm <= 0.5f ? "-- BPM" : $"{Mathf.RoundToInt(bpm)} BPM";
    }

    // Periodic QRS-shaped pulse (P wave, sharp R spike, S dip, T wave). phase is 0..1.
    internal static float Waveform(float phase)
    {
        // Wraps any phase into 0..1, so 1.33 behaves like 0.33.
        phase -= Mathf.Floor(phase);
        var p = Bump(phase, 0.16f, 0.036f) * 0.16f;
        var qDip = Bump(phase, 0.30f, 0.011f) * -0.13f;
        // The R spike has unit weight and peaks near 1 at phase 0.33. The other bumps are scaled
        // smaller, or negative for the Q and S dips.
        var rSpike = Bump(phase, 0.33f, 0.013f);
        var sDip = Bump(phase, 0.362f, 0.014f) * -0.28f;
        var tWave = Bump(phase, 0.56f, 0.055f) * 0.24f;
        return p + qDip + rSpike + sDip + tWave;
    }

    internal static float TraceAmplitude(float bpm, MedicalState state)
    {
        if (bpm <= 0.5f)
            return 0f;

        return state switch
        {
            MedicalState.Incapacitated => 0.35f,
            MedicalState.Critical => 0.78f,
            _ => 1f,
        };
    }

    private static float Bump(float phase, float center, float width)
    {
        // A Gaussian with width as its standard deviation: 1 at the center and about 0.61 one
        // width away.
        var d = (phase - center) / width;
        return Mathf.Exp(-0.5f * d * d);
    }
}
