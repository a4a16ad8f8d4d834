using System;
using System.Linq;
using System.Reflection;
using Plugin.Prefs;
using Plugin.Systems.Arms;
using Plugin.Systems.Controllers;
using Plugin.Systems.Input;
using Plugin.Systems.VRAvatar;
using Sandbox.Arm;
using StandIn;
using UnityEngine;
using Valve.VR;
using VRBasePlugin.Systems.VRCamera;
using Xunit;

namespace Plugin.Tests;

/// <summary>Hands, arms and weapons on the controllers.</summary>
public class ArmsTests : Scene
{
    /// <summary>
    /// Positions match within a millimetre and rotations within a tenth of a degree, which absorbs
    /// float drift from several frames of transform maths.
    /// </summary>
    static void Near(Vector3 E, Vector3 A) => Assert.True(Vector3.Distance(E, A) < 1e-3f, $"{E} vs {A}");
    static void Same(Quaternion E, Quaternion A) => Assert.True(Quaternion.Angle(E, A) < 0.1f, $"{E} vs {A}");

    // An arm model with Root, Forearm and Hand bones.
    static GameObject Model(string Name, params Type[] Parts)
    {
        // Builds the chain Root, then Forearm, then Hand, each a child of the one before and 0.1
        // forward of it. Any component types passed in are added to the top object, so the
        // plugin's hooks see a model with the bones they look for.
        var G = new GameObject(Name, Parts);
        var T = G.transform;
        foreach (var N in new[] { "Root", "Forearm", "Hand" })
        {
            var C = new GameObject(N).transform;
            C.SetParent(T, false);
            C.localPosition = Vector3.forward * 0.1f;
            T = C;
        }
        return G;
    }

    /// <summary>
    /// Searches the whole Feedbacker hierarchy, inactive children included, and takes the first
    /// bone with that name; it throws if there is none.
    /// </summary>
    Transform Bone(string N) => W.Feedbacker.GetComponentsInChildren<Transform>().First(T => T.name == N);

    static void FreshSkeleton()
    {
        // Writes SkeletonInput's private statics through reflection: it clears the sticky failure
        // flag, drops both cached hands and sets UpdatedFrame to -1, so the next read re-queries
        // input instead of reusing an earlier test's result.
        foreach (var (N, V) in new (string, object)[] { ("Failed", false), ("Left", null), ("Right", null), ("UpdatedFrame", -1) })
            typeof(SkeletonInput).GetField(N, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, V);
    }

    [Fact]
    public void HandsFollowControllers()
    {
        Started();
        // With the camera turned 90° about y, a push of the tracked controller along +z has to
        // come out as world +x, as the assertion after the second Run expects.
        W.Camera.rotationY = 90f;
        Headset.Right.Position = new(0.25f, 1.2f, 0.3f);
        Headset.Left.Position = new(-0.25f, 1.2f, 0.3f);
        Run();
        var From = Vars.DominantHand.transform.position;
        Headset.Right.Position += new Vector3(0f, 0f, 0.2f);
        // The velocity lasts for one frame only. It is zeroed before the next Run, so the checks
        // below show that the peak is held after the motion stops and fades only over later
        // frames.
        Headset.Left.Velocity = new(0f, 0f, 3f);
        Run();
        Headset.Left.Velocity = Vector3.zero;
        Run();
        Assert.Equal(SteamVR_Input_Sources.RightHand, Vars.DHC.GetComponent<VRControllersSystem>().source);
        Near(From + new Vector3(0.2f, 0f, 0f), Vars.DominantHand.transform.position);
        var Arms = Vars.NonDominantHand.GetComponent<VRArmsSystem>();
        Assert.Same(Arms, Vars.Registered<VRArmsSystem>());
        // PeakVelocity still reads 3 on z one frame after the real velocity went back to zero.
        Near(new(0f, 0f, 3f), Arms.PeakVelocity);
        var L = MonoSingleton<VRControllerLocations>.Instance;
        // VRControllerLocations reports the raw tracked positions, unaffected by the 90° camera
        // turn.
        Near(Headset.Left.Position, L.leftPos);
        Near(Headset.Right.Position, L.rightPos);
        // Twenty more idle frames are enough for the held peak to decay to zero.
        Run(20);
        Near(Vector3.zero, Arms.PeakVelocity);
        Assert.Empty(Loop.Errors);
    }

