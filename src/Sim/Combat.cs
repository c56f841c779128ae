using System.Numerics;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.World;

namespace Cross_platform.Sim.Combat;

public static class Hostility
{
    /// <summary>
    /// Whether A may harm B. Never inside a safe zone and never with a neutral; otherwise
    /// different factions are hostile, and players only when both are PvP-flagged and not in
    /// one party (0 = solo).
    /// </summary>
    public static bool Evaluate(Faction factionA, uint partyA, bool pvpA, Vector3 posA,
        Faction factionB, uint partyB, bool pvpB, Vector3 posB, ZoneSet zones)
    {
        if (zones.IsIn(posA, ZoneKind.Safe) || zones.IsIn(posB, ZoneKind.Safe)) return false;
        if (factionA == Faction.Neutral || factionB == Faction.Neutral) return false;
        if (factionA != factionB) return true;
        return factionA == Faction.Player && pvpA && pvpB && (partyA == 0 || partyA != partyB);
    }
}
