// Stand-in for the game itself: its player, camera, weapons, fists, HUD, menu and key-binding classes in the
// global namespace. Plain fields as the plug-in reads them; methods the plug-in patches do their plain work.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

/// <summary>The game's singleton base: Instance is the live one, null again once it is destroyed.</summary>
public class MonoSingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T Instance { get; set; }
    protected virtual void Awake() => Instance = this as T;
    protected virtual void OnEnable() { if (Instance == null) Instance = this as T; }
    protected virtual void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }
}

public enum PlayerType { FPS, Platformer }
public enum FistType { Standard, Heavy, Spear }
public enum HookState { Ready, Throwing, Caught, Pulling }
public enum LMD { Environment, EnvironmentAndBig, Enemies, Player }

/// <summary>The game's named layer masks: environment is layers 8 and 24, big objects add 11, enemies 10 and 12.</summary>
public static class LayerMaskDefaults
{
    public static LayerMask Get(LMD Mask) => Mask switch
    {
        LMD.Environment => (1 << 8) | (1 << 24),
        LMD.EnvironmentAndBig => (1 << 8) | (1 << 24) | (1 << 11),
        LMD.Enemies => (1 << 10) | (1 << 12),
        _ => 1 << 2,
    };
}

/// <summary>The game's per-rigidbody custom gravity (kept beside the engine's Rigidbody).</summary>
public static class CustomGravity
{
    sealed class State { public Vector3 Gravity; public bool Has, Mode; }
    static readonly ConditionalWeakTable<Rigidbody, State> States = new();
    public static bool TryGetCustomGravity(this Rigidbody Rb, out Vector3 Gravity)
    {
        var Has = States.TryGetValue(Rb, out var S) && S.Has;
        Gravity = Has ? S.Gravity : Vector3.zero;
        return Has;
    }
    public static bool GetCustomGravityMode(this Rigidbody Rb) => States.TryGetValue(Rb, out var S) && S.Mode;
    public static void SetCustomGravity(this Rigidbody Rb, Vector3 Gravity) { var S = States.GetOrCreateValue(Rb); S.Gravity = Gravity; S.Has = true; }
    public static void SetCustomGravityMode(this Rigidbody Rb, bool On) => States.GetOrCreateValue(Rb).Mode = On;
}

/// <summary>The game's ground check: the player stands on something; a slam turned into a heavy fall.</summary>
public class GroundCheckGroup : MonoBehaviour { public bool onGround, heavyFall; }

/// <summary>The player.</summary>
public class NewMovement : MonoSingleton<NewMovement>
{
    public float walkSpeed = 750f, jumpPower = 90f, wallJumpPower = 150f;
    public int hp = 100;
    public float boostCharge = 300f, slamForce;
    public bool dead, sliding, boost;
    public Rigidbody rb;
    public GroundCheckGroup gc;
    /// <summary>The red full-screen flash when hurt.</summary>
    public UnityEngine.UI.Image hurtScreen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (rb == null) rb = GetComponent<Rigidbody>();
        if (gc == null) gc = GetComponentInChildren<GroundCheckGroup>();
    }

    public void GetHurt(int Damage)
    {
        hp = Mathf.Max(0, hp - Damage);
        dead = hp == 0;
        if (hurtScreen != null) { var C = hurtScreen.color; C.a = 0.8f; hurtScreen.color = C; }
    }

    /// <summary>Carries the player through a portal: from in front of the enter side to behind the exit side.
    /// Null when the portal has no ends.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool? OnTravel(ULTRAKILL.Portal.PortalTravelDetails details)
    {
        if (details.enter == null || details.exit == null) return null;
        var Turn = details.Turn;
        transform.SetPositionAndRotation(details.Through(transform.position), Turn * transform.rotation);
        if (rb != null) rb.velocity = Turn * rb.velocity;
        var Cam = MonoSingleton<CameraController>.Instance;
        if (Cam != null) Cam.rotationY += Turn.eulerAngles.y;
        return true;
    }
}

