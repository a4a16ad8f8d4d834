using System.Collections.Generic;
using UnityEngine;

namespace Plugin.Systems.Feedback;

/// <summary>
/// PSVR2 adaptive trigger effects through the PSVR2 Toolkit: the gun hand's trigger follows the current
/// weapon's charge state, the other hand's follows the current arm. Effects are sent only when they
/// change, and re-sent after a disconnect.
/// </summary>
internal static class AdaptiveTriggers
{
    private const ushort CmdOff = 6, CmdFeedback = 7, CmdWeapon = 8, CmdVibration = 9;
    private const byte Left = 0, Right = 1;

    // Last effect key sent per hand.
    private static readonly string[] Sent = new string[2];
    private static GameObject CachedWeapon;
    private static string CachedWeaponKind;
    private static Component CachedComponent;
    private static bool ShutDown;
    // One cached key string per effect name and charge level.
    private static readonly Dictionary<string, string[]> LevelKeys = new Dictionary<string, string[]>();
    // Built packets by command, hand and bytes; the set of effects is small, so the cache is never evicted.
    private static readonly Dictionary<long, byte[]> Packets = new Dictionary<long, byte[]>();

    /// <summary>
    /// Sends each trigger's effect when it changes; identical packets are built once and reused.
    /// </summary>
    public static void Tick()
    {
        // Off goes out only if a packet went before. Clearing the keys makes every effect resend
        // when triggers are wanted again.
        if (!Psvr2Toolkit.TriggersWanted)
        {
            if (Psvr2Toolkit.Connected && (Sent[Left] != null || Sent[Right] != null))
            {
                Psvr2Toolkit.Send(Off(Left));
                Psvr2Toolkit.Send(Off(Right));
            }
            Sent[Left] = Sent[Right] = null;
            return;
        }
        // Forgetting what was sent makes every effect resend after a reconnect, even if it did not
        // change.
        if (!Psvr2Toolkit.Connected)
        {
            Sent[Left] = Sent[Right] = null;
            return;
        }

        bool Lefty = Vars.Config.Controllers.LeftHanded;
        byte GunHand = Lefty ? Left : Right;
        byte ArmHand = Lefty ? Right : Left;
        bool Idle = Vars.IsMainMenu || Vars.IsPaused || Vars.IsPlayerFrozen || Vars.IsPlayerUsingShop;

        // Triggers go off in menus, while paused or frozen and in the shop.
        Apply(GunHand, Idle ? ("off", Off(GunHand)) : GunEffect(GunHand));
        Apply(ArmHand, Idle ? ("off", Off(ArmHand)) : ArmEffect(ArmHand));
    }

    /// <summary>
    /// A short label for the effect currently on the given hand's trigger, or null while nothing is live.
    /// </summary>
    public static string Describe(bool Gun)
    {
        if (!Psvr2Toolkit.Connected || !Psvr2Toolkit.TriggersWanted) return null;

        bool Lefty = Vars.Config.Controllers.LeftHanded;
        // The gun trigger is on the right unless left-handed, and the arm trigger is on the other
        // hand.
        string Key = Sent[Gun != Lefty ? Right : Left];

        if (Key == null || Key == "off") return null;
        // This depends on the key naming used below: status suffixes, or a level digit from 1 to
        // 4, as in "rocket 3" giving "CHARGE 3/4".
        if (Key.EndsWith(" ready")) return "READY";
        if (Key.EndsWith(" charging") || Key.EndsWith(" burnt out")) return "LOCKED";
        if (Key.EndsWith(" overpumped")) return "OVERPUMPED";
        char Last = Key[Key.Length - 1];
        if (char.IsDigit(Last)) return "CHARGE " + Last + "/4";
        return Key == "nailgun" ? "RATTLE"
            : Key == "jackhammer" || Key == "knuckleblaster" ? "RESIST"
            : "CLICK";
    }

    private static void Apply(byte Hand, (string Key, byte[] Packet) Effect)
    {
        // Deduplication is by key alone. Two effects that share a key must build the same packet
        // for a hand, or the change never reaches the trigger.
        if (Sent[Hand] == Effect.Key) return;
        Sent[Hand] = Effect.Key;
        Psvr2Toolkit.Send(Effect.Packet);
    }

