using System.Collections.Generic;
using Cross_platform.Sim.Core;

namespace Cross_platform.Net;

/// <summary>
/// The immutable half of an entity's wire state: set when it spawns, constant until
/// it despawns. The server ships this once, then sends only a content hash; a client
/// that misses the one packet recovers it in the next instead of drawing a nameless
/// default. <paramref name="Name"/> is empty for anything but a named spawn. An
/// apply-only struct shared by server and client so the two sides cannot disagree.
/// </summary>
public readonly record struct EntityInfo(EntityKind Kind, Faction Faction,
    uint PartyId, ushort Archetype, byte Appearance, byte Level,
    uint MaxHp, uint MaxMana, string Name, ushort Weapon)
{
    /// <summary>Keys the dedupe: a changed archetype or an appearance reveal resends.</summary>
    public static int HashOf(in SnapshotEntity e) => System.HashCode.Combine(
        e.Kind, e.Faction, e.PartyId, e.Archetype, e.Appearance, e.Level,
        System.HashCode.Combine(System.MathF.Ceiling(e.MaxHp), System.MathF.Ceiling(e.MaxMana),
            e.Name, e.Weapon));

    /// <summary>
    /// Copies every static field, overwriting anything the entity already held for them.
    /// </summary>
    public void ApplyTo(ref SnapshotEntity e)
    {
        e.Kind = Kind; e.Faction = Faction; e.PartyId = PartyId;
        e.Archetype = Archetype; e.Appearance = Appearance;
        e.Level = Level; e.MaxHp = MaxHp; e.MaxMana = MaxMana;
        e.Name = Name; e.Weapon = Weapon;
    }
}

/// <summary>
/// Server-side dedupe for in-band entity info. Keyed by id, valued by the last
/// hash put on the wire together with its send tick: the info is repeated every
/// RefreshTicks AND whenever the hash changes, so a re-rolled archetype on a
/// recycled id is corrected at once.
///
/// A snapshot whose source entities fell outside the byte budget must not have
/// marked them sent, so callers <see cref="BeginTry"/>/<see cref="Commit"/>/
/// <see cref="Rollback"/> around the write.
/// </summary>
public sealed class EntityInfoSent
{
    public const int RefreshTicks = 30;

    private readonly Dictionary<uint, (int Hash, int Tick)> _sent = new();
    private readonly List<(uint Id, bool Existed, (int, int) Prev)> _journal = new();
    private bool _trying;

    public bool ShouldSend(uint id, int hash, int tick)
    {
        bool existed = _sent.TryGetValue(id, out var prev);
        // Skips only for an identical hash sent fewer than RefreshTicks ago; a tick older than the
        // stored one, such as after a tick reset, forces a resend.
        if (existed && prev.Hash == hash && tick - prev.Tick < RefreshTicks && tick >= prev.Tick)
            return false;
        // Journal holds the previous entry so Rollback can restore it; outside BeginTry nothing is
        // recorded.
        if (_trying) _journal.Add((id, existed, prev));
        _sent[id] = (hash, tick);
        return true;
    }

    public void BeginTry() { _journal.Clear(); _trying = true; }
    public void Commit() { _journal.Clear(); _trying = false; }

    public void Rollback()
    {
        // Undone newest first, so an id touched twice ends at its earliest state.
        for (int i = _journal.Count - 1; i >= 0; i--)
        {
            var (id, existed, prev) = _journal[i];
            if (existed) _sent[id] = prev; else _sent.Remove(id);
        }
        _journal.Clear();
        _trying = false;
    }

    public void Clear() => _sent.Clear();
}

/// <summary>Client-side half of <see cref="EntityInfoSent"/>: last known info per id.</summary>
public sealed class EntityInfoCache
{
    private readonly Dictionary<uint, EntityInfo> _byId = new();

    public void Set(uint id, in EntityInfo info) => _byId[id] = info;
    public bool TryGet(uint id, out EntityInfo info) => _byId.TryGetValue(id, out info);
    public void Clear() => _byId.Clear();
    public int Count => _byId.Count;
}
