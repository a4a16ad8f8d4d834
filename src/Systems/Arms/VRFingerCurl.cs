/*
 * Curls the hand rig's finger bones from per-finger controller curl values. Setup finds each known
 * joint under the hand root and packs its bone, axis, limit, finger index and current rotation
 * into parallel arrays. Each LateUpdate fades a shared weight toward 1 while curling is allowed
 * and curls are read, or toward 0 otherwise. It also smooths the five curls and sets each bone to
 * its rest rotation turned about its axis. Remembered written rotations let later frames spot
 * other writers, and once the weight reaches 0 the rest pose is put back.
 */
using UnityEngine;

namespace Plugin.Systems.Arms;


/// <summary>
/// Finger tracking: curls the hand rig's finger bones by the controller's skeletal finger curls. Each
/// joint turns about its own curl axis up to a per-joint limit, and the curls are smoothed and faded in
/// and out. Behind a config flag, and gated on the fist being ready in its idle animation state so
/// punches and other animations keep full authority.
/// </summary>
class VRFingerCurl : MonoBehaviour
{
    // Per joint: which way a finger curls (in the bone's own frame) and how far it may go.
    private struct JointSpec
    {
        public string Name;
        /// <summary>
        /// Index into the five-slot Raw and Smoothed arrays that drives this joint.
        /// </summary>
        public int Finger;
        public Vector3 Axis;
        public float MaxAngle;

        public JointSpec(string N, int F, float X, float Y, float Z, float A)
        {
            Name = N;
            Finger = F;
            Axis = new Vector3(X, Y, Z);
            MaxAngle = A;
        }
    }

    /// <summary>
    /// Setup skips entries whose bone name isn't found under the hand, so one table serves either
    /// naming set.
    /// </summary>
    private static readonly JointSpec[] Specs =
    {
        new JointSpec("Thumb_01", 0, -0.850f, 0.319f, 0.415f, 56f),
        new JointSpec("Thumb_02", 0, 0.094f, 0.241f, -0.967f, 62f),
        new JointSpec("Thumb_03", 0, 0.249f, 0.138f, -0.962f, 61f),
        new JointSpec("Index_01", 1, -0.107f, -0.110f, -0.989f, 81f),
        new JointSpec("Index_02", 1, -0.999f, 0.014f, 0.001f, 81f),
        new JointSpec("Index_03", 1, -0.999f, 0.015f, 0.003f, 77f),
        new JointSpec("Middle_01", 2, -0.992f, -0.096f, 0.078f, 75f),
        new JointSpec("Middle_02", 2, -1.000f, 0.006f, 0.000f, 80f),
        new JointSpec("Middle_03", 2, -1.000f, 0.005f, 0.000f, 84f),
        new JointSpec("Ring_01", 3, -0.999f, -0.027f, 0.021f, 68f),
        new JointSpec("Ring_02", 3, -1.000f, 0.008f, 0.000f, 80f),
        new JointSpec("Ring_03", 3, -0.999f, 0.008f, 0.000f, 74f),
        new JointSpec("Pinky_01", 4, -0.998f, 0.029f, -0.058f, 64f),
        new JointSpec("Pinky_02", 4, -1.000f, 0.003f, 0.000f, 86f),
        new JointSpec("Pinky_03", 4, -1.000f, 0.004f, 0.001f, 92f),
        // Valve-named rigs.
        new JointSpec("thumb.1", 0, -0.924f, -0.157f, 0.352f, 42f),
        new JointSpec("thumb.2", 0, 0f, -0.001f, 1f, 68f),
        new JointSpec("index.1", 1, 0f, -0.001f, 1f, 109f),
        new JointSpec("index.2", 1, -0.001f, 0f, 0.999f, 68f),
        new JointSpec("pinkie.1", 4, -0.001f, 0f, 1f, 107f),
        new JointSpec("pinkie.2", 4, -0.001f, 0f, 1f, 76f),
    };

    /// <summary>
    /// At 90 fps, K = 1 - exp(-20/90) ≈ 0.20, so each frame moves the smoothed curl about a fifth
    /// of the way to the raw value.
    /// </summary>
    private const float CurlRate = 20f;
    /// <summary>
    /// Weight moves by Dt/0.1 per frame, so a full fade between 0 and 1 takes 0.1 s at any frame
    /// rate.
    /// </summary>
    private const float FadeTime = 0.1f;
    private static readonly int IdleState = Animator.StringToHash("Idle");

    private VRArmControllerBase Controller;
    private Punch Punch;
    /// <summary>
    /// ResolveSource treats Any as not yet looked up and keeps the first source it finds.
    /// </summary>
    private Valve.VR.SteamVR_Input_Sources Source;
    /// <summary>
    /// Parallel arrays sized to Specs, but only indices below Count are filled.
    /// </summary>
    private Transform[] Bones;
    private Vector3[] Axes;
    private float[] MaxAngles;
    private int[] Fingers;
    private Quaternion[] Rest;
    /// <summary>
    /// Last rotation this component assigned to each bone. Exact equality with it shows nothing
    /// else has written the bone since.
    /// </summary>
    private Quaternion[] Written;
    private int Count;
    private readonly float[] Raw = new float[5];
    /// <summary>
    /// Kept across frames and not updated while curling is off, so a fade-out uses the last
    /// smoothed curls.
    /// </summary>
    private readonly float[] Smoothed = new float[5];
    private bool Writing;
    private float Weight;

