/*
 * Runs the shared movement and combat rules on the town map's collision: walking into a wall and
 * jumping, statuses that gate or scale movement, blink aim and landing, dash length and timing,
 * hostility with safe zones and parties, and pushing overlapping bodies apart by weight. Run steps
 * a mover for a given number of ticks with no dash, using the loop index as the tick.
 */
using System.Numerics;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Combat;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.Movement;
using Cross_platform.Sim.World;
using Xunit;

namespace Cross_platform.Net.Tests;

public class SimTests
{
    /// <summary>
    /// Loaded once and shared by every test in the class, along with its collision world.
    /// </summary>
    private static readonly MapRegistry.LoadedMap Town = MapRegistry.Load("town", null);
    private static readonly CollisionWorld World = Town.CreateCollision();
    private static readonly MoverTuning T = MoverTuning.Default;

    private static MoverState Run(MoverState s, int ticks, Vector2 move, bool jump = false, bool rooted = false, float scale = 1f)
    {
        DashState dash = default;
        for (int i = 0; i < ticks; i++)
            Displacement.StepMotion(ref s, ref dash, move, jump && i == 0, rooted, scale, i, T, World);
        return s;
    }

    [Fact]
    public void AWallStopsAWalkAndAJumpLands()
    {
        // The town's wall starts at x = 10.
        var s = Run(MoverState.At(new Vector3(8, 0, 0)), 60, Vector2.UnitX);
        Assert.True(s.Grounded);
        // The centre stops between 9.5 and one radius short of x = 10.
        Assert.InRange(s.Position.X, 9.5f, 10f - T.Radius);
        // The resting spot does not overlap anything, even with zero margin.
        Assert.True(KinematicMover.IsFree(s.Position, T, World, 0f));

        // Ten ticks after the jump, the mover is still in the air, more than 0.5 up.
        var air = Run(MoverState.At(Vector3.Zero), 10, Vector2.Zero, jump: true);
        Assert.False(air.Grounded);
        Assert.True(air.Position.Y > 0.5f);
        var landed = Run(air, 40, Vector2.Zero);
        Assert.True(landed.Grounded);
        // Forty more ticks bring it back to rest at y = 0.
        Assert.Equal(0f, landed.Position.Y, 3);
    }

    [Fact]
    public void RootStunAndSlowGateTheWalk()
    {
        // Seven entries, the same count snapshots carry for StatusUntil.
        var until = new int[7];
        var value = new float[7];
        Assert.False(Statuses.Immobile(until, 5));
        until[Statuses.Root] = 10;
        Assert.True(Statuses.Immobile(until, 9));
        // A root blocks movement but is not a stun.
        Assert.False(Statuses.Stunned(until, 9));
        // The end tick is exclusive: a root until 10 is over at tick 10.
        Assert.False(Statuses.Immobile(until, 10));
        until[Statuses.Stun] = 10;
        Assert.True(Statuses.Stunned(until, 9));
        until[Statuses.Slow] = 10; value[Statuses.Slow] = 0.5f;
        until[Statuses.Haste] = 20; value[Statuses.Haste] = 0.2f;
        // At tick 9, slow and haste both apply and multiply: 0.5 × 1.2 = 0.6; at tick 15 only
        // haste is left, giving 1.2.
        Assert.Equal(0.6f, Statuses.SpeedFactor(until, value, 9), 4);
        Assert.Equal(1.2f, Statuses.SpeedFactor(until, value, 15), 4);

        var start = MoverState.At(new Vector3(-20, 0, 0));
        // Rooted, the mover does not move at all.
        Assert.Equal(-20f, Run(start, 30, Vector2.UnitX, rooted: true).Position.X);
        // At half speed, 30 ticks cover 2.5 units, so full speed would cover 5.
        Assert.Equal(-20f + 2.5f, Run(start, 30, Vector2.UnitX, scale: 0.5f).Position.X, 2);
    }

    [Fact]
    public void ABlinkLandsOnFreeGroundShortOfAWall()
    {
        var from = new Vector3(5, 0, 0);
        // Aim at x = 30 is clamped to the blink's range, giving x = 13 from a start at x = 5.
        var aim = SimWorld.ClampPointAim(World, from, new Vector3(30, 0, 0), AbilityDefs.Get(3)!.Range);
        Assert.Equal(13f, aim.X, 3);
        // x = 10.5 is inside the wall, so the landing is pulled back to free ground, at most one
        // radius short of x = 10.
        Assert.True(SimWorld.FindBlinkLanding(World, T, from, new Vector3(10.5f, 0, 0), out var landing));
        Assert.True(landing.X <= 10f - T.Radius);
        Assert.True(KinematicMover.IsFree(landing, T, World, 0.01f));
        // The blink is not stopped by the wall: the clamped aim at 13 is free ground past it and
        // is used as is.
        Assert.True(SimWorld.FindBlinkLanding(World, T, from, aim, out var beyond));
        Assert.Equal(13f, beyond.X, 3);
        // The crate's top is ground too.
        Assert.True(SimWorld.FindBlinkLanding(World, T, new Vector3(-8, 0, 4), new Vector3(-8, 0, 8), out var onCrate));
        // The landing is raised to y = 1, the crate's top.
        Assert.Equal(1f, onCrate.Y);
    }