/// <summary>The player's camera: its view turns by gravityRotation; CameraShake records the shake asked for.</summary>
public class CameraController : MonoSingleton<CameraController>
{
    public Camera cam;
    public Quaternion gravityRotation = Quaternion.identity;
    public float rotationX, rotationY, cameraShaking;
    public bool platformerCamera;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { if (cam == null) cam = GetComponent<Camera>(); }

    /// <summary>Pitch rotationX (up positive) and yaw rotationY, under the gravity rotation.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        cameraShaking = Mathf.MoveTowards(cameraShaking, 0f, Time.deltaTime * 10f);
        transform.rotation = gravityRotation * Quaternion.Euler(-rotationX, rotationY, 0f);
    }

    public void CameraShake(float Amount) => cameraShaking = Mathf.Max(cameraShaking, Amount);
}

public class GunControl : MonoSingleton<GunControl>
{
    public GameObject currentWeapon;
    public bool noWeapons = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => noWeapons = currentWeapon == null;
}

public class FistControl : MonoSingleton<FistControl>
{
    public Punch currentPunch;
    public bool activated = true, shopping;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { if (currentPunch == null) currentPunch = GetComponentInChildren<Punch>(); }
}

/// <summary>One fist arm.</summary>
public class Punch : MonoBehaviour
{
    public FistType type;
    public Animator anim;
    public bool ready = true, holding, shopping;
    public int coinFlips;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { if (anim == null) anim = GetComponentInChildren<Animator>(); }

    public void CoinFlip() => coinFlips++;

    /// <summary>Sends an enemy projectile back along the camera's view, as the player's own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ParryProjectile(Projectile proj)
    {
        var Cam = MonoSingleton<CameraController>.Instance;
        proj.parried = proj.friendly = true;
        if (Cam != null) proj.transform.rotation = Cam.transform.rotation;
    }
}

public class HookArm : MonoSingleton<HookArm>
{
    public HookState state;
    public bool equipped = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => state = HookState.Ready;
}

/// <summary>A weapon's rest place in the hand.</summary>
public class WeaponPos : MonoBehaviour
{
    public Vector3 defaultPos, currentDefault;
    bool Read;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { if (!Read) { Read = true; defaultPos = currentDefault = transform.localPosition; } }
}

public class Revolver : MonoBehaviour
{
    public GameObject gunBarrel, camObj, coin;
    public Punch punch;
    public GunControl gc;
    public NewMovement nmov;
    public WeaponPos wpos;
    public Animator anim;
    public float pierceCharge, pierceShotCharge;
    public bool pierceReady;
    /// <summary>Where and which way the last shot left the barrel.</summary>
    public Vector3 LastShotFrom, LastShotDirection;
    public int shots;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (gc == null) gc = MonoSingleton<GunControl>.Instance;
        if (nmov == null) nmov = MonoSingleton<NewMovement>.Instance;
        if (wpos == null) wpos = GetComponent<WeaponPos>();
        if (anim == null) anim = GetComponentInChildren<Animator>();
        if (camObj == null && MonoSingleton<CameraController>.Instance != null) camObj = MonoSingleton<CameraController>.Instance.gameObject;
    }

    /// <summary>The charge shot fills in 2 s: 50 per second up to 100.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() => pierceShotCharge = Mathf.Min(100f, pierceShotCharge + 50f * Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot(int shotType = 1)
    {
        var From = gunBarrel != null ? gunBarrel.transform : transform;
        LastShotFrom = From.position;
        LastShotDirection = From.forward;
        shots++;
        if (shotType == 2) pierceShotCharge = 0f;
    }

    /// <summary>The game's own toss: from the camera, 20 forward and 15 up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ThrowCoin()
    {
        var From = camObj.transform;
        var C = Object.Instantiate(coin, From.position, From.rotation).GetComponent<Coin>();
        C.sourceWeapon = gc != null ? gc.currentWeapon : gameObject;
        C.rb.AddForce(From.forward * 20f + Vector3.up * 15f, ForceMode.VelocityChange);
        MonoSingleton<RumbleManager>.Instance?.SetVibration(RumbleProperties.CoinToss);
    }
}

