using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Plugin.Systems.Controllers;
using Plugin.Systems.Feedback;
using Plugin.Systems.VRCamera;
using Plugin.Systems.VRCamera.Patches;
using StandIn;
using TMPro;
using UnityEngine;
using Xunit;

namespace Plugin.Tests;

/// <summary>Haptics, heartbeat, parry warning, PSVR2 adaptive triggers and eye gaze.</summary>
public class FeedbackTests : Scene
{
    static Controller L => Headset.Left;
    static Controller R => Headset.Right;
    /// <summary>
    /// Frequency and amplitude of the hand's latest pulse, read from the end of its list, so at
    /// least one pulse must have reached that controller.
    /// </summary>
    static (float, float) Got(Controller C) => (C.Haptics[^1].Frequency, C.Haptics[^1].Amplitude);

    // Frames where a run of pulses matching P starts.
    static List<int> Onsets(Controller C, Func<HapticPulse, bool> P) =>
        C.Haptics.Where((H, I) => P(H) && (I == 0 || !P(C.Haptics[I - 1]))).Select(H => H.Frame).ToList();

    // Runs frames until Done, up to Ms of real time.
    static bool Until(Func<bool> Done, int Ms = 3000)
    {
        // Time is measured on the wall clock rather than in frames, since the toolkit side runs on
        // its own thread; a false return lets the caller's Assert.True fail instead of hanging.
        var Clock = Stopwatch.StartNew();
        while (!Done()) { if (Clock.ElapsedMilliseconds > Ms) return false; Run(); Thread.Sleep(2); }
        return true;
    }

    /// <summary>
    /// True if any packet received so far has this type and exactly this payload; earlier packets
    /// still count until ClearReceived is called.
    /// </summary>
    static bool Has(ushort Type, params byte[] Pay) => Psvr2Server.Received.Any(P => P.Type == Type && P.Payload.SequenceEqual(Pay));
    /// <summary>
    /// The last packet whose first payload byte is Hand; with none, the default tuple has Type 0
    /// and a null payload, which matches no expected type.
    /// </summary>
    static (ushort Type, byte[] Payload) Last(byte Hand) => Psvr2Server.Received.LastOrDefault(P => P.Payload.Length > 0 && P.Payload[0] == Hand);

    // A still enemy projectile on the projectile layer, facing Toward; the parry-tick gap of an earlier test (time restarts) is cleared.
    static Projectile Shot(Vector3 At, Vector3 Toward)
    {
        typeof(ParryWarning).GetField("LastTick", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -10f);
        var G = new GameObject("Shot", typeof(SphereCollider), typeof(Projectile)) { layer = 14 };
        G.transform.SetPositionAndRotation(At, Quaternion.LookRotation(Toward - At));
        var P = G.GetComponent<Projectile>();
        // Speed 0 keeps the projectile where it was placed, so its distance to the hand stays
        // fixed for the whole test.
        P.speed = 0f;
        return P;
    }

    // A Sense in hand and the stand-in Toolkit up before the plug-in starts; a worker stopped by an earlier quit is freed.
    void Toolkit(bool Refuse = false)
    {
        const BindingFlags S = BindingFlags.NonPublic | BindingFlags.Static;
        var T = typeof(Psvr2Toolkit);
        // A previous Loop.Quit leaves Stopping set; the old worker gets up to 6 s to finish, then
        // Worker, Stopping and the trigger ShutDown flag are reset before the plug-in starts
        // again.
        if ((bool)T.GetField("Stopping", S).GetValue(null))
        {
            (T.GetField("Worker", S).GetValue(null) as Thread)?.Join(6000);
            T.GetField("Worker", S).SetValue(null, null);
            T.GetField("Stopping", S).SetValue(null, false);
            typeof(AdaptiveTriggers).GetField("ShutDown", S).SetValue(null, false);
        }
        // The server and the Sense controller type are set before Started, so the plug-in sees
        // them from its first frame.
        Psvr2Server.RefuseHandshake = Refuse;
        Psvr2Server.Start();
        Headset.ControllerType = "playstation_vr2_sense";
        Started();
        // With Refuse the caller waits for the retries itself, so no connection is awaited here.
        if (!Refuse) Assert.True(Until(() => Psvr2Toolkit.Connected, 6000));
    }

    static void Done() { Psvr2Server.RefuseHandshake = false; Loop.Quit(); Psvr2Server.Stop(); }

