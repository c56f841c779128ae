using System.Numerics;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.World;

namespace Cross_platform.Sim.Movement;

/// <summary>A body's motion state. Position is at the feet.</summary>
public struct MoverState
{
    public Vector3 Position;
    /// <summary>Units per second.</summary>
    public Vector3 Velocity;
    public bool Grounded;
    public Vector3 GroundNormal;
    /// <summary>Ticks left in which a jump still counts after leaving the ground.</summary>
    public byte CoyoteTicks;
    /// <summary>Ticks left in which an early jump press fires on landing.</summary>
    public byte JumpBufferTicks;

    public static MoverState At(Vector3 position) => new() { Position = position };

    public readonly bool NearlyEquals(in MoverState o) =>
        Vector3.DistanceSquared(Position, o.Position) < 1e-4f
        && Vector3.DistanceSquared(Velocity, o.Velocity) < 1e-2f
        && Grounded == o.Grounded;
}

/// <summary>Movement constants. Speeds in units per second.</summary>
public sealed class MoverTuning
{
    public static MoverTuning Default { get; } = new();

    public float WalkSpeed { get; init; } = 5f;
    public float Gravity { get; init; } = 20f;
    public float JumpSpeed { get; init; } = 7f;
    public byte CoyoteTicks { get; init; } = 4;
    public byte JumpBufferTicks { get; init; } = 4;
    /// <summary>Half the width of the body's box against walls.</summary>
    public float Radius { get; init; } = 0.4f;
    public float Height { get; init; } = 1.8f;
}

/// <summary>Moves a body's box through the map's solids.</summary>
public static class KinematicMover
{
    public static bool IsFree(Vector3 feet, MoverTuning t, CollisionWorld world, float skin) =>
        !world.Overlaps(feet + new Vector3(skin - t.Radius, skin, skin - t.Radius),
            feet + new Vector3(t.Radius - skin, t.Height - skin, t.Radius - skin));

    /// <summary>
    /// Moves along one axis (0 = X, 1 = Y, 2 = Z), stopping just short of the first solid in
    /// the way and never behind the start. True when something stopped it.
    /// </summary>
    internal static bool MoveAxis(ref Vector3 feet, int axis, float delta, MoverTuning t, CollisionWorld world)
    {
        if (delta == 0) return false;
        var next = feet;
        next[axis] += delta;
        var lo = new Vector3(t.Radius, 0, t.Radius);
        var hi = new Vector3(t.Radius, t.Height, t.Radius);
        float stop = next[axis];
        bool hit = false;
        foreach (var (bMin, bMax) in world.Solids)
        {
            if (!CollisionWorld.Overlap(next - lo, next + hi, bMin, bMax)) continue;
            hit = true;
            stop = delta > 0 ? MathF.Min(stop, bMin[axis] - hi[axis] - 1e-4f) : MathF.Max(stop, bMax[axis] + lo[axis] + 1e-4f);
        }
        if (hit && (delta > 0 ? stop < feet[axis] : stop > feet[axis])) stop = feet[axis];
        feet[axis] = stop;
        return hit;
    }
}

/// <summary>Walking, jumping and dashes: one tick of a body's motion.</summary>
public static class Displacement
{
    /// <summary>Starts a dash toward the aim (else along the stick, else facing); false for an ability that moves nothing.</summary>
    public static bool Begin(AbilityDef def, Vector3 from, Vector3 aim, Vector2 move, float yaw, int tick,
        CollisionWorld world, MoverTuning tuning, out DashState dash)
    {
        dash = default;
        if (def.DashSpeed <= 0) return false;
        var dir = new Vector2(aim.X - from.X, aim.Z - from.Z);
        if (dir.LengthSquared() < 1e-4f) dir = move;
        if (dir.LengthSquared() < 1e-4f) dir = new Vector2(MathF.Sin(yaw), MathF.Cos(yaw));
        dir = Vector2.Normalize(dir);
        dash = new DashState
        {
            Kind = DashKind.Dash, Ability = def.Id, From = from, To = from + new Vector3(dir.X, 0, dir.Y) * def.Range,
            Dir = dir, Speed = def.DashSpeed, StartTick = tick,
            EndTick = tick + (int)MathF.Ceiling(def.Range / def.DashSpeed), StopOnHostile = def.StopOnHostile,
        };
        return true;
    }