public class Coin : MonoBehaviour
{
    public GameObject sourceWeapon;
    public Rigidbody rb;
    void Awake() { if (rb == null) rb = GetComponent<Rigidbody>(); }
}

/// <summary>Shotgun: the pump (variation 1) counts primaryCharge up to 3; charging winds grenadeForce to 60 in 1 s.</summary>
public class Shotgun : MonoBehaviour
{
    public int variation, primaryCharge;
    public bool charging;
    public float grenadeForce;
    public WeaponPos wpos;
    void Awake() { if (wpos == null) wpos = GetComponent<WeaponPos>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() => grenadeForce = charging ? Mathf.Min(60f, grenadeForce + 60f * Time.deltaTime) : 0f;
}

/// <summary>Jackhammer: a held swing charges to 1 in 1 s; its model rests at defaultModelPosition.</summary>
public class ShotgunHammer : MonoBehaviour
{
    public bool chargingSwing;
    public float swingCharge;
    public WeaponPos wpos;
    public Transform modelTransform;
    public Vector3 defaultModelPosition;
    void Awake()
    {
        if (wpos == null) wpos = GetComponent<WeaponPos>();
        if (modelTransform != null) defaultModelPosition = modelTransform.localPosition;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { if (chargingSwing) swingCharge = Mathf.Min(1f, swingCharge + Time.deltaTime); }

    /// <summary>A swing let go of drops its charge.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate() { if (!chargingSwing) swingCharge = 0f; }
}

public class Nailgun : MonoBehaviour { public bool burnOut; }

public class Railcannon : MonoBehaviour
{
    public WeaponPos wpos;
    void Awake() { if (wpos == null) wpos = GetComponent<WeaponPos>(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { }
}

/// <summary>Rocket launcher: the cannonball charge cbCharge runs 0..1.</summary>
public class RocketLauncher : MonoBehaviour
{
    public float cbCharge;
    public WeaponPos wpos;
    void Awake() { if (wpos == null) wpos = GetComponent<WeaponPos>(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() => cbCharge = Mathf.Clamp01(cbCharge);
}

/// <summary>Weapon recharges: the railcannon is ready at 5, one per second.</summary>
public class WeaponCharges : MonoSingleton<WeaponCharges>
{
    public float raicharge = 5f;
    void Update() => raicharge = ULTRAKILL.Cheats.NoWeaponCooldown.NoCooldown ? 5f : Mathf.Min(5f, raicharge + Time.deltaTime);
}

/// <summary>A dual-wield copy of the guns that runs out with its juice.</summary>
public class DualWield : MonoBehaviour
{
    public float delay, juiceAmount = 30f;
    void Update() { juiceAmount -= Time.deltaTime; if (juiceAmount <= 0f) Destroy(gameObject); }
}

public class DualWieldPickup : MonoBehaviour
{
    public GameObject pickUpEffect;
    public bool infiniteUses;
    public float juiceAmount = 30f;

    /// <summary>The game's own pickup: one more copy on the guns, straight under them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickedUp()
    {
        var Guns = MonoSingleton<GunControl>.Instance;
        if (Guns == null) return;
        if (pickUpEffect != null) Object.Instantiate(pickUpEffect, transform.position, Quaternion.identity);
        if (!infiniteUses) gameObject.SetActive(false);
        var Pos = new GameObject();
        Pos.transform.SetParent(Guns.transform, false);
        var DW = Pos.AddComponent<DualWield>();
        DW.delay = 0.05f;
        DW.juiceAmount = juiceAmount;
    }
}

public class PlayerTracker : MonoSingleton<PlayerTracker>
{
    public PlayerType playerType;
    public Vector3 GetPlayerVelocity(bool trueVelocity = false)
    {
        Rigidbody Rb = playerType == PlayerType.Platformer
            ? MonoSingleton<PlatformerMovement>.Instance?.rb : MonoSingleton<NewMovement>.Instance?.rb;
        return Rb != null ? Rb.velocity : Vector3.zero;
    }
}

/// <summary>The third-person platformer mode: its camera sits 6 back and 3 up, looking at the player.</summary>
public class PlatformerMovement : MonoSingleton<PlatformerMovement>
{
    public Transform platformerCamera;
    public Rigidbody rb;
    public int extraHits;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (platformerCamera == null) return;
        platformerCamera.position = transform.position + transform.rotation * new Vector3(0f, 3f, -6f);
        platformerCamera.LookAt(transform.position);
    }

    public void AddExtraHit(int Amount) => extraHits += Amount;
}

public class PlayerAnimations : MonoSingleton<PlayerAnimations>
{
    public int coinTosses;
    public void CoinToss() => coinTosses++;
}

/// <summary>The game's rumble keys.</summary>
public static class RumbleProperties
{
    public const string CoinToss = "rumble.coin_toss", Parry = "rumble.parry";
}

/// <summary>Gamepad rumble: each key vibrates at its intensity for its time; currentIntensity is the strongest live one.</summary>
public class RumbleManager : MonoSingleton<RumbleManager>
{
    public sealed class PendingVibration { public string key; public float intensity, endTime; }
    public readonly Dictionary<string, PendingVibration> pendingVibrations = new();
    public float currentIntensity;

    public PendingVibration SetVibration(string key)
    {
        // A coin toss is a light 0.1 s tick; anything else 0.5 for 0.2 s.
        var V = new PendingVibration { key = key, intensity = key == RumbleProperties.CoinToss ? 0.2f : 0.5f };
        V.endTime = Time.unscaledTime + (key == RumbleProperties.CoinToss ? 0.1f : 0.2f);
        pendingVibrations[key] = V;
        currentIntensity = Mathf.Max(currentIntensity, V.intensity);
        return V;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        currentIntensity = 0f;
        foreach (var Key in new List<string>(pendingVibrations.Keys))
            if (pendingVibrations[Key].endTime <= Time.unscaledTime) pendingVibrations.Remove(Key);
            else currentIntensity = Mathf.Max(currentIntensity, pendingVibrations[Key].intensity);
    }
}

public class StyleRank { public Sprite sprite; public float maxMeter = 1000f; }

/// <summary>The style meter: the current rank, its meter, the freshness line and the bonus feed.</summary>
public class StyleHUD : MonoSingleton<StyleHUD>
{
    public List<StyleRank> ranks = new();
    public int rankIndex;
    public float currentMeter;
    public bool comboActive, forceMeterOn;
    public TMP_Text freshnessSliderText, styleInfo;
    public StyleRank currentRank => ranks[rankIndex];
}

/// <summary>The weapon icon; its Image is what the plug-in copies.</summary>
public class WeaponHUD : MonoSingleton<WeaponHUD> { }

/// <summary>The aiming crosshair in the middle of the HUD.</summary>
public class Crosshair : MonoBehaviour
{
    public UnityEngine.UI.Image mainch;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { if (mainch == null) mainch = GetComponent<UnityEngine.UI.Image>(); }
}

/// <summary>Puts a HUD panel at its flat-screen place.</summary>
public class HUDPos : MonoBehaviour
{
    public Vector3 defaultPos, defaultRot, defaultScale = Vector3.one;
    bool Read;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (!Read) { Read = true; defaultPos = transform.localPosition; defaultRot = transform.localEulerAngles; defaultScale = transform.localScale; }
        CheckPos();
    }

    public void CheckPos()
    {
        transform.localPosition = defaultPos;
        transform.localRotation = Quaternion.Euler(defaultRot);
        transform.localScale = defaultScale;
    }
}

/// <summary>The options: pause state and the pause menu object.</summary>
public class OptionsManager : MonoSingleton<OptionsManager>
{
    public GameObject pauseMenu;
    public bool paused, frozen, mainMenu;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { if (pauseMenu != null && !paused) pauseMenu.SetActive(false); }

    public void Pause() { paused = true; if (pauseMenu != null) pauseMenu.SetActive(true); }
    public void UnPause() { paused = false; if (pauseMenu != null) pauseMenu.SetActive(false); }
}

/// <summary>The game's key bindings: each action's control in the Input System's path form, the
/// game's defaults until the player (or a host or test) rebinds one in Bindings.</summary>
public class InputManager : MonoSingleton<InputManager>
{
    public readonly Dictionary<string, string> Bindings = new()
    {
        ["Shoot"] = "<Mouse>/leftButton", ["AltShoot"] = "<Mouse>/rightButton", ["Jump"] = "<Keyboard>/space",
        ["Dash"] = "<Keyboard>/leftShift", ["Slide"] = "<Keyboard>/leftCtrl", ["Punch"] = "<Keyboard>/f",
        ["SwapArm"] = "<Keyboard>/g", ["Whiplash"] = "<Keyboard>/r", ["SwapVariation"] = "<Keyboard>/e",
        ["Pause"] = "<Keyboard>/escape", ["MoveForward"] = "<Keyboard>/w", ["MoveLeft"] = "<Keyboard>/a",
        ["MoveBackward"] = "<Keyboard>/s", ["MoveRight"] = "<Keyboard>/d",
    };
}

/// <summary>The game's saved preferences, kept in memory.</summary>
public class PrefsManager : MonoSingleton<PrefsManager>
{
    public readonly Dictionary<string, object> prefMap = new();
    public int GetInt(string key, int fallback = 0) => prefMap.TryGetValue(key, out var V) && V is int I ? I : fallback;
    public void SetInt(string key, int content) => prefMap[key] = content;
}

/// <summary>A checkpoint: respawning puts the player back on it, facing its way, with normal gravity.</summary>
public class CheckPoint : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRespawn()
    {
        var Player = MonoSingleton<NewMovement>.Instance;
        if (Player == null) return;
        Player.transform.position = transform.position;
        Player.dead = false;
        if (Player.rb != null) { Player.rb.velocity = Vector3.zero; Player.rb.SetCustomGravityMode(false); }
        var Cam = MonoSingleton<CameraController>.Instance;
        if (Cam != null) { Cam.gravityRotation = Quaternion.identity; Cam.rotationY = transform.eulerAngles.y; Cam.rotationX = 0f; }
    }
}

/// <summary>A trigger that moves the player to a target; affectRotation turns the view too, absolute when
/// notRelativeRotation, else by the target's turn.</summary>
public class TeleportPlayer : MonoBehaviour
{
    public Transform teleportTarget;
    public bool affectRotation, notRelativeRotation;

