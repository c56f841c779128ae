using System.Numerics;

namespace Cross_platform.Sim.Core;

/// <summary>The fixed simulation step shared by server and client.</summary>
public static class Tick
{
    public const int Rate = 30;
    public const double Seconds = 1.0 / Rate;
}

public enum EntityKind : byte
{
    Player,
    Npc,
    Monster,
    Summon,
}

public enum Faction : byte
{
    /// <summary>Hostile to nobody: townsfolk, shopkeepers.</summary>
    Neutral,
    Player,
    Monster,
}

public enum ActionPhase : byte
{
    Idle,
    /// <summary>Winding up to the cast point.</summary>
    Cast,
}

[Flags]
public enum InputButtons : byte
{
    None = 0,
    /// <summary>Jump.</summary>
    Special = 1 << 0,
}

/// <summary>One tick of player input.</summary>
public struct InputCmd
{
    public uint Tick;
    /// <summary>Stick axes, -127..127 each.</summary>
    public sbyte MoveX, MoveZ;
    public InputButtons Buttons;
    /// <summary>Kit slot to cast; 6 or more means no cast.</summary>
    public byte CastSlot = 255;
    public uint TargetId;
    public Vector3 AimPoint;
    public byte ItemSlot;

    public InputCmd() { }

    /// <summary>The stick as a vector of length at most 1.</summary>
    public readonly Vector2 Move
    {
        get
        {
            var m = new Vector2(MoveX, MoveZ) / 127f;
            return m.LengthSquared() > 1f ? Vector2.Normalize(m) : m;
        }
    }

    public readonly bool Has(InputButtons button) => (Buttons & button) != 0;
}

public enum SimEventType : byte
{
    /// <summary>A unit (A) cast an ability at a target (B) or a point (Position).</summary>
    Cast = 1,
}

/// <summary>Something that happened in the sim, sent to clients reliably.</summary>
public struct SimEvent
{
    public SimEventType Type;
    public int Tick;
    public uint A, B;
    public ushort Ability;
    public float Value;
    public byte Reason;
    public Vector3 Position;
}

/// <summary>
/// Reads the timed status slots an owner carries, in the order of the timed flags of
/// EntityFlags: Slowed, Stunned, Rooted, Shielded, Hasted, DamageReduced, Evading. A slot
/// is active while the tick is before its until-tick.
/// </summary>
public static class Statuses
{
    public const int Slow = 0, Stun = 1, Root = 2, Haste = 4;

    private static bool Active(int[] until, int slot, int tick) => slot < until.Length && tick < until[slot];

    public static bool Stunned(int[] until, int tick) => Active(until, Stun, tick);

    /// <summary>Stunned or rooted: no walking.</summary>
    public static bool Immobile(int[] until, int tick) => Stunned(until, tick) || Active(until, Root, tick);

    /// <summary>A slow's value takes that share off the speed; a haste's adds it.</summary>
    public static float SpeedFactor(int[] until, float[] value, int tick)
    {
        float f = 1f;
        if (Active(until, Slow, tick)) f *= MathF.Max(0f, 1f - value[Slow]);
        if (Active(until, Haste, tick)) f *= 1f + value[Haste];
        return f;
    }
}

public enum DashKind : byte
{
    None,
    Dash,
}

/// <summary>A dash in flight: From toward To at Speed units a tick until EndTick.</summary>
public struct DashState
{
    public DashKind Kind;
    public ushort Ability;
    public Vector3 From, To;
    /// <summary>Unit direction on the ground plane (X, Z).</summary>
    public Vector2 Dir;
    public float Speed;
    public int StartTick, EndTick;
    public bool StopOnHostile;

    public readonly bool Active => Kind != DashKind.None;
}
