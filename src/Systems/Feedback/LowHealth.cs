using UnityEngine;

namespace Plugin.Systems.Feedback;

/// <summary>
/// Heartbeat haptics at low health and the screen-edge warning that pairs with them. Beats start at 30
/// hit points and quicken as health falls.
/// </summary>
static class LowHealth
{
    private const int From = 30;

    private static float NextBeat;

    /// <summary>
    /// Screen-edge warning strength, throbbing with the heartbeat. Zero while there is no warning or
    /// while the flash limiter's cap is zero.
    /// </summary>
    public static float EdgeAlpha { get; private set; }

    /// <summary>
    /// Queues the heartbeat pulses and updates the edge warning.
    /// </summary>
    public static void Tick()
    {
        // Cleared first, so every early return leaves the edge warning off.
        EdgeAlpha = 0f;

        if (!Vars.Config.Comfort.LowHealthWarning || Vars.IsMainMenu || Vars.IsPaused)
        {
            NextBeat = 0f;
            return;
        }

        NewMovement PM = Vars.Registered<NewMovement>();

        // Resetting NextBeat makes the first beat fire at once on entering the range.
        if (PM == null || PM.dead || PM.hp <= 0 || PM.hp > From)
        {
            NextBeat = 0f;
            return;
        }

        // hp 30 gives 0, hp 1 gives 1, and hp 15 gives about 0.52.
        float T = Mathf.InverseLerp(From, 1, PM.hp);

        // Unscaled time, so hit-stop doesn't hold the cadence.
        float Now = Time.unscaledTime;

        if (Now >= NextBeat)
        {
            float Strength = Mathf.Lerp(0.3f, 0.6f, T);

            Haptics.Add(Haptics.Hand.Both, Strength, 0.07f, Haptics.Thud, "heartbeat");
            // Each beat is a pair. A weaker second thud follows 0.2 s after the first.
            SecondBeat = Now + 0.2f;
            LastBeat = Now;

            // The gap between pairs shrinks from 0.92 s at 30 hp to 0.55 s at 1 hp.
            NextBeat = Now + Mathf.Lerp(0.92f, 0.55f, T);
        }

        if (SecondBeat > 0f && Now >= SecondBeat)
        {
            Haptics.Add(Haptics.Hand.Both, Mathf.Lerp(0.18f, 0.35f, T), 0.05f, Haptics.Thud, "heartbeat");
            SecondBeat = -1f;
        }

        // A zero cap keeps the edge warning off.
        if (global::Plugin.Systems.UI.FlashLimiter.Cap > 0f)
        {
            float Since = Now - LastBeat;
            // Throb rises linearly to 1 over 0.15 s after a beat, then decays. It is about 0.37 at
            // 0.25 s past the peak. At 1 hp, alpha swings between 0.165 and 0.30.
            float Throb = Since < 0.15f ? Since / 0.15f : Mathf.Exp(-(Since - 0.15f) * 4f);
            EdgeAlpha = Mathf.Lerp(0.12f, 0.30f, T) * (0.55f + 0.45f * Throb);
        }
    }

    // When the second beat of the pair is due (-1 for none), and when the last pair started.
    private static float SecondBeat = -1f, LastBeat = -10f;
}