    public void Setup(global::Plugin.Systems.VRAvatar.Armature.Arm A, VRArmControllerBase C, Punch P)
    {
        Controller = C;
        Punch = P;
        if (A == null || A.Hand == null || A.Hand.Root == null) { enabled = false; return; }
        Bones = new Transform[Specs.Length];
        Axes = new Vector3[Specs.Length];
        MaxAngles = new float[Specs.Length];
        Fingers = new int[Specs.Length];
        Rest = new Quaternion[Specs.Length];
        Written = new Quaternion[Specs.Length];
        for (int i = 0; i < Specs.Length; i++)
        {
            Transform T = FindDeep(A.Hand.Root, Specs[i].Name);

            if (T == null) continue;
            // Count doubles as the write index, which keeps found bones packed at the front.
            Bones[Count] = T;
            Axes[Count] = Specs[i].Axis.normalized;
            MaxAngles[Count] = Specs[i].MaxAngle;
            Fingers[Count] = Specs[i].Finger;
            Rest[Count] = T.localRotation;
            Written[Count] = T.localRotation;
            Count++;
        }

        if (Count == 0)
        {
            enabled = false;
            Vars.Log.LogWarning("Finger tracking: no known finger bones under " + A.Hand.Root.name + ".");
        }
    }

    /// <summary>
    /// Depth-first search of the descendants, not the root itself. The first match in child order
    /// wins.
    /// </summary>
    private static Transform FindDeep(Transform Root, string Name)
    {
        for (int i = 0; i < Root.childCount; i++)
        {
            Transform C = Root.GetChild(i);

            if (C.name == Name) return C;

            Transform Found = FindDeep(C, Name);

            if (Found != null) return Found;
        }

        return null;
    }

    private bool ResolveSource()
    {
        if (Source != Valve.VR.SteamVR_Input_Sources.Any) return true;
        // A false result fades curling out, and the lookup is retried next frame.
        if (Controller == null || Controller.Target == null) return false;

        global::Plugin.Systems.Controllers.VRControllersSystem Sys = Controller.Target.GetComponentInParent<global::Plugin.Systems.Controllers.VRControllersSystem>();

        if (Sys == null) return false;
        Source = Sys.source;

        return true;
    }

    private bool CanAnimate()
    {
        if (Punch == null || Punch.anim == null || !Punch.anim.isActiveAndEnabled) return false;
        if (!Punch.ready || Punch.holding || Punch.shopping) return false;
        // A transition into or out of Idle counts as not idle.
        if (Punch.anim.IsInTransition(0)) return false;
        return Punch.anim.GetCurrentAnimatorStateInfo(0).shortNameHash == IdleState;
    }

    private void LateUpdate()
    {
        // The conditions short-circuit in order, so Raw is only filled once every earlier check
        // has passed.
        bool Curl = Vars.Config.Controllers.FingerTracking
            && ResolveSource()
            && CanAnimate()
            && global::Plugin.Systems.Input.SkeletonInput.TryGetCurls(Source, Raw);
        float Dt = Time.deltaTime;

        // Runs every frame, so the fade-out continues after curling stops.
        Weight = Mathf.MoveTowards(Weight, Curl ? 1f : 0f, Dt / FadeTime);

        if (Curl)
        {
            // Framerate-independent low-pass with a ~50 ms time constant.
            float K = 1f - Mathf.Exp(-CurlRate * Dt);

            for (int I = 0; I < 5; I++) Smoothed[I] = Mathf.Lerp(Smoothed[I], Raw[I], K);
        }

        // Restores only once, because RestorePose clears Writing.
        if (Weight <= 0f)
        {
            if (Writing) RestorePose();
            return;
        }

        for (int I = 0; I < Count; I++)
        {
            Transform B = Bones[I];

            // Skips bones destroyed after Setup.
            if (B == null) continue;

            Quaternion Now = B.localRotation;

            // Anything that wrote the bone since the last frame sets a new rest pose.
            if (!Writing || Now != Written[I]) Rest[I] = Now;

            // The curl is multiplied on the right, so it turns about the axis in the bone's rest
            // frame. For example, curl 0.5 × 80° × weight 1 gives 40°.
            Quaternion Curled = Rest[I] * Quaternion.AngleAxis(Smoothed[Fingers[I]] * MaxAngles[I] * Weight, Axes[I]);

            B.localRotation = Curled;
            Written[I] = Curled;
        }

        Writing = true;
    }

    // Put the bones back, but only where our rotation is still in place.
    private void RestorePose()
    {
        for (int I = 0; I < Count; I++)
            if (Bones[I] != null && Bones[I].localRotation == Written[I])
                Bones[I].localRotation = Rest[I];

        Writing = false;
    }
}