    [Fact]
    public void PulseAndGameRumbleReachTheirHands()
    {
        Started();
        // With RumbleStrength 0.5 the 0.8 Tick on the gun hand arrives as 0.4 on the right
        // controller, while the game's parry rumble shows on the left.
        Vars.Config.Controllers.RumbleStrength = 0.5f;
        RumbleManager.Instance.SetVibration(RumbleProperties.Parry);
        Haptics.Add(Haptics.Hand.Gun, 0.8f, 0.05f, Haptics.Tick, "test");
        Run(2);
        Assert.Equal(new HapticPulse(Time.frameCount, 1f, 230f, 0.4f), R.Haptics[^1]);
        Assert.Equal(new HapticPulse(Time.frameCount, 1f, 160f, 0.25f), L.Haptics[^1]);
        // Four more frames make six, about 0.067 s at the 90 frames per second the heartbeat test
        // counts with, past the pulse's 0.05 s, so the right hand falls back to the game's rumble.
        Run(4);
        Assert.Equal(new HapticPulse(Time.frameCount, 1f, 160f, 0.25f), R.Haptics[^1]);
    }

    [Fact]
    public void StrongestPulseWinsExpiresToOneZeroAndOffOrStopAllSilence()
    {
        Started();
        Haptics.Add(Haptics.Hand.Left, 0.3f, 0.2f, Haptics.Thud, "weak");
        Haptics.Add(Haptics.Hand.Both, 0.6f, 0.05f, Haptics.Tick, "strong");
        // Both hands take the stronger 0.6 Tick over the left's weaker 0.3 Thud.
        Run();
        Assert.Equal((230f, 0.6f), Got(L));
        Assert.Equal((230f, 0.6f), Got(R));
        // After six frames the 0.05 s pulse is over: the left drops back to the still running
        // Thud, and the right gets a single zero.
        Run(5);
        Assert.Equal((90f, 0.3f), Got(L));
        Assert.Equal((160f, 0f), Got(R));
        // Fifteen more frames, 21 in all, run past the 0.2 s Thud; the unchanged right count shows
        // the zero was sent once, not every frame.
        int N = R.Haptics.Count;
        Run(15);
        Assert.Equal(0f, Got(L).Item2);
        Assert.Equal(N, R.Haptics.Count);

        Haptics.Add(Haptics.Hand.Both, 0.5f, 1f, Haptics.Buzz, "long");
        Run();
        // StopAll zeroes both hands at once, before any further frame runs, and nothing more is
        // written afterwards.
        Haptics.StopAll();
        Assert.Equal(0f, Got(L).Item2 + Got(R).Item2);
        N = L.Haptics.Count + R.Haptics.Count;
        Run(2);
        Assert.Equal(N, L.Haptics.Count + R.Haptics.Count);

        // The game's rumble wins a tie and keeps its frequency; haptics off sends one zero.
        RumbleManager.Instance.SetVibration(RumbleProperties.Parry);
        Haptics.Add(Haptics.Hand.Left, 0.5f, 1f, Haptics.Tick, "tie");
        Run(2);
        Assert.Equal((160f, 0.5f), Got(L));
        Vars.Config.Controllers.EnableHaptics = false;
        Run();
        Assert.Equal(0f, Got(L).Item2 + Got(R).Item2);
        N = L.Haptics.Count + R.Haptics.Count;
        Run(2);
        Assert.Equal(N, L.Haptics.Count + R.Haptics.Count);
    }

    [Fact]
    public void LowHealthBeatsBothHandsAndThrobsTheEdge()
    {
        Started();
        // Hp 20 is below the 30 at which HeartbeatCadenceAndEdge still beats; 90 frames must give
        // at least three Thud onsets per hand.
        W.Movement.hp = 20;
        var Alpha = new List<float>();
        for (int I = 0; I < 90; I++) { Run(); Alpha.Add(LowHealth.EdgeAlpha); }
        Assert.True(Onsets(L, H => H.Frequency == Haptics.Thud && H.Amplitude > 0).Count >= 3);
        Assert.True(Onsets(R, H => H.Frequency == Haptics.Thud && H.Amplitude > 0).Count >= 3);
        // The edge must throb, its peak above 1.3 times its lowest value after the first five
        // frames, and it must never reach zero while the warning runs.
        Assert.True(Alpha.Max() > 1.3f * Alpha.Skip(5).Min() && Alpha.Min() > 0f);
    }

