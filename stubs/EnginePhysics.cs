// Stand-in for the game engine's physics (UnityEngine): ray casts and sphere overlaps against sphere and box
// colliders by layer mask, and rigid bodies as plain state.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using Q = UnityEngine.QueryTriggerInteraction;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

public struct RaycastHit
{
    /// <summary>
    /// Only these four fields; Unity's RaycastHit also offers transform, rigidbody, triangleIndex
    /// and more.
    /// </summary>
    public Vector3 point, normal; public float distance; public Collider collider;
}

/// <summary>A shape that rays and overlaps hit.</summary>
public abstract class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    /// <summary>Distance along the ray (from its origin, direction unit) to where it enters this shape, or NaN.</summary>
    internal abstract float Enter(Ray r, out Vector3 Normal);
    public abstract Vector3 ClosestPoint(Vector3 p);
    public bool Raycast(Ray r, out RaycastHit hit, float maxDistance) { hit = default; var d = Enter(r, out var n); if (!(d <= maxDistance)) return false; hit = new RaycastHit { point = r.GetPoint(d), normal = n, distance = d, collider = this }; return true; }
    internal static float Sphere(Ray r, Vector3 c, float rad, out Vector3 n)
    {
        var oc = r.origin - c; var b = Vector3.Dot(oc, r.direction); var h = b * b - (oc.sqrMagnitude - rad * rad); n = default;
        if (h < 0) return float.NaN; var t = -b - MathF.Sqrt(h); if (t < 0) return float.NaN;
        n = (r.GetPoint(t) - c).normalized; return t;
    }
}

public class SphereCollider : Collider
{
    public Vector3 center; public float radius = 0.5f;
    float R { get { var s = transform.lossyScale; return radius * MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z))); } }
    internal override float Enter(Ray r, out Vector3 n) => Sphere(r, transform.TransformPoint(center), R, out n);
    public override Vector3 ClosestPoint(Vector3 p) { var c = transform.TransformPoint(center); var d = p - c; return d.magnitude <= R ? p : c + d.normalized * R; }
}

public class BoxCollider : Collider
{
    public Vector3 center, size = Vector3.one;
    internal override float Enter(Ray r, out Vector3 n)
    {
        // In the box's own space the ray is o + d t with the same t as in the world.
        var o = transform.InverseTransformPoint(r.origin) - center; var d = transform.InverseTransformVector(r.direction); var e = size / 2;
        float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity; int Axis = 0; n = default;
        for (int i = 0; i < 3; i++)
        {
            if (MathF.Abs(d[i]) < 1e-9f) { if (MathF.Abs(o[i]) > e[i]) return float.NaN; continue; }
            float a = (-e[i] - o[i]) / d[i], b = (e[i] - o[i]) / d[i]; if (a > b) (a, b) = (b, a);
            if (a > t0) { t0 = a; Axis = i; } t1 = MathF.Min(t1, b); if (t0 > t1) return float.NaN;
        }
        if (t0 < 0) return float.NaN;
        var Ln = Vector3.zero; Ln[Axis] = -MathF.Sign(d[Axis]); n = transform.TransformDirection(Ln); return t0;
    }
    public override Vector3 ClosestPoint(Vector3 p) { var l = transform.InverseTransformPoint(p) - center; var e = size / 2; return transform.TransformPoint(center + Vector3.Max(-e, Vector3.Min(e, l))); }
}

/// <summary>A physics body as plain state: forces change its velocity, nothing integrates it.</summary>
public class Rigidbody : Component
{
    public Vector3 velocity; public float mass = 1; public bool isKinematic;
    public void AddForce(Vector3 f, ForceMode m = ForceMode.Force)
    {
        // Velocity changes at once here, so a read right after the call already sees it; Unity
        // gathers forces and applies them only in its next physics step.
        if (!isKinematic) velocity += m switch { ForceMode.Force => f * Time.fixedDeltaTime / mass, ForceMode.Acceleration => f * Time.fixedDeltaTime, ForceMode.Impulse => f / mass, _ => f };
    }
}

/// <summary>Scene queries against the enabled colliders on active objects, by layer mask; UseGlobal hits triggers.</summary>
public static class Physics
{
    const float Far = float.PositiveInfinity;
    public const int DefaultRaycastLayers = ~(1 << 2), AllLayers = -1;
    public static Vector3 gravity { get; set; } = new(0, -9.81f, 0);
    static IEnumerable<Collider> Live(int Mask, Q q) => Loop.Find(typeof(Collider), false).Cast<Collider>().Where(c => c.enabled && (Mask & (1 << c.gameObject.layer)) != 0 && (!c.isTrigger || q != Q.Ignore));
    public static RaycastHit[] RaycastAll(Ray r, float maxDistance = Far, int layerMask = DefaultRaycastLayers, Q q = 0) => Live(layerMask, q).Select(c => c.Raycast(r, out var h, maxDistance) ? h : default).Where(h => h.collider).ToArray();
    public static bool Raycast(Ray r, out RaycastHit hit, float maxDistance = Far, int layerMask = DefaultRaycastLayers, Q q = 0) { var a = RaycastAll(r, maxDistance, layerMask, q); hit = a.OrderBy(h => h.distance).FirstOrDefault(); return a.Length > 0; }
    public static bool Raycast(Vector3 o, Vector3 d, out RaycastHit hit, float maxDistance = Far, int layerMask = DefaultRaycastLayers, Q q = 0) => Raycast(new Ray(o, d), out hit, maxDistance, layerMask, q);
    public static int OverlapSphereNonAlloc(Vector3 p, float radius, Collider[] results, int layerMask = AllLayers, Q q = 0)
    {
        var a = Live(layerMask, q).Where(c => (c.ClosestPoint(p) - p).sqrMagnitude <= radius * radius).Take(results.Length).ToArray(); a.CopyTo(results, 0); return a.Length;
    }
}
