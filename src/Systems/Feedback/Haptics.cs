using System.Collections.Generic;
using UnityEngine;
using Valve.VR;

namespace Plugin.Systems.Feedback;

/// <summary>
/// Per-hand haptics owned by the mod. Every source adds a timed pulse to the hand it belongs to - Arm
/// is wherever the fists are, Gun the other hand - and one Flush per frame merges the active pulses
/// with the game's own rumble into what each controller gets: the strongest amplitude, with that
/// pulse's frequency.
/// </summary>
static class Haptics
{
    /// <summary>
    /// Arm and Gun are mapped to a side when the pulse is added. A queued pulse keeps its side if
    /// handedness changes.
    /// </summary>
    public enum Hand { Arm, Gun, Both, Left, Right }

    private struct Pulse
    {
        public float End;
        public float Amplitude;
        public float Frequency;
        public bool Left, Right;
    }

    public const float Buzz = 160f;
    public const float Thud = 90f;
    public const float Tick = 230f;

    private static readonly List<Pulse> Pulses = new List<Pulse>();
    private static float GameLeft, GameRight;
    private static int GameFrame = -1;
    /// <summary>
    /// Starting at -1 instead of 0 makes the first Flush send a zero to both controllers.
    /// </summary>
    private static float SentLeft = -1f, SentRight = -1f;
    private static float SentFreqLeft, SentFreqRight;

    public static float LastLeft => SentLeft;
    public static float LastRight => SentRight;

    private static bool LeftHanded => Vars.Config.Controllers.LeftHanded;

    // Whether the fists' hand is the left one.
    public static bool ArmIsLeft => !LeftHanded;

    // The game's own rumble, applied for this frame and the next.
    public static void SetGameRumble(float Left, float Right)
    {
        GameLeft = Left;
        GameRight = Right;
        GameFrame = Time.frameCount;
    }

    public static void Add(Hand H, float Amplitude, float Seconds, float Frequency, string Why)
    {
        // Nothing is queued while haptics are off or for a non-positive amplitude.
        if (!Vars.Config.Controllers.EnableHaptics || Amplitude <= 0f) return;

        bool L, R;
        switch (H)
        {
            case Hand.Arm: L = ArmIsLeft; R = !L; break;
            case Hand.Gun: L = !ArmIsLeft; R = !L; break;
            case Hand.Left: L = true; R = false; break;
            case Hand.Right: L = false; R = true; break;
            default: L = R = true; break;
        }

        // Clamped after scaling. For example, 0.6 at strength 2 sends 1.
        float Amp = Mathf.Clamp01(Amplitude * Vars.Config.Controllers.RumbleStrength);

        // End is in unscaled time, so pulses run out during pause and hit-stop. A pulse of zero
        // seconds is dropped at the next Flush without being felt.
        Pulses.Add(new Pulse { End = Time.unscaledTime + Seconds, Amplitude = Amp, Frequency = Frequency, Left = L, Right = R });

        if (Recording)
            TestLog.Add($"{Why} {(L && R ? "both" : L ? "left" : "right")} {Amp:0.00} {Frequency:0}Hz");
    }

    public static void Flush()
    {
        float Now = Time.unscaledTime;
        float Left = 0f, Right = 0f, FreqLeft = Buzz, FreqRight = Buzz;

        // Rumble set in frame N counts in frames N and N+1. It lapses one frame after the game
        // stops setting it.
        if (GameFrame >= Time.frameCount - 1)
        {
            Left = GameLeft;
            Right = GameRight;
        }

        // The loop walks backwards so RemoveAt does not skip entries.
        for (int I = Pulses.Count - 1; I >= 0; I--)
        {
            Pulse P = Pulses[I];

            if (P.End <= Now) { Pulses.RemoveAt(I); continue; }

            // Strictly greater, so game rumble beats a pulse of equal amplitude and keeps the Buzz
            // frequency.
            if (P.Left && P.Amplitude > Left) { Left = P.Amplitude; FreqLeft = P.Frequency; }
            if (P.Right && P.Amplitude > Right) { Right = P.Amplitude; FreqRight = P.Frequency; }
        }

        // This comes after the loop so expired pulses are still removed while haptics are off.
        if (!Vars.Config.Controllers.EnableHaptics) { Left = Right = 0f; }

        Send(Valve.VR.SteamVR_Input_Sources.LeftHand, Left, FreqLeft, ref SentLeft, ref SentFreqLeft);
        Send(Valve.VR.SteamVR_Input_Sources.RightHand, Right, FreqRight, ref SentRight, ref SentFreqRight);
    }

    private static void Send(SteamVR_Input_Sources Source, float Amplitude, float Frequency, ref float Sent, ref float SentFreq)
    {
        // Nonzero amplitudes are sent every frame; zero only once, so a pulse's end reaches the
        // controller and the motor is then left alone.
        if (Amplitude <= 0f && Sent == 0f) return;

        Sent = Amplitude;
        SentFreq = Frequency;
        global::Plugin.Patches.Controllers.PatchControllerHaptics.Vibrate(1f, Frequency, Amplitude, Source);
    }

    public static void StopAll()
    {
        Pulses.Clear();
        GameLeft = GameRight = 0f;
        global::Plugin.Patches.Controllers.PatchControllerHaptics.Vibrate(1f, Buzz, 0f, Valve.VR.SteamVR_Input_Sources.LeftHand);
        global::Plugin.Patches.Controllers.PatchControllerHaptics.Vibrate(1f, Buzz, 0f, Valve.VR.SteamVR_Input_Sources.RightHand);
        // Zero is recorded as sent, so Flush does not send another zero.
        SentLeft = SentRight = 0f;
    }

    /// <summary>
    /// While on, every queued pulse is written to TestLog with its source, hand, amplitude and frequency.
    /// </summary>
    public static bool Recording;

    public static readonly List<string> TestLog = new List<string>();
}