    private static (string Key, byte[] Packet) GunEffect(byte Hand)
    {
        GunControl GC = MonoSingleton<GunControl>.Instance;
        GameObject Current = GC != null ? GC.currentWeapon : null;
        // The weapon kind is looked up only when the weapon changes. A destroyed component
        // compares equal to null in Unity and yields off.
        if (Current != CachedWeapon)
        {
            CachedWeapon = Current;
            CachedWeaponKind = Kind(Current, out CachedComponent);
        }
        if (CachedComponent == null) return ("off", Off(Hand));

        switch (CachedWeaponKind)
        {
            case "revolver":
            {
                Revolver R = (Revolver)CachedComponent;
                if (R.pierceShotCharge >= 100) return ("revolver ready", Ready(Hand));
                // pierceShotCharge runs 0 to 100 here, and 100 or more counts as ready.
                if (R.pierceShotCharge > 0) return Charging("revolver", Hand, R.pierceShotCharge / 100f, 3, 5, 5);
                return ("revolver", Weapon(Hand, 3, 5, 5));
            }
            case "shotgun":
            {
                Shotgun S = (Shotgun)CachedComponent;
                // At three or more pumps, variation 1 counts as overpumped. Fewer pumps give a
                // charge of pumps divided by 3.
                if (S.variation == 1 && S.primaryCharge >= 3) return ("shotgun overpumped", Vibration(Hand, 1, 7, 50));
                if (S.variation == 1 && S.primaryCharge > 0) return Charging("shotgun", Hand, S.primaryCharge / 3f, 2, 5, 6);
                // Level clamps at 4, so grenadeForce past 60 stays at the top level.
                if (S.charging) return Charging("shotgun", Hand, S.grenadeForce / 60f, 2, 5, 6);
                return ("shotgun", Weapon(Hand, 2, 5, 6));
            }
            case "jackhammer":
            {
                ShotgunHammer H = (ShotgunHammer)CachedComponent;
                if (H.chargingSwing && H.swingCharge >= 1f) return ("jackhammer ready", Ready(Hand));
                if (H.chargingSwing)
                {
                    int L = Level(H.swingCharge);
                    // Strength runs 6 to 9 and is capped at 8, so levels 3 and 4 feel the same.
                    return (LevelKey("jackhammer", L), Feedback(Hand, 2, (byte)Mathf.Min(8, 5 + L)));
                }
                return ("jackhammer", Feedback(Hand, 2, 6));
            }
            case "nailgun":
                if (((Nailgun)CachedComponent).burnOut) return ("nailgun burnt out", Locked(Hand));
                return ("nailgun", Vibration(Hand, 7, 4, 40));
            case "railcannon":
            {
                WeaponCharges WC = MonoSingleton<WeaponCharges>.Instance;
                if (WC != null && WC.raicharge < 5 && !ULTRAKILL.Cheats.NoWeaponCooldown.NoCooldown) return ("railcannon charging", Locked(Hand));
                return ("railcannon", Ready(Hand));
            }
            case "rocket":
            {
                RocketLauncher R = (RocketLauncher)CachedComponent;
                if (R.cbCharge >= 1) return ("rocket ready", Ready(Hand));
                if (R.cbCharge > 0) return Charging("rocket", Hand, R.cbCharge, 4, 5, 6);
                return ("rocket", Weapon(Hand, 4, 5, 6));
            }
            default:
                return ("off", Off(Hand));
        }
    }

    // Charge is quantised to four levels, so a charging trigger sends at most one packet per level.
    private static (string, byte[]) Charging(string Name, byte Hand, float Charge, byte Start, byte End, byte Strength)
    {
        int L = Level(Charge);
        // Strength grows by one per level and is capped at 8. For example, the revolver's base 5
        // reaches 8 at level 3.
        return (LevelKey(Name, L), Weapon(Hand, Start, End, (byte)Mathf.Min(8, Strength + L)));
    }

    // One cached key string per name and level.
    private static string LevelKey(string Name, int Level)
    {
        // The arrays have five slots and Level never returns 0, so slot 0 stays empty.
        if (!LevelKeys.TryGetValue(Name, out string[] Keys))
            LevelKeys[Name] = Keys = new string[5];
        return Keys[Level] ?? (Keys[Level] = Name + " " + Level);
    }