    [Fact]
    public void LeftHandedSwapsHandsAndLostControllerStays()
    {
        var C = new NewConfig();
        C.Controllers.LeftHanded = true;
        // The config is written before Started so that the left-handed setting is in place when
        // the controllers are assigned at startup.
        ConfigJSON.Serialize(C);
        Started();
        Assert.Equal(SteamVR_Input_Sources.LeftHand, Vars.DHC.GetComponent<VRControllersSystem>().source);
        Assert.Equal(SteamVR_Input_Sources.RightHand, Vars.Registered<VRArmsSystem>().CC.source);
        Headset.Left.Position = new(-0.3f, 1f, 0.5f);
        Run();
        var At = Vars.DominantHand.transform.position;
        // A disconnected controller reporting the origin must not move the hand. Both the dominant
        // hand and the stored left position are expected to keep the last connected pose.
        Headset.Left.Connected = false;
        Headset.Left.Position = Vector3.zero;
        Run();
        Near(At, Vars.DominantHand.transform.position);
        Near(new(-0.3f, 1f, 0.5f), MonoSingleton<VRControllerLocations>.Instance.leftPos);
    }

    [Fact]
    public void ArmsFollowTheirHands()
    {
        Started();
        // The Sandbox model gets its arm controller from the plugin, not from the test, and is
        // then expected to follow the dominant hand.
        var Box = Model("Sandbox", typeof(SandboxArm));
        Headset.Left.Position = new(-0.3f, 1.2f, 0.3f);
        Headset.Left.Rotation = Quaternion.Euler(0f, 30f, 0f);
        Headset.Right.Position = new(0.3f, 1.1f, 0.4f);
        var Fist = W.Feedbacker.GetComponent<VRArmController>();
        // The offsets are set before the frames run: OffsetPos becomes the arm root's local
        // position, and OffsetRot, as 20° about z, is applied after the non-dominant hand's
        // rotation.
        Fist.OffsetPos = new(0f, 0f, -0.1f);
        Fist.OffsetRot = new(0f, 0f, 20f);
        Run(2);
        var L = Vars.NonDominantHand.transform;
        Near(L.position, W.Feedbacker.transform.position);
        Near(Fist.OffsetPos, Fist.Arm.Root.localPosition);
        Same(L.rotation * Quaternion.Euler(0f, 0f, 20f), Fist.Arm.Hand.Root.rotation);
        Assert.NotNull(W.Whiplash.GetComponent<VRArmController>());
        Near(Vars.DominantHand.transform.position, Box.transform.position);
        Assert.Empty(Loop.Errors);
    }

    [Fact]
    public void HookSwordAndBonelessArms()
    {
        Started();
        // The model is given only a Punch component. The controller is read back after the frames
        // run, which shows that the plugin attaches it.
        var SwordArm = Model("Sword", typeof(Punch));
        var Bare = new GameObject("Bare").AddComponent<VRArmController>();
        var Hook = W.Whiplash.GetComponent<VRArmController>();
        var Fist = W.Feedbacker.GetComponent<VRArmController>();
        Hook.OffsetRot = Fist.OffsetRot = new(0f, 0f, 20f);
        Headset.Left.Rotation = Quaternion.Euler(0f, 0f, 40f);
        Run(3);
        var Sword = SwordArm.GetComponent<VRArmController>();
        // A Sword-named arm has its hand turned 90° about y relative to the non-dominant hand.
        Same(Vars.NonDominantHand.transform.rotation * Quaternion.Euler(0f, 90f, 0f), Sword.Arm.Hand.Root.rotation);
        // The same 20° OffsetRot is ignored by the Whiplash forearm but taken on by the Feedbacker
        // forearm.
        Same(Quaternion.identity, Hook.Arm.Forearm.localRotation);
        Same(Quaternion.Euler(0f, 0f, 20f), Fist.Arm.Forearm.localRotation);
        // A controller on an object with no Root bone turns itself off and logs the missing bone
        // instead of throwing during the frame.
        Assert.False(Bare.enabled);
        Assert.True(Logged("Bare has no Root"));
    }

