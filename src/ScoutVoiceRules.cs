namespace GuestMedic;

/// <summary>Loudness that enemies hear from a voice whose role speech must not draw them.</summary>
internal static class ScoutVoiceRules
{
    /// <summary>
    /// Inactive voices keep the native loudness. Active ones count only the microphone part plus
    /// the native override, never more than the native loudness, so text-to-speech draws no enemy.
    /// </summary>
    internal static float Loudness(bool active, float loudness, float microphone, float overrideAdd)
    {
        if (!active) return loudness;
        float heard = microphone + overrideAdd;
        if (float.IsNaN(heard) || float.IsInfinity(heard)) return 0f;
        return heard < loudness ? heard : loudness;
    }
}
