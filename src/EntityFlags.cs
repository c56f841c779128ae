namespace Cross_platform.Net;

/// <summary>
/// Boolean entity state.
/// </summary>
[Flags]
public enum EntityFlags : ushort
{
    /// <summary>
    /// Bits combine, so one value can mark several states at once. The ushort backing leaves room
    /// for sixteen bits; bits 0 to 13 are used, so only two more flags fit without widening the
    /// type, which would change its size wherever it is carried.
    /// </summary>
    None = 0,

    /// <summary>Entity has died.</summary>
    Dead = 1 << 0,

    /// <summary>Entity is standing on ground.</summary>
    Grounded = 1 << 1,

    /// <summary>Entity is PvP-flagged.</summary>
    PvpFlag = 1 << 2,

    /// <summary>Movement speed is slowed (status effect).</summary>
    Slowed = 1 << 3,

    /// <summary>Entity is flagged as an aggressor.</summary>
    Aggressor = 1 << 4,

    /// <summary>Entity is a non-player character.</summary>
    Npc = 1 << 5,

    /// <summary>Entity is a boss-tier enemy.</summary>
    Boss = 1 << 6,

    /// <summary>Entity is stunned.</summary>
    Stunned = 1 << 7,

    /// <summary>Entity is rooted in place.</summary>
    Rooted = 1 << 8,

    /// <summary>Entity is shielded.</summary>
    Shielded = 1 << 9,

    /// <summary>Entity is hasted.</summary>
    Hasted = 1 << 10,

    /// <summary>Entity has incoming damage reduced.</summary>
    DamageReduced = 1 << 11,

    /// <summary>Entity is performing a dash.</summary>
    Dashing = 1 << 12,

    /// <summary>Entity is evading.</summary>
    Evading = 1 << 13,
}