    [Fact]
    public void ADashRunsItsCourseAndEnds()
    {
        var def = AbilityDefs.Get(4)!;
        // Ability 2 is not a displacement, so Begin refuses it.
        Assert.False(Displacement.Begin(AbilityDefs.Get(2)!, Vector3.Zero, Vector3.UnitX, Vector2.Zero, 0, 0, World, T, out _));
        Assert.True(Displacement.Begin(def, new Vector3(-20, 0, 0), new Vector3(-30, 0, 0), Vector2.Zero, 0, 100, World, T, out var dash));
        var s = MoverState.At(new Vector3(-20, 0, 0));
        int ticks = 0;
        // The limit of 100 ticks stops the loop if the dash never ends.
        for (int tick = 100; dash.Active && ticks < 100; tick++, ticks++)
            Displacement.StepMotion(ref s, ref dash, Vector2.UnitY, false, false, 1f, tick, T, World);
        // The dash lasts 12 ticks and covers 6 units toward −30, then leaves no velocity behind.
        Assert.Equal(12, ticks);
        Assert.Equal(-26f, s.Position.X, 3);
        Assert.Equal(0f, s.Position.Z);
        Assert.Equal(Vector3.Zero, s.Velocity);
    }

    [Fact]
    public void ASafeZoneStopsHostilityAndPartiesShareNoPvp()
    {
        var zones = Town.Zones;
        // The town spawn lies inside a safe zone; (20, 0, 20) is outside.
        Vector3 outside = new(20, 0, 20), inside = Town.Spawn;
        Assert.True(Hostility.Evaluate(Faction.Player, 0, false, outside, Faction.Monster, 0, false, outside, zones));
        // One side inside a safe zone is enough to stop hostility.
        Assert.False(Hostility.Evaluate(Faction.Player, 0, false, inside, Faction.Monster, 0, false, outside, zones));
        // Player against player needs both flags set; one is not enough.
        Assert.False(Hostility.Evaluate(Faction.Player, 0, true, outside, Faction.Player, 0, false, outside, zones));
        Assert.True(Hostility.Evaluate(Faction.Player, 0, true, outside, Faction.Player, 0, true, outside, zones));
        // The same nonzero number on both players (4 here) stops hostility even with both flags
        // set.
        Assert.False(Hostility.Evaluate(Faction.Player, 4, true, outside, Faction.Player, 4, true, outside, zones));
        // Neutrals are not hostile to monsters.
        Assert.False(Hostility.Evaluate(Faction.Neutral, 0, false, outside, Faction.Monster, 0, false, outside, zones));
    }

    [Fact]
    public void SeparationSplitsAnOverlapByWeight()
    {
        float player = UnitCollision.WeightOf(EntityKind.Player, new Vector3(5, 0, 0));
        float monster = UnitCollision.WeightOf(EntityKind.Monster, Vector3.Zero);
        // Centres 0.6 apart with radii 0.5 overlap by 0.4; the player is pushed +0.32 (0.8 of it)
        // and the monster −0.08 (0.2 of it).
        Assert.True(UnitCollision.Separate(new Vector3(0.6f, 0, 0), 0.5f, player, 1, Vector3.Zero, 0.5f, monster, 2, out var a, out var b));
        Assert.Equal(0.4f * 0.8f, a.X, 4);
        Assert.Equal(-0.4f * 0.2f, b.X, 4);
        Assert.False(UnitCollision.Separate(new Vector3(2, 0, 0), 0.5f, 1, 1, Vector3.Zero, 0.5f, 1, 2, out _, out _));
        // Centres 3 apart in height do not overlap, so height counts.
        Assert.False(UnitCollision.Separate(new Vector3(0, 3, 0), 0.5f, 1, 1, Vector3.Zero, 0.5f, 1, 2, out _, out _));
        // Identical centres are still pushed apart: the first goes toward −X and the second toward
        // +X.
        Assert.True(UnitCollision.Separate(Vector3.Zero, 0.5f, 1, 1, Vector3.Zero, 0.5f, 1, 2, out var c, out var d));
        Assert.True(c.X < 0 && d.X > 0);
    }
}