    [Theory]
    [InlineData(30, 0.3f, 0.18f, 0.92f, "Off", 0f)]
    [InlineData(1, 0.6f, 0.35f, 0.55f, "Full", 0.3f)]
    public void HeartbeatCadenceAndEdge(int Hp, float First, float Second, float Gap, string Flashes, float Peak)
    {
        Started();
        Vars.Config.Comfort.ScreenFlashes = Flashes;
        W.Movement.hp = Hp;
        float Max = 0f;
        // 150 frames cover about 1.67 s at 90 fps, room for two first beats even at the 0.92 s
        // gap.
        for (int I = 0; I < 150; I++) { Run(); Max = Mathf.Max(Max, LowHealth.EdgeAlpha); }
        var Beats = Onsets(R, H => Mathf.Abs(H.Amplitude - First) < 1e-4f);
        var SecondBeats = Onsets(R, H => Mathf.Abs(H.Amplitude - Second) < 1e-4f);
        // Frame gaps are turned into seconds at 90 fps; the ±0.012 s tolerance is about one frame
        // (1/90 ≈ 0.011 s).
        Assert.InRange((Beats[1] - Beats[0]) / 90f, Gap - 0.012f, Gap + 0.012f);
        Assert.InRange((SecondBeats[0] - Beats[0]) / 90f, 0.19f, 0.215f);
        // With flashes Off the edge stays at 0; with Full it comes within 0.01 of 0.3 but never
        // exceeds it.
        Assert.InRange(Max, Peak - 0.01f, Peak);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    [InlineData(4)]
    public void NoHeartbeatAbove30DeadPausedInMenuOrOff(int Case)
    {
        Started();
        // Case 0 uses hp 31, one above the highest hp that still beats; every other case is at hp
        // 10 with exactly one blocking condition set.
        W.Movement.hp = Case == 0 ? 31 : 10;
        W.Movement.dead = Case == 1;
        if (Case == 2) W.Pause(true);
        W.Options.mainMenu = Case == 3;
        Vars.Config.Comfort.LowHealthWarning = Case != 4;
        // The edge is checked on every frame rather than only at the end, so even a single flash
        // fails the case.
        for (int I = 0; I < 60; I++) { Run(); Assert.Equal(0f, LowHealth.EdgeAlpha); }
        Assert.DoesNotContain(L.Haptics, H => H.Amplitude > 0f);
    }

    [Fact]
    public void ClosingProjectileTicksTheArmHandOnce()
    {
        Started();
        // LastWarningTime is pushed into the past first, so the final range check proves the
        // warning wrote a fresh time.
        StreamerOverlay.LastWarningTime = -10f;
        var Hand = Vars.Registered<VRArmsSystem>().GunOffset.transform.position;
        // The shot sits 3 m in front of the gun hand and faces it; the tick goes to the left
        // controller, not to the right one that carries the gun.
        Shot(Hand + Vector3.forward * 3f, Hand);
        Run(45);
        Assert.Single(Onsets(L, H => H.Frequency == Haptics.Tick && H.Amplitude > 0f));
        Assert.DoesNotContain(R.Haptics, H => H.Amplitude > 0f);
        Assert.InRange(StreamerOverlay.LastWarningTime, 0f, Time.unscaledTime);
    }

    [Theory]
    [InlineData(0, 1)] // two at once: one tick, the second never later
    [InlineData(1, 0)]
    [InlineData(2, 0)]
    [InlineData(3, 0)]
    [InlineData(4, 0)]
    [InlineData(5, 0)]
    [InlineData(6, 0)]
    [InlineData(7, 0)]
    public void ParryWarningRules(int Case, int Ticks)
    {
        Started();
        var Hand = Vars.Registered<VRArmsSystem>().GunOffset.transform.position;
        // Case 6 moves the shot out to 5 m; case 5 aims it at a point 9 m ahead of the hand,
        // beyond its own 3 m position, so it faces away from the hand.
        var P = Shot(Hand + Vector3.forward * (Case == 6 ? 5f : 3f), Hand + Vector3.forward * (Case == 5 ? 9f : 0f));
        // The extra shot lies 2 m to the right and also faces the hand, so two threats arrive
        // together.
        if (Case == 0) Shot(Hand + Vector3.right * 2f, Hand);
        // Cases 1 to 4 each set one disqualifying flag and case 7 switches to the heavy fist; all
        // of them expect no tick.
        P.playerBullet = Case == 1;
        P.friendly = Case == 2;
        P.parried = Case == 3;
        P.unparryable = Case == 4;
        if (Case == 7) W.Feedbacker.type = FistType.Heavy;
        Run(45);
        Assert.Equal(Ticks, Onsets(L, H => H.Frequency == Haptics.Tick && H.Amplitude > 0f).Count);
    }

    [Fact]
    public void SenseTriggersFollowWeaponAndArmMenusSendOffQuitFreesBoth()
    {
        try
        {
            Toolkit();
            // The feedbacker on the left; the revolver's charge on the right, up to ready.
            Assert.True(Until(() => Has(8, 0, 3, 5, 3) && Has(8, 1, 3, 5, 8) && Has(9, 1, 1, 3, 30)));
            // Opening the pause menu sends a type 6 packet for each hand.
            W.Options.Pause();
            Assert.True(Until(() => Has(6, 0) && Has(6, 1)));
            // Clearing first means the count of 2 after quitting covers only what the exit sent:
            // one packet per hand and nothing else before the client disconnects.
            Psvr2Server.ClearReceived();
            Loop.Quit();
            Assert.True(Until(() => Psvr2Server.Clients == 0 && Psvr2Server.Received.Count == 2));
            Assert.True(Has(6, 0) && Has(6, 1) && Logged("both triggers freed at exit"));
        }
        finally { Done(); }
    }

    [Fact]
    public void GazeIsTheMeanOfValidEyes()
    {
        try
        {
            // Gaze is set before Toolkit, so the first samples after connecting already carry both
            // eyes.
            Psvr2Server.SetGaze(0, new Vector3(0.6f, 0f, 0.8f));
            Psvr2Server.SetGaze(1, new Vector3(0f, 0.6f, 0.8f));
            Toolkit();
            Vector3 D = default;
            // The mean of (0.6, 0, 0.8) and (0, 0.6, 0.8) points along their sum (0.6, 0.6, 1.6),
            // normalised.
            Assert.True(Until(() => Psvr2Toolkit.TryGetGaze(0.5f, out D) && (D - new Vector3(0.6f, 0.6f, 1.6f).normalized).magnitude < 1e-4f));
            Psvr2Server.SetGaze(1, new Vector3(-0.6f, 0f, 0.8f), Valid: false);
            // With eye 1 marked invalid only eye 0 counts, and its direction comes back unchanged.
            Assert.True(Until(() => Psvr2Toolkit.TryGetGaze(0.5f, out D) && (D - new Vector3(0.6f, 0f, 0.8f)).magnitude < 1e-4f));
            // No valid eye: the last gaze goes stale.
            Psvr2Server.SetGaze(0, Vector3.forward, Valid: false);
            // The 250 ms wait is longer than the 0.1 passed to TryGetGaze, so the last valid
            // sample no longer counts.
            Thread.Sleep(250);
            Assert.False(Psvr2Toolkit.TryGetGaze(0.1f, out _));
        }
        finally { Done(); }
    }

    // With ParryAim "Eyes" a parry heads along the gaze turned by the left eye, path and label follow; otherwise the game's aim stays.
    [Fact]
    public void ParryAimedByTheEyes()
    {
        try
        {
            // Both eyes look 20° to the right, so their mean is that same direction.
            var Gaze = Quaternion.Euler(0f, 20f, 0f) * Vector3.forward;
            Psvr2Server.SetGaze(0, Gaze);
            Psvr2Server.SetGaze(1, Gaze);
            Toolkit();
            // The parry label is the TMP text whose parent is named Parry under the streamer
            // overlay, searched among inactive children too.
            var Label = UnityEngine.Object.FindObjectOfType<StreamerOverlay>().GetComponentsInChildren<TMP_Text>(true).First(T => T.transform.parent.name == "Parry");
            foreach (var Aim in new[] { "Eyes", "Off" })
            {
                Vars.Config.MBP.ParryAim = Aim;
                // Each pass waits for a valid gaze first, so the result does not depend on whether
                // a sample has arrived yet.
                Assert.True(Until(() => Psvr2Toolkit.TryGetGaze(0.1f, out _)));
                var P = Shot(Vector3.forward * 5f, Vector3.zero);
                W.Feedbacker.ParryProjectile(P);
                // The expected heading is the gaze turned by the left eye's rotation, or the
                // camera's forward when ParryAim is Off; the projectile and the recorded parry
                // path must both match it within 0.01°.
                var Want = Aim == "Eyes" ? CameraConverterP.leftEye.transform.rotation * Gaze : W.Camera.transform.forward;
                Assert.InRange(Vector3.Angle(Want, P.transform.forward), 0f, 0.01f);
                Assert.InRange(Vector3.Angle(Want, StreamerOverlay.LastParryTo - StreamerOverlay.LastParryFrom), 0f, 0.01f);
                // The label is checked one frame after the parry.
                Run();
                Assert.Equal(Aim == "Eyes", Label.enabled && Label.text == "EYE-AIMED PARRY");
            }
        }
        finally { Done(); }
    }

    [Fact]
    public void EachWeaponHasItsEffectAndLabel()
    {
        try
        {
            // Packet writes the type and the payload length as four bytes each, low byte first,
            // then the payload: type 8, length 4, then 1, 3, 5, 7.
            Assert.Equal(new byte[] { 8, 0, 0, 0, 4, 0, 0, 0, 1, 3, 5, 7 }, Psvr2Toolkit.Packet(8, 1, 3, 5, 7));
            Toolkit();
            // Makes a fresh object with T, lets Set shape it and makes it the current weapon, then
            // checks the right-hand label after one frame and waits for the matching right-hand
            // packet.
            void Gun<T>(Action<T> Set, string Label, ushort Type, params byte[] Pay) where T : Component
            {
                var G = new GameObject(typeof(T).Name);
                Set(G.AddComponent<T>());
                MonoSingleton<GunControl>.Instance.currentWeapon = G;
                Run();
                Assert.Equal(Label, AdaptiveTriggers.Describe(true));
                Assert.True(Until(() => Last(1) is var P && P.Type == Type && P.Payload.SequenceEqual(Pay)), typeof(T).Name + " " + Label);
            }
            // A charge of 49 reads CHARGE 2/4 and a charge of 100 reads READY, each with its own
            // packet type.
            Gun<Revolver>(R => R.pierceShotCharge = 49f, "CHARGE 2/4", 8, 1, 3, 5, 7);
            Gun<Revolver>(R => R.pierceShotCharge = 100f, "READY", 9, 1, 1, 3, 30);
            Gun<Shotgun>(S => { S.variation = 1; S.primaryCharge = 3; }, "OVERPUMPED", 9, 1, 1, 7, 50);
            Gun<Shotgun>(S => { }, "CLICK", 8, 1, 2, 5, 6);
            Gun<ShotgunHammer>(H => { H.chargingSwing = true; H.swingCharge = 0.3f; }, "CHARGE 2/4", 7, 1, 2, 7);
            Gun<ShotgunHammer>(H => { }, "RESIST", 7, 1, 2, 6);
            Gun<Nailgun>(N => { }, "RATTLE", 9, 1, 7, 4, 40);
            Gun<Nailgun>(N => N.burnOut = true, "LOCKED", 7, 1, 1, 8);
            // The railcannon's charge is read from a WeaponCharges component on a separate object,
            // not from the weapon itself.
            Gun<Railcannon>(C => new GameObject("Charges").AddComponent<WeaponCharges>().raicharge = 2f, "LOCKED", 7, 1, 1, 8);
            Gun<RocketLauncher>(C => C.cbCharge = 0.5f, "CHARGE 2/4", 8, 1, 4, 5, 8);
            // A component that is no known weapon gives no label and a type 6 packet.
            Gun<BoxCollider>(B => { }, null, 6, 1);
            // Switching to the heavy fist changes the left hand's packet and its label.
            W.Feedbacker.type = FistType.Heavy;
            Assert.True(Until(() => Has(7, 0, 3, 6)));
            Assert.Equal("RESIST", AdaptiveTriggers.Describe(false));
            // Triggers turned off in the settings: both freed, no label.
            Vars.Config.Controllers.AdaptiveTriggers = false;
            Assert.True(Until(() => Last(0).Type == 6 && Last(1).Type == 6));
            Assert.Null(AdaptiveTriggers.Describe(false));
        }
        finally { Done(); }
    }

    [Fact]
    public void RefusedHandshakeIsLoggedAndRetriedAndReconnectResendsAll()
    {
        try
        {
            Toolkit(Refuse: true);
            // Retries show as a second handshake with no client left connected; up to 7 s are
            // allowed for them.
            Assert.True(Until(() => Psvr2Server.Handshakes >= 2 && Psvr2Server.Clients == 0, 7000));
            // The short wait gives time for further retries, yet the log must still hold the
            // refusal exactly once.
            Thread.Sleep(200);
            Assert.Single(BepInEx.Logging.Logger.Lines, Line => Line.Contains("PSVR2 Toolkit: not found (handshake refused"));
            Psvr2Server.RefuseHandshake = false;
            // Once the handshake is accepted, the packets for both hands arrive without the
            // plug-in being restarted.
            Assert.True(Until(() => Has(8, 0, 3, 5, 3), 7000));
            Assert.True(Until(() => Has(9, 1, 1, 3, 30)));
            // A restarted server drops the connection; what was sent goes again, unchanged.
            Psvr2Server.Start();
            Assert.True(Until(() => Has(8, 0, 3, 5, 3) && Has(9, 1, 1, 3, 30), 8000));
            Assert.True(Logged("connection lost") && Psvr2Server.Handshakes == 1);
        }
        finally { Done(); }
    }
}
