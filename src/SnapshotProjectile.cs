using System.Numerics;
using Cross_platform.Sim.Abilities;

namespace Cross_platform.Net;

/// <summary>A live projectile as carried in a snapshot.</summary>
public struct SnapshotProjectile
{
    public uint Id;
    public ProjectileKind Kind;
    public ushort Ability;
    public uint Owner;
    public Vector3 Position;
    public Vector3 Direction;
    public float Radius;
    /// <summary>
    /// Tick at which the projectile detonates, compared against the simulation tick.
    /// </summary>
    public int DetonateTick;
}
