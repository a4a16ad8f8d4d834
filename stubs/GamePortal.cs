// Stand-in for the game itself, its own namespaces: portals (ULTRAKILL.Portal, .Native), cheats
// (ULTRAKILL.Cheats and the global cheat menus) and the sandbox arm (Sandbox.Arm, Sandbox.Arm.MoveMode).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

/// <summary>The cheats' consent screen and whether cheats are on.</summary>
public class CheatsController : MonoSingleton<CheatsController>
{
    public bool cheatsEnabled;
    public GameObject consentScreen;
}

/// <summary>The cheat list menu.</summary>
public class CheatsManager : MonoSingleton<CheatsManager>
{
    public GameObject cheatsManagerMenu;
    public void ShowMenu() { if (cheatsManagerMenu != null) cheatsManagerMenu.SetActive(true); }
}

namespace ULTRAKILL.Cheats
{
    public class NoWeaponCooldown { public static bool NoCooldown; }

    /// <summary>Moves the player to a chosen place.</summary>
    public class TeleportCheat
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Teleport(Transform target)
        {
            var Player = MonoSingleton<NewMovement>.Instance;
            if (Player == null || target == null) return;
            Player.transform.position = target.position;
            if (Player.rb != null) Player.rb.velocity = Vector3.zero;
        }
    }
}

namespace ULTRAKILL.Portal.Native
{
    public struct NativePortalRenderData { public bool mirror; }
    public struct NativePortal { public NativePortalRenderData renderData; }
    public struct NativePortalScene { public NativeList<NativePortal> renderPortals; }
}

namespace ULTRAKILL.Portal
{
    using ULTRAKILL.Portal.Native;

    /// <summary>The two ends of a portal a traveller goes through.</summary>
    public struct PortalTravelDetails
    {
        public Transform enter, exit;
        /// <summary>A point in front of the enter end, carried to the same place behind the exit end.</summary>
        public Vector3 Through(Vector3 Point) => exit.TransformPoint(Quaternion.Euler(0f, 180f, 0f) * enter.InverseTransformPoint(Point));
        /// <summary>How a direction turns on the way through.</summary>
        public Quaternion Turn => exit.rotation * Quaternion.Euler(0f, 180f, 0f) * Quaternion.Inverse(enter.rotation);
    }

    /// <summary>A portal in the level: its opening is size wide and high about enter (facing enter.forward),
    /// and leads out of exit. All lists the live ones.</summary>
    public class Portal : MonoBehaviour
    {
        public static readonly List<Portal> All = new();
        public Transform enter, exit;
        public Vector2 size = new(2f, 3f);
        public PortalTravelDetails Details => new() { enter = enter, exit = exit };
        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);
        float Side = float.NaN;

        /// <summary>The player stepping through the opening from the front travels.</summary>
        void Update()
        {
            var Player = MonoSingleton<NewMovement>.Instance;
            if (Player == null || enter == null || exit == null) { Side = float.NaN; return; }
            var Off = Player.transform.position - enter.position;
            var Now = Vector3.Dot(Off, enter.forward);
            var Inside = Mathf.Abs(Vector3.Dot(Off, enter.right)) <= size.x * 0.5f && Mathf.Abs(Vector3.Dot(Off, enter.up)) <= size.y * 0.5f;
            if (Side > 0f && Now <= 0f && Inside && Player.OnTravel(Details) == true) { Side = float.NaN; return; }
            Side = Now;
        }
    }

    public class PortalScene { public NativePortalScene nativeScene; }

    /// <summary>Draws the portals seen by one eye: a depth prepass over prepassPortals, then one pass per
    /// render data with portalCam placed at that view.</summary>
    public class PortalRenderV2 : MonoBehaviour
    {
        public struct RenderData
        {
            public Vector3 viewPos;
            public Quaternion viewRot;
            public Matrix4x4 enterViewMatrix, parentViewMatrix;
            public int parentIndex;
            public bool inMirroredSpace, outMirroredSpace;
        }

        public struct PrepassData
        {
            public float4x4 viewMatrix;
            public int handleIndex, parentHandleIndex;
            public bool inMirroredSpace;
        }

        public Camera portalCam;
        public PortalScene scene;
        public Matrix4x4 defaultProjectionMatrix = Matrix4x4.identity;
        public NativeList<PrepassData> prepassPortals;
        public NativeList<RenderData> renderDatas;
        /// <summary>The view matrices the last depth prepass drew with, and the camera poses of the last passes.</summary>
        public readonly List<float4x4> PrepassViews = new();
        public readonly List<(Vector3, Quaternion, Matrix4x4)> Passes = new();

        void Awake()
        {
            prepassPortals = new NativeList<PrepassData>(Allocator.Persistent);
            renderDatas = new NativeList<RenderData>(Allocator.Persistent);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DepthPrepass()
        {
            PrepassViews.Clear();
            if (!prepassPortals.IsCreated) return;
            for (int i = 0; i < prepassPortals.Length; i++) PrepassViews.Add(prepassPortals[i].viewMatrix);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Render()
        {
            Passes.Clear();
            if (portalCam == null || !renderDatas.IsCreated) return;
            for (int i = 0; i < renderDatas.Length; i++)
            {
                RenderData renderData = renderDatas[i];
                portalCam.transform.SetPositionAndRotation(renderData.viewPos, renderData.viewRot);
                Passes.Add((portalCam.transform.position, portalCam.transform.rotation, portalCam.worldToCameraMatrix));
                portalCam.Render();
            }
        }

        void OnDestroy()
        {
            if (prepassPortals.IsCreated) prepassPortals.Dispose();
            if (renderDatas.IsCreated) renderDatas.Dispose();
        }
    }

    /// <summary>Owns the portal scene and its renderer; draws the portals each frame.</summary>
    public class PortalManagerV2 : MonoSingleton<PortalManagerV2>
    {
        public PortalRenderV2 render;
        public PortalScene scene = new();

        void LateUpdate()
        {
            if (render == null) return;
            if (render.scene == null) render.scene = scene;
            render.DepthPrepass();
            render.Render();
        }
    }
}

namespace Sandbox.Arm
{
    using Sandbox.Arm.MoveMode;

    /// <summary>The sandbox arm: grabs an object and carries it along its beam.</summary>
    public class SandboxArm : MonoBehaviour
    {
        public ManipulatedObject manipulatedObject;
        /// <summary>The arm starts holding nothing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Awake() => manipulatedObject = null;
        public void Grab(Transform target) => manipulatedObject = new ManipulatedObject(target, transform);
        void Update() => manipulatedObject?.Move(transform);
    }
}

namespace Sandbox.Arm.MoveMode
{
    /// <summary>An object held by the sandbox arm: distance along the beam, offset from it, rotation against it.</summary>
    public class ManipulatedObject
    {
        public Transform target;
        public float distance;
        public Vector3 positionOffset;
        public Quaternion rotationOffset = Quaternion.identity;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ManipulatedObject(Transform target, Transform beam)
        {
            this.target = target;
            distance = Vector3.Distance(beam.position, target.position);
            rotationOffset = Quaternion.Inverse(beam.rotation) * target.rotation;
        }

        public void Move(Transform beam)
        {
            if (target == null) return;
            target.SetPositionAndRotation(beam.position + beam.forward * distance + positionOffset, beam.rotation * rotationOffset);
        }
    }
}