    [Fact]
    public void WeaponHandTurnsWithGunHand()
    {
        Started();
        // Adding WeaponPos to a rigged model is enough for a VRWeaponRotationLock to appear on it.
        var Gun = Model("Shotgun", typeof(WeaponPos)).GetComponent<VRWeaponRotationLock>();
        Headset.Right.Rotation = Quaternion.Euler(30f, 40f, 0f);
        Run(2);
        var R = Vars.DominantHand.transform.rotation;
        var Hand = W.Revolver.GetComponent<VRWeaponRotationLock>().Arm.Hand.Root;
        Same(R, Gun.Arm.Hand.Root.rotation);
        // At rest the revolver hand is more than a degree off the gun hand. It locks to the gun
        // hand only once the Spinning animator bool is set.
        Assert.True(Quaternion.Angle(R, Hand.rotation) > 1f);
        W.Revolver.anim.SetBool("Spinning", true);
        Run();
        Same(R, Hand.rotation);
    }

    [Fact]
    public void FingersCurlWhileFistIdleAndFadeBack()
    {
        FreshSkeleton();
        Started();
        W.Feedbacker.anim.Play("Idle");
        // The curls array is indexed by finger, so the 1 at index 1 curls only the index finger.
        // The Idle animation has to be playing for curling to apply.
        Headset.Left.Curls = new[] { 0f, 1f, 0f, 0f, 0f };
        Run(40);
        // After 40 frames the first index joint has eased up to roughly 81°, which the range pins
        // down.
        Assert.InRange(Quaternion.Angle(Quaternion.identity, Bone("Index_01").localRotation), 80.5f, 81.1f);
        Headset.Left.Curls = null;
        // Clearing the curls returns the joint to rest within 15 frames.
        Run(15);
        Same(Quaternion.identity, Bone("Index_01").localRotation);
    }

    [Fact]
    public void FingersGateAndRestoreUntouched()
    {
        FreshSkeleton();
        Started();
        var (I1, I2) = (Bone("Index_01"), Bone("Index_02"));
        W.Feedbacker.anim.Play("Idle");
        Headset.Left.Curls = new[] { 0f, 1f, 0f, 0f, 0f };
        // Two gates are tested in turn: the Feedbacker not being ready, then the FingerTracking
        // setting being off. Either one keeps the fingers at rest.
        W.Feedbacker.ready = false;
        Run(5);
        Same(Quaternion.identity, I1.localRotation);
        W.Feedbacker.ready = true;
        Vars.Config.Controllers.FingerTracking = false;
        Run(5);
        Same(Quaternion.identity, I1.localRotation);
        Vars.Config.Controllers.FingerTracking = true;
        Run(30);
        Assert.True(Quaternion.Angle(Quaternion.identity, I1.localRotation) > 80f);
        Headset.Left.Curls = null;
        var Q = Quaternion.Euler(10f, 0f, 0f);
        // A joint the plugin never curled is set by hand. After the fade, only the curled joint is
        // reset and this one keeps its own rotation.
        I2.localRotation = Q;
        Run(1, 0.2f);
        Same(Quaternion.identity, I1.localRotation);
        Same(Q, I2.localRotation);
    }