    /// <summary>
    /// For example, charge 0.01 gives level 1, 0.3 gives 2 and 0.76 gives 4. Any value above 1
    /// stays at 4.
    /// </summary>
    private static int Level(float Charge) => Mathf.Clamp(Mathf.CeilToInt(Charge * 4), 1, 4);

    // A light vibration marks a charge as ready.
    private static byte[] Ready(byte Hand) => Vibration(Hand, 1, 3, 30);

    // A full-strength wall for weapons that can't fire now (nailgun burnt out, railcannon charging).
    private static byte[] Locked(byte Hand) => Feedback(Hand, 1, 8);

    private static (string, byte[]) ArmEffect(byte Hand)
    {
        FistControl FC = MonoSingleton<FistControl>.Instance;
        Punch Punch = FC != null ? FC.currentPunch : null;
        if (Punch == null) return ("off", Off(Hand));
        // A stiff wall for the knuckleblaster, a light weapon effect for the feedbacker.
        if (Punch.type == FistType.Heavy) return ("knuckleblaster", Feedback(Hand, 3, 6));
        return ("feedbacker", Weapon(Hand, 3, 5, 3));
    }

    private static string Kind(GameObject W, out Component C)
    {
        C = null;
        if (W == null) return null;
        // The first match wins, so this order decides any weapon that carries more than one of
        // these components. C ends null when nothing matches.
        Revolver R = W.GetComponent<Revolver>(); C = R; if (R != null) return "revolver";
        ShotgunHammer H = W.GetComponent<ShotgunHammer>(); C = H; if (H != null) return "jackhammer";
        Shotgun SG = W.GetComponent<Shotgun>(); C = SG; if (SG != null) return "shotgun";
        Nailgun NG = W.GetComponent<Nailgun>(); C = NG; if (NG != null) return "nailgun";
        Railcannon RC = W.GetComponent<Railcannon>(); C = RC; if (RC != null) return "railcannon";
        RocketLauncher RL = W.GetComponent<RocketLauncher>(); C = RL; if (RL != null) return "rocket";
        return null;
    }

    // Packet builders per toolkit command. Hand values: 0 = left, 1 = right.
    private static byte[] Off(byte Hand) => Cached(CmdOff, Hand, 0, 0, 0, 0);

    private static byte[] Feedback(byte Hand, byte Position, byte Strength) => Cached(CmdFeedback, Hand, 2, Position, Strength, 0);

    private static byte[] Weapon(byte Hand, byte Start, byte End, byte Strength) => Cached(CmdWeapon, Hand, 3, Start, End, Strength);

    private static byte[] Vibration(byte Hand, byte Position, byte Amplitude, byte Frequency) => Cached(CmdVibration, Hand, 3, Position, Amplitude, Frequency);

    private static byte[] Cached(ushort Cmd, byte Hand, int Count, byte A, byte B, byte C)
    {
        // Fields sit in separate bytes: Cmd from bit 40, Count at 32, Hand at 24, then A, B and C.
        // For example, Off(Right) is (6 << 40) | (1 << 24).
        long Key = ((long)Cmd << 40) | ((long)Count << 32) | ((long)Hand << 24) | ((long)A << 16) | ((long)B << 8) | C;
        if (Packets.TryGetValue(Key, out byte[] Packet)) return Packet;
        // Count sets the payload after Hand: none, A and B, or A, B and C. Returned arrays are
        // shared between callers and must not be modified.
        Packet = Count == 0 ? Psvr2Toolkit.Packet(Cmd, new[] { Hand })
            : Count == 2 ? Psvr2Toolkit.Packet(Cmd, new[] { Hand, A, B })
            : Psvr2Toolkit.Packet(Cmd, new[] { Hand, A, B, C });
        Packets[Key] = Packet;
        return Packet;
    }

    /// <summary>
    /// Frees both triggers once, then shuts the toolkit down.
    /// </summary>
    public static void Shutdown()
    {
        // Repeat calls do nothing, so the triggers are freed and the toolkit shut down only once.
        if (ShutDown) return;
        ShutDown = true;

        if (Psvr2Toolkit.Connected && Psvr2Toolkit.SendNow(Off(Left), Off(Right)))
            Vars.Log.LogInfo("PSVR2 Toolkit: both triggers freed at exit.");
        Psvr2Toolkit.Shutdown();
    }
}
