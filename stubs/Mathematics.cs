// Stand-in for the engine's Unity.Mathematics (float4, float4x4, math.mul) and Unity.Collections (NativeList)
// packages, as far as the portal renderer's lists and matrices need them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Mathematics
{
    public struct float4
    {
        public float x, y, z, w;
        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static implicit operator float4(Vector4 v) => new(v.x, v.y, v.z, v.w);
        public static implicit operator Vector4(float4 v) => new(v.x, v.y, v.z, v.w);
    }

    /// <summary>Column-major 4x4 matrix (columns c0..c3), convertible to and from Matrix4x4.</summary>
    public struct float4x4
    {
        public float4 c0, c1, c2, c3;
        public float4x4(float4 c0, float4 c1, float4 c2, float4 c3) { this.c0 = c0; this.c1 = c1; this.c2 = c2; this.c3 = c3; }
        public static implicit operator float4x4(Matrix4x4 m) => new(m.GetColumn(0), m.GetColumn(1), m.GetColumn(2), m.GetColumn(3));
        public static implicit operator Matrix4x4(float4x4 m) => new(m.c0, m.c1, m.c2, m.c3);
    }

    public static class math
    {
        public static float4x4 mul(float4x4 a, float4x4 b) => (Matrix4x4)a * (Matrix4x4)b;
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    /// <summary>A growable list; copies share the same storage, as the engine's native list does.</summary>
    public struct NativeList<T> : IDisposable where T : struct
    {
        List<T> L;
        public NativeList(Allocator a) { L = new List<T>(); }
        public bool IsCreated => L != null;
        public int Length => L.Count;
        public T this[int i] { get => L[i]; set => L[i] = value; }
        public void Add(T v) => L.Add(v);
        public void Dispose() => L = null;
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static class UnsafeUtility { public static int SizeOf<T>() where T : struct => System.Runtime.CompilerServices.Unsafe.SizeOf<T>(); }
}