    [Fact]
    public void SkeletonClampsCurlsAndTurnsOffOnFailure()
    {
        FreshSkeleton();
        Started();
        var C = new[] { 9f, 9f, 9f, 9f, 9f };
        var Known = SteamVR_Input.Known;
        const string Path = "/actions/default/in/SkeletonRightHand";
        int At = Known.IndexOf(Path);
        bool Read() => SkeletonInput.TryGetCurls(SteamVR_Input_Sources.LeftHand, C);
        try
        {
            // Before any frame has updated the skeleton the read fails and leaves the caller's
            // buffer untouched, still 9.
            Assert.False(Read());
            Assert.Equal(9f, C[0]);
            // Out-of-range values are clamped into 0..1 (2 becomes 1, -1 becomes 0) and NaN
            // becomes 0, as the array compared below shows.
            Headset.Left.Curls = new[] { float.NaN, 2f, -1f, 0.5f, 1f };
            Run();
            // The Any source and a four-element buffer are both rejected even with valid data, so
            // callers must ask for a single hand and pass five slots.
            Assert.False(SkeletonInput.TryGetCurls(SteamVR_Input_Sources.Any, C));
            Assert.False(SkeletonInput.TryGetCurls(SteamVR_Input_Sources.LeftHand, new float[4]));
            Assert.True(Read());
            Assert.Equal(new[] { 0f, 1f, 0f, 0.5f, 1f }, C);

            FreshSkeleton();
            SteamVR_Input.initialized = false;
            Assert.False(Read());
            SteamVR_Input.initialized = true;
            // Removing the skeleton action from the known list makes the handle lookup fail and
            // log. Putting it back still fails, because a failure sticks until FreshSkeleton
            // clears it.
            Known.RemoveAt(At);
            Assert.False(Read());
            Assert.True(Logged("no handle for the skeleton"));
            Known.Insert(At, Path);
            Assert.False(Read());

            FreshSkeleton();
            // An exception thrown by the input update is caught and logged with its message. Reads
            // keep failing even after the fault is cleared and a frame runs.
            SteamVR_Input.Fault = new InvalidOperationException("boom");
            Assert.False(Read());
            Assert.True(Logged("skeleton update failed: boom"));
            SteamVR_Input.Fault = null;
            Run();
            Assert.False(Read());
        }
        finally
        {
            // The action path, initialization flag, fault and skeleton statics are shared globals,
            // so they are restored here even if an assertion failed part way through.
            if (!Known.Contains(Path)) Known.Insert(At, Path);
            SteamVR_Input.initialized = true;
            SteamVR_Input.Fault = null;
            FreshSkeleton();
        }
    }

    /// <summary>
    /// Places both hands, gives the off hand a forward speed, runs a frame so the speed is sampled,
    /// then throws. The thrown coin is the one Coin that is not the revolver's own coin object.
    /// </summary>
    Coin Toss(float Speed)
    {
        Headset.Right.Position = new(0.25f, 1.2f, 0.3f);
        Headset.Left.Position = new(-0.25f, 1.2f, 0.3f);
        Headset.Left.Velocity = new(0f, 0f, Speed);
        Run();
        W.Revolver.ThrowCoin();
        return GameObject.FindObjectsOfType<Coin>(true).Single(C => C.gameObject != W.Revolver.coin);
    }

    [Fact]
    public void CoinFromOffHandShotFromGunHand()
    {
        Started();
        var C = Toss(3f);
        Near(Vars.NonDominantHand.transform.position, C.transform.position);
        // With a hand speed of 3 the coin leaves at 8 up and 24 forward.
        Near(new(0f, 8f, 24f), C.rb.velocity);
        W.Revolver.Shoot();
        Near(Vars.DominantHand.transform.position, W.Revolver.LastShotFrom);
    }