    public static void StepMotion(ref MoverState s, ref DashState dash, Vector2 move, bool jump, bool rooted,
        float speedScale, int tick, MoverTuning t, CollisionWorld world)
    {
        var p = s.Position;
        if (dash.Active)
        {
            // A dash ignores the stick and gravity, and ends at To, at EndTick or on a wall.
            float left = SimWorld.HorizontalDistance(dash.To, p);
            var step = dash.Dir * MathF.Min(dash.Speed, left);
            bool blocked = KinematicMover.MoveAxis(ref p, 0, step.X, t, world) | KinematicMover.MoveAxis(ref p, 2, step.Y, t, world);
            s.Position = p;
            s.Velocity = new Vector3(step.X, 0, step.Y) * Tick.Rate;
            if (blocked || left <= dash.Speed || tick + 1 >= dash.EndTick) End(ref s, ref dash);
            return;
        }

        if (s.Grounded) s.CoyoteTicks = t.CoyoteTicks;
        else if (s.CoyoteTicks > 0) s.CoyoteTicks--;
        if (jump) s.JumpBufferTicks = t.JumpBufferTicks;
        else if (s.JumpBufferTicks > 0) s.JumpBufferTicks--;

        float speed = rooted ? 0f : t.WalkSpeed * speedScale;
        s.Velocity = new Vector3(move.X * speed, s.Velocity.Y - t.Gravity * (float)Tick.Seconds, move.Y * speed);
        if (!rooted && s.JumpBufferTicks > 0 && s.CoyoteTicks > 0)
        {
            s.Velocity.Y = t.JumpSpeed;
            s.JumpBufferTicks = 0;
            s.CoyoteTicks = 0;
        }

        var d = s.Velocity * (float)Tick.Seconds;
        KinematicMover.MoveAxis(ref p, 0, d.X, t, world);
        KinematicMover.MoveAxis(ref p, 2, d.Z, t, world);
        bool hitY = KinematicMover.MoveAxis(ref p, 1, d.Y, t, world);
        s.Position = p;
        s.Grounded = hitY && d.Y < 0;
        s.GroundNormal = s.Grounded ? Vector3.UnitY : Vector3.Zero;
        if (hitY) s.Velocity.Y = 0;
    }

    public static void End(ref MoverState s, ref DashState dash)
    {
        dash = default;
        s.Velocity = new Vector3(0, s.Velocity.Y, 0);
    }
}

/// <summary>Pushes overlapping bodies apart, the lighter one further.</summary>
public static class UnitCollision
{
    /// <summary>A unit standing still holds its ground twice as hard as one on the move.</summary>
    public static float WeightOf(EntityKind kind, Vector3 velocity)
    {
        float w = kind switch { EntityKind.Npc => 100f, EntityKind.Monster => 2f, EntityKind.Summon => 0.5f, _ => 1f };
        return velocity.X * velocity.X + velocity.Z * velocity.Z < 0.01f ? w * 2f : w;
    }

    /// <summary>Splits the overlap of two bodies by weight; false when they do not overlap.</summary>
    public static bool Separate(Vector3 a, float radiusA, float weightA, uint idA,
        Vector3 b, float radiusB, float weightB, uint idB, out Vector3 pushA, out Vector3 pushB)
    {
        pushA = pushB = Vector3.Zero;
        var d = new Vector2(a.X - b.X, a.Z - b.Z);
        float dist = d.Length(), overlap = radiusA + radiusB - dist;
        if (overlap <= 0 || !SimWorld.BodiesOverlapVertically(a, b)) return false;
        // Bodies on the same spot part along X, by id, so both sides agree on the way.
        var n = dist > 1e-5f ? d / dist : new Vector2(idA < idB ? -1f : 1f, 0f);
        var axis = new Vector3(n.X, 0, n.Y) * overlap;
        float shareA = weightB / (weightA + weightB);
        pushA = axis * shareA;
        pushB = -axis * (1 - shareA);
        return true;
    }
}
