/*
 * Groups the per-entity fields sent only to the owning client: movement, cooldowns, abilities,
 * status effects, dash state and progression such as level, experience, gold and potions.
 */
using Cross_platform.Sim.Core;
using Cross_platform.Sim.Movement;

namespace Cross_platform.Net;

/// <summary>The slice of an entity's state that only its owner receives.</summary>
public struct OwnerState
{
    public uint EntityId;
    public MoverState Mover;

    /// <summary>
    /// Array fields are references, so copying this struct shares the same arrays.
    /// </summary>
    public int[] CooldownReadyTick;
    public uint AttackTarget;
    public float SpeedScale;
    public float BaseSpeedScale;
    public ushort[] Abilities;

    public int[] StatusUntil;
    public float[] StatusValue;

    public DashState Dash;

    public byte Level;
    public int Xp;
    public int XpToNext;
    public int Gold;
    public int HealthPotions;
    public int ManaPotions;
    public int PotionReadyTick;

}