    /// <summary>
    /// The rows fix the results: speeds 1, 2 and 6 give up/forward of 15/20, 8/20 and 8/35. With
    /// CoinThrow off, the coin comes from the gun hand at 15/20, unless MBP is enabled, in which
    /// case it still leaves the off hand.
    /// </summary>
    [Theory]
    [InlineData(1f, true, false, true, 15f, 20f)]
    [InlineData(2f, true, false, true, 8f, 20f)]
    [InlineData(6f, true, false, true, 8f, 35f)]
    [InlineData(3f, false, false, false, 15f, 20f)]
    [InlineData(3f, false, true, true, 15f, 20f)]
    public void CoinTossThresholdClampAndHand(float Speed, bool Throw, bool Mbp, bool OffHand, float Up, float Ahead)
    {
        Started();
        Vars.Config.MBP.CoinThrow = Throw;
        Vars.Config.EnableMBP = Mbp;
        var C = Toss(Speed);
        Near((OffHand ? Vars.NonDominantHand : Vars.DominantHand).transform.position, C.transform.position);
        Near(new(0f, Up, Ahead), C.rb.velocity);
    }

    [Fact]
    public void JackhammerSitsOnFeedbackerForearm()
    {
        Started();
        var H = new GameObject("Jackhammer").AddComponent<ShotgunHammer>();
        Headset.Left.Position = new(-0.3f, 1.1f, 0.4f);
        Headset.Left.Rotation = Quaternion.Euler(20f, 30f, 0f);
        Run(2);
        var B = VRigController.Instance.Rig.FeedbackerB;
        Assert.Same(W.Feedbacker.transform, B.GameObject);
        // The hammer sits on the Feedbacker forearm and points along the direction from forearm to
        // hand.
        Near(B.Forearm.position, H.transform.position);
        Near((B.Hand.Root.position - B.Forearm.position).normalized, H.transform.forward);
    }

    [Fact]
    public void SandboxGrabMeasuredFromGunHand()
    {
        Started();
        var Arm = new GameObject("Sandbox").AddComponent<SandboxArm>();
        var T = new GameObject("Box").transform;
        T.SetPositionAndRotation(new(1f, 1f, 3f), Quaternion.Euler(0f, 45f, 0f));
        Headset.Right.Position = new(0.3f, 1.2f, 0.3f);
        Headset.Right.Rotation = Quaternion.Euler(0f, 20f, 0f);
        Run();
        Arm.Grab(T);
        var H = Vars.DominantHand.transform;
        // Grab distance and rotation offset are measured from the dominant hand, so the hand's
        // rotation times the offset gives back the box's rotation.
        Assert.Equal(Vector3.Distance(H.position, T.position), Arm.manipulatedObject.distance, 3);
        Same(T.rotation, H.rotation * Arm.manipulatedObject.rotationOffset);
    }

    [Fact]
    public void WeaponShakeIsDamped()
    {
        Started();
        var T = W.Revolver.transform;
        var Rest = W.Revolver.wpos.currentDefault;
        // A 0.04 sideways kick is cut to 0.004 in one frame, a tenth of the displacement.
        T.localPosition = Rest + new Vector3(0.04f, 0f, 0f);
        Run();
        Near(Rest + new Vector3(0.004f, 0f, 0f), T.localPosition);
    }

    /// <summary>
    /// With shake 0.25 and headset active, a 0.04 offset is scaled to 0.01. A 0.2 offset, shake 1,
    /// or an inactive headset leave it as it is. A negative shake removes it entirely.
    /// </summary>
    [Theory]
    [InlineData(0.25f, 0.04f, true, 0.01f)]
    [InlineData(0.25f, 0.2f, true, 0.2f)]
    [InlineData(1f, 0.04f, true, 0.04f)]
    [InlineData(0.25f, 0.04f, false, 0.04f)]
    [InlineData(-1f, 0.04f, true, 0f)]
    public void JackhammerModelShakeLimits(float Shake, float Off, bool Active, float Left)
    {
        Started();
        var H = new GameObject("Jackhammer").AddComponent<ShotgunHammer>();
        H.modelTransform = new GameObject("Model").transform;
        H.modelTransform.SetParent(H.transform, false);
        Vars.Config.Comfort.WeaponShake = Shake;
        Headset.Active = Active;
        H.modelTransform.localPosition = new(Off, 0f, 0f);
        Run();
        Assert.Equal(Left, H.modelTransform.localPosition.x, 4);
    }

