using UnityEngine;

namespace Plugin.Systems.Feedback;

/// <summary>
/// A short tick on the arm hand when a parryable projectile closes in within a sphere around the arms'
/// gun offset, before it arrives, so there's time to parry it. Each projectile warns once; the set of
/// warned projectiles is cleared every 10 seconds.
/// </summary>
static class ParryWarning
{
    const float Reach = 4f;
    const float Gap = 0.12f;
    const int ProjectileMask = 1 << 14;

    /// <summary>
    /// Only the first 32 colliders in the sphere are checked each tick.
    /// </summary>
    static readonly Collider[] Found = new Collider[32];
    static readonly System.Collections.Generic.HashSet<int> Warned = new System.Collections.Generic.HashSet<int>();
    static float LastTick = -10f, LastClear;

    public static void Tick()
    {
        if (!Vars.Config.Controllers.ParryWarning || Vars.IsMainMenu || Vars.IsPaused) return;

        NewMovement PM = Vars.Registered<NewMovement>();
        if (PM == null || PM.dead) return;

        // Only with the feedbacker equipped.
        FistControl FC = Vars.Registered<FistControl>();
        if (FC == null || FC.currentPunch == null || FC.currentPunch.type != FistType.Standard) return;

        // Forget warned projectiles every 10 seconds.
        if (Time.unscaledTime - LastClear > 10f)
        {
            Warned.Clear();
            LastClear = Time.unscaledTime;
        }

        global::Plugin.Systems.Controllers.VRArmsSystem A = Vars.Registered<global::Plugin.Systems.Controllers.VRArmsSystem>();
        if (A == null || A.GunOffset == null) return;
        Vector3 Center = A.GunOffset.transform.position;

        // Trigger colliders count too, because of QueryTriggerInteraction.Collide.
        int Count = Physics.OverlapSphereNonAlloc(Center, Reach, Found, ProjectileMask, QueryTriggerInteraction.Collide);
        for (int I = 0; I < Count; I++)
        {
            Collider C = Found[I];
            // The rigidbody's object is tried first. Without a rigidbody, the collider's parents
            // are searched.
            Projectile Proj = C.attachedRigidbody != null ? C.attachedRigidbody.GetComponent<Projectile>() : C.GetComponentInParent<Projectile>();
            if (Proj == null || Proj.friendly || Proj.parried) continue;

            // Skip the player's own projectiles and those that can't be parried or deflected.
            if (Proj.playerBullet || Proj.unparryable || Proj.undeflectable) continue;

            // Closing only: a projectile flying away from the hand never warns.
            if (Vector3.Dot(Proj.transform.forward, Center - Proj.transform.position) <= 0f) continue;

            // A projectile is marked warned even when the gap check below suppresses its tick, so
            // it never ticks later.
            if (!Warned.Add(Proj.GetInstanceID())) continue;
            // At most one tick every 0.12 s, whatever the number of projectiles.
            if (Time.unscaledTime - LastTick < Gap) continue;

            LastTick = Time.unscaledTime;
            Haptics.Add(Haptics.Hand.Arm, 0.35f, 0.03f, Haptics.Tick, "parry warning");
            // Stamps the warning for the streamer overlay.
            global::Plugin.Systems.VRCamera.StreamerOverlay.LastWarningTime = Time.unscaledTime;
        }
    }
}
