namespace Cross_platform.Sim.Abilities;

public enum AbilityEffect : byte
{
    None,
    /// <summary>Hits the target in reach.</summary>
    Melee,
    Projectile,
    Dash,
    Blink,
    /// <summary>Strikes an area around the aim point.</summary>
    Area,
    Heal,
}

public enum ProjectileKind : byte
{
    None,
    Bolt,
}

/// <summary>One ability's fixed data. Distances in units, speeds in units per tick.</summary>
public sealed class AbilityDef
{
    public ushort Id { get; init; }
    public AbilityEffect Effect { get; init; }
    public float Range { get; init; }
    /// <summary>A basic attack: never roots the caster.</summary>
    public bool IsAttack { get; init; }
    /// <summary>Ticks the caster stands rooted before the ability goes off; 0 = instant.</summary>
    public int CastPointTicks { get; init; }
    public float ManaCost { get; init; }
    public int CooldownTicks { get; init; }
    /// <summary>How fast a dash carries the caster; 0 for an ability that moves nothing.</summary>
    public float DashSpeed { get; init; }
    /// <summary>A dash that ends on touching a hostile.</summary>
    public bool StopOnHostile { get; init; }
    public ProjectileKind Projectile { get; init; }
    public float ProjectileSpeed { get; init; }
    public float ProjectileRadius { get; init; }
}

public static class AbilityDefs
{
    private static readonly AbilityDef[] All =
    [
        new() { Id = 1, Effect = AbilityEffect.Melee, Range = 2.5f, IsAttack = true, CooldownTicks = 20 }, // Strike
        new() { Id = 2, Effect = AbilityEffect.Projectile, Range = 20f, ManaCost = 8, CooldownTicks = 30,
            Projectile = ProjectileKind.Bolt, ProjectileSpeed = 0.6f, ProjectileRadius = 0.3f }, // Firebolt
        new() { Id = 3, Effect = AbilityEffect.Blink, Range = 8f, ManaCost = 15, CooldownTicks = 120 }, // Blink
        new() { Id = 4, Effect = AbilityEffect.Dash, Range = 6f, ManaCost = 10, CooldownTicks = 90,
            DashSpeed = 0.5f, StopOnHostile = true }, // Charge
        new() { Id = 5, Effect = AbilityEffect.Area, Range = 15f, ManaCost = 25, CooldownTicks = 150, CastPointTicks = 15 }, // Meteor
        new() { Id = 6, Effect = AbilityEffect.Heal, ManaCost = 20, CooldownTicks = 300, CastPointTicks = 10 }, // Mend
    ];

    /// <summary>The six abilities a player starts with, slot 0 the basic attack.</summary>
    public static readonly ushort[] PlayerKit = [1, 2, 3, 4, 5, 6];

    /// <summary>Null for an unknown id.</summary>
    public static AbilityDef? Get(ushort id) => Array.Find(All, d => d.Id == id);
}