    [Fact]
    public void DualWieldPickupAddsOffsetCopy()
    {
        Started();
        // Each pickup hides itself once used. After two pickups the newest copy sits 0.15 to the
        // side with a 0.1 delay and carries the pickup's juice amount.
        for (int I = 0; I < 2; I++)
        {
            var P = new GameObject("Pickup").AddComponent<DualWieldPickup>();
            P.pickUpEffect = new GameObject("Fx");
            P.juiceAmount = 12f;
            P.PickedUp();
            Assert.False(P.gameObject.activeSelf);
        }
        var D = MonoSingleton<GunControl>.Instance.GetComponentsInChildren<DualWield>().Last();
        Near(new(0.15f, 0f, 0f), D.transform.localPosition);
        Assert.Equal(0.1f, D.delay, 4);
        Assert.Equal(12f, D.juiceAmount);
        // Picking up also raises the camera shake to 0.35.
        Assert.Equal(0.35f, W.Camera.cameraShaking, 2);
    }

    [Fact]
    public void DualWieldSidesDelaysPlatformer()
    {
        Started();
        var P = new GameObject("Pickup").AddComponent<DualWieldPickup>();
        P.infiniteUses = true;
        P.pickUpEffect = new GameObject("Fx");
        // With infinite uses one pickup is reused five times. Sorted by delay, the copies
        // alternate sides in steps of 0.15 (0, 0.15, -0.15, 0.3, -0.3) and each one adds 0.05 of
        // delay.
        for (int I = 0; I < 5; I++) P.PickedUp();
        var Ds = MonoSingleton<GunControl>.Instance.GetComponentsInChildren<DualWield>().OrderBy(D => D.delay).ToArray();
        Assert.Equal(new[] { 0f, 0.15f, -0.15f, 0.3f, -0.3f }, Ds.Select(D => D.transform.localPosition.x), (A, B) => Math.Abs(A - B) < 1e-4f);
        Assert.Equal(new[] { 0.05f, 0.1f, 0.15f, 0.2f, 0.25f }, Ds.Select(D => D.delay), (A, B) => Math.Abs(A - B) < 1e-4f);
        var Pm = new GameObject("Platformer").AddComponent<PlatformerMovement>();
        MonoSingleton<PlayerTracker>.Instance.playerType = PlayerType.Platformer;
        // As the platformer player type, a sixth pickup gives 3 extra hits instead of a new copy,
        // so the count stays at five.
        P.PickedUp();
        Assert.Equal(3, Pm.extraHits);
        Assert.Equal(5, MonoSingleton<GunControl>.Instance.GetComponentsInChildren<DualWield>().Length);
    }

    /// <summary>
    /// Reduced flashes bring the instance material's alpha down to 0.6 and halve the light from 2
    /// to 1; Full leaves both as they were. The shared material keeps alpha 1 either way, so only
    /// the renderer's own copy is changed.
    /// </summary>
    [Theory]
    [InlineData("Reduced", 0.6f, 1f)]
    [InlineData("Full", 1f, 2f)]
    public void ExplosionsSoftenedBelowFullFlashes(string Flashes, float Alpha, float Light)
    {
        Started();
        Vars.Config.Comfort.ScreenFlashes = Flashes;
        var G = new GameObject("Explosion", typeof(MeshRenderer), typeof(Light));
        G.GetComponent<Light>().intensity = 2f;
        var M = new Material(Shader.Find("Sphere"));
        G.GetComponent<MeshRenderer>().sharedMaterial = M;
        var E = G.AddComponent<Explosion>();
        E.originalMaterial = M;
        Run();
        Assert.Equal(Alpha, E.mr.material.color.a, 3);
        Assert.Equal(1f, M.color.a);
        Assert.Equal(Light, E.light.intensity, 3);
    }
}
