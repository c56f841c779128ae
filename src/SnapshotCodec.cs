using System.Collections.Generic;
using Cross_platform.Sim.Core;

namespace Cross_platform.Net;

/// <summary>
/// One entity as it travels in a snapshot: vitals and kind fit straight on the
/// wire, while position and velocity are quantized.
/// </summary>
public struct SnapshotEntity
{
    public uint Id;
    public EntityKind Kind;
    public Faction Faction;
    public EntityFlags Flags;
    /// <summary>0 = solo.</summary>
    public uint PartyId;
    /// <summary>Raw content index; 0 = default rig.</summary>
    public ushort Archetype;
    public byte Appearance;
    /// <summary>Equipped weapon visual index; 0 = bare hands.</summary>
    public ushort Weapon;
    /// <summary>Absolute.</summary>
    public byte Level;
    public float Shield;
    public System.Numerics.Vector3 Position;
    public System.Numerics.Vector3 Velocity;
    public float Yaw;
    public float Hp;
    public float MaxHp;
    public float Mana;
    public float MaxMana;
    public ActionPhase ActionPhase;
    public ushort ActionAbility;
    /// <summary>Absolute, like <see cref="SnapshotProjectile.DetonateTick"/>.</summary>
    public int ActionStartTick;
    public uint ActionTarget;
    /// <summary>Sent only while an action is in progress.</summary>
    public System.Numerics.Vector3 ActionAim;
    /// <summary>Null or empty for anything but a named spawn.</summary>
    public string? Name;

    public readonly bool Dead => (Flags & EntityFlags.Dead) != 0;
    public readonly bool Grounded => (Flags & EntityFlags.Grounded) != 0;
    public readonly bool IsNpc => (Flags & EntityFlags.Npc) != 0;
    public readonly bool IsBoss => (Flags & EntityFlags.Boss) != 0;
}

/// <summary>
/// One world snapshot: the shared set plus (for a player) the authoritative
/// state of that player's own character. Hostiles and party both live in
/// Entities and are told apart by <see cref="SnapshotEntity.Faction"/>.
/// </summary>
public sealed class Snapshot
{
    /// <summary>The server's own sim tick, not a counter the client invents.</summary>
    public int ServerTick;
    /// <summary>
    /// Newest input tick the server had in hand when it built this state. The client
    /// drops predicted inputs up to here before replaying the rest: this is what lets
    /// a lost input packet be repaired by the next snapshot instead of being
    /// remembered forever and double-applied on top of it.
    /// </summary>
    public uint AckInputTick;
    /// <summary>
    /// How far ahead of the server's clock this client's input landed when the
    /// server last processed it, in ticks.
    /// </summary>
    public sbyte InputLead;
    public List<SnapshotEntity> Entities { get; } = new();
    public List<SnapshotProjectile> Projectiles { get; } = new();

    public OwnerState? Owner;
}