    public void PerformTheTeleport() => PerformTheTeleport(teleportTarget);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PerformTheTeleport(Transform target)
    {
        var Player = MonoSingleton<NewMovement>.Instance;
        if (Player == null || target == null) return;
        Player.transform.position = target.position;
        var Cam = MonoSingleton<CameraController>.Instance;
        if (!affectRotation || Cam == null) return;
        if (notRelativeRotation) { Cam.rotationY = target.eulerAngles.y; Cam.rotationX = 0f; }
        else Cam.rotationY += target.eulerAngles.y;
    }
}

/// <summary>An explosion's sphere and light.</summary>
public class Explosion : MonoBehaviour
{
    public MeshRenderer mr;
    public Material originalMaterial;
    public Color materialColor = Color.white;
    public bool whiteExplosion;
    public new Light light;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (mr == null) mr = GetComponent<MeshRenderer>();
        if (light == null) light = GetComponentInChildren<Light>();
        if (originalMaterial != null) materialColor = originalMaterial.color;
    }
}

public class StainVoxelManager : MonoSingleton<StainVoxelManager> { }

/// <summary>A projectile flying along its forward at speed.</summary>
public class Projectile : MonoBehaviour
{
    public float speed = 20f;
    public bool friendly, parried, playerBullet, unparryable, undeflectable;
    void Update() => transform.position += transform.forward * speed * Time.deltaTime;
}
