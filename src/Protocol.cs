/*
 * Encodes and decodes every packet as a leading PacketType byte followed by fields in a fixed
 * order; each Write method resets the caller's ByteWriter and returns it, and each Read method
 * skips that first byte, so a reader must mirror its writer field for field. A snapshot carries a
 * header, an optional owner block, then entities and projectiles. Each entity starts with a mask
 * byte that selects its optional sections. The immutable info section is gated by an
 * EntityInfoSent tracker when writing and filled from an EntityInfoCache when reading, so entities
 * whose info is in neither the packet nor the cache are dropped.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Core;

namespace Cross_platform.Net;

/// <summary>
/// Wire format for the action RPG, over LiteNetLib unconnected messages.
/// Discriminator: packet type byte; ByteWriter/ByteReader
/// little-endian. Snapshot is optimized for an exact 1000-byte MTU budget.
///
/// Server: WriteSnapshot(OwnerState + all entities).
/// Client: WriteInputs(newest commands); Ping.
/// SimEvents travel reliably.
/// </summary>
public static class Protocol
{
    /// <summary>Action RPG's own snapshot cap. Budget = 1000 bytes.</summary>
    public const int SnapshotBudgetBytes = 1000;

    /// <summary>Wire-format version.</summary>
    public const int Version = 2;

    /// <summary>Newest-N inputs per packet.</summary>
    public const int InputRedundancy = 4;


    /// <summary>
    /// Shared by WriteJson and ReadJson so both sides serialize with the same settings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
    /// <summary>
    /// Quantization scales handed to QVec3; ReadSnapshot passes the same constant for each field,
    /// and changing one side alone desynchronizes decoded values.
    /// </summary>
    private const float PosScale = 64f;
    private const float VelScale = 256f;
    private const float DirScale = 8192f;
    /// <summary>
    /// The writer always emits exactly this many status pairs, padding with zeros; the reader keeps
    /// at most this many.
    /// </summary>
    internal const int StatusSlots = 7;

    /// <summary>
    /// An empty buffer yields PacketType 0 rather than throwing.
    /// </summary>
    public static PacketType Peek(ReadOnlySpan<byte> data) => data.Length > 0 ? (PacketType)data[0] : 0;

    // ---- JSON payloads ----

    public static ByteWriter WriteJson<T>(ByteWriter w, PacketType type, T payload)
    {
        w.Reset();
        w.U8((byte)type);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        // Raw UTF-8 bytes follow the type byte with no length prefix, so the payload runs to the
        // end of the packet.
        foreach (byte b in bytes) w.U8(b);
        return w;
    }

    public static T? ReadJson<T>(ReadOnlySpan<byte> data) where T : class
    {
        // Only JsonException is turned into null; the slice skips the type byte.
        try { return JsonSerializer.Deserialize<T>(data[1..], Json); }
        catch (JsonException) { return null; }
    }

    // ---- inputs (client → server, unreliable) ----

    public static ByteWriter WriteInputs(ByteWriter w, IReadOnlyList<InputCmd> cmds)
    {
        w.Reset();
        w.U8((byte)PacketType.Inputs);
        // The command count is a single byte, and ReadInputs trusts it to size its loop.
        w.U8((byte)cmds.Count);
        foreach (var c in cmds)
        {
            // Each command is written in this exact order; ReadInputs reads the same fields in the
            // same order.
            w.U32(c.Tick);
            w.I8(c.MoveX); w.I8(c.MoveZ);
            w.U8((byte)c.Buttons);
            w.U8(c.CastSlot);
            w.U32(c.TargetId);
            w.Vec3(c.AimPoint);
            w.U8(c.ItemSlot);
        }
        return w;
    }

    public static void ReadInputs(ReadOnlySpan<byte> data, List<InputCmd> into)
    {
        into.Clear();
        var r = new ByteReader(data[1..]);
        // Reads the one-byte count written by WriteInputs; the list is cleared first, so a packet
        // with zero commands leaves it empty.
        int n = r.U8();
        for (int i = 0; i < n; i++)
        {
            into.Add(new InputCmd
            {
                Tick = r.U32(),
                MoveX = r.I8(), MoveZ = r.I8(),
                Buttons = (InputButtons)r.U8(),
                CastSlot = r.U8(),
                TargetId = r.U32(),
                AimPoint = r.Vec3(),
                ItemSlot = r.U8(),
            });
        }
    }

    // ---- ping / pong (unreliable) ----

    public static ByteWriter WritePing(ByteWriter w, double clientTime)
    {
        w.Reset();
        w.U8((byte)PacketType.Ping);
        w.F64(clientTime);
        return w;
    }

    public static double ReadPing(ReadOnlySpan<byte> data) => new ByteReader(data[1..]).F64();

    public static ByteWriter WritePong(ByteWriter w, double clientTime, int serverTick)
    {
        w.Reset();
        w.U8((byte)PacketType.Pong);
        // The client's timestamp is echoed back unchanged next to the server tick, so the client
        // can pair the pong with its own send time.
        w.F64(clientTime);
        w.I32(serverTick);
        return w;
    }

    public static (double T, int ServerTick) ReadPong(ReadOnlySpan<byte> data)
    {
        var r = new ByteReader(data[1..]);
        return (r.F64(), r.I32());
    }

    // ---- snapshot (server → client, unreliable) ----

    /// <summary>
    /// A snapshot with budget-aware info. Callers journal <paramref name="sent"/> across a
    /// Try/catch and roll it back if the write throws: a packet that never reaches the
    /// client must not leave the cache marked as "sent".
    /// </summary>
    public static ByteWriter WriteSnapshot(ByteWriter w, Snapshot s, EntityInfoSent? sent = null)
    {
        w.Reset();
        w.U8((byte)PacketType.Snapshot);
        w.I32(s.ServerTick);
        w.U32(s.AckInputTick);
        w.I8(s.InputLead);

        // Presence flag; ReadSnapshot reads the owner block only when this is true.
        w.Bool(s.Owner is not null);
        if (s.Owner is { } o)
        {
            w.U32(o.EntityId);
            w.Vec3(o.Mover.Position);
            w.Vec3(o.Mover.Velocity);
            w.Bool(o.Mover.Grounded);
            w.Vec3(o.Mover.GroundNormal);
            w.U8(o.Mover.CoyoteTicks);
            w.U8(o.Mover.JumpBufferTicks);
            // The cooldown array's length is sent as a byte, and the reader allocates exactly that
            // many entries.
            w.U8((byte)o.CooldownReadyTick.Length);
            foreach (int ready in o.CooldownReadyTick) w.I32(ready);
            w.U32(o.AttackTarget);
            w.F32(o.SpeedScale);
            w.F32(o.BaseSpeedScale);
            WriteU16Array(w, o.Abilities);
            w.U8((byte)StatusSlots);
            for (int i = 0; i < StatusSlots; i++)
            {
                // Null or short status arrays are padded with zeros, so the wire always holds
                // StatusSlots pairs.
                w.I32(o.StatusUntil != null && i < o.StatusUntil.Length ? o.StatusUntil[i] : 0);
                w.F32(o.StatusValue != null && i < o.StatusValue.Length ? o.StatusValue[i] : 0);
            }
            WriteDash(w, in o.Dash);
            w.U8(o.Level);
            w.I32(o.Xp);
            w.I32(o.XpToNext);
            w.I32(o.Gold);
            // Potion counts are clamped into a byte, e.g. 300 becomes 255 and -1 becomes 0.
            w.U8((byte)Math.Clamp(o.HealthPotions, 0, 255));
            w.U8((byte)Math.Clamp(o.ManaPotions, 0, 255));
            w.I32(o.PotionReadyTick);
        }

        w.U16((ushort)s.Entities.Count);
        foreach (var e in s.Entities)
        {
            // No tracker means info is always sent. The owner's own entity is always sent too and,
            // through short-circuiting, never recorded by ShouldSend. Every other entity goes
            // through ShouldSend, which records the send as a side effect.
            bool sendInfo = sent == null
                || s.Owner is { } own && e.Id == own.EntityId
                || sent.ShouldSend(e.Id, EntityInfo.HashOf(e), s.ServerTick);
            // A speed below 0.001 (squared length 1e-6) omits velocity, and the reader leaves it
            // at zero.
            bool hasVel = e.Velocity.LengthSquared() > 1e-6f;
            bool hasAction = e.ActionPhase != ActionPhase.Idle;
            bool hasShield = e.Shield > 0;
            bool hasMana = e.MaxMana > 0;
            w.VarU(e.Id);
            // Mask bits are 1 for info, 2 for velocity, 4 for action, 8 for shield and 16 for
            // mana; ReadSnapshot tests the same bits.
            w.U8((byte)((sendInfo ? 1 : 0) | (hasVel ? 2 : 0) | (hasAction ? 4 : 0)
                | (hasShield ? 8 : 0) | (hasMana ? 16 : 0)));
            w.U16((ushort)e.Flags);
            w.QVec3(e.Position, PosScale);
            if (hasVel) w.QVec3(e.Velocity, VelScale);
            w.U16(YawToU16(e.Yaw));
            // Hp is rounded up to whole units, e.g. 12.2 goes out as 13.
            w.VarU(Whole(e.Hp));
            // Mana is gated on MaxMana rather than current Mana, so a mana user at 0 mana still
            // sends it.
            if (hasMana) w.VarU(Whole(e.Mana));
            if (hasShield) w.VarU(Whole(e.Shield));
            if (hasAction)
            {
                w.U8((byte)e.ActionPhase);
                w.U16(e.ActionAbility);
                // Sent as ticks elapsed before the server tick. For example, with server tick 1000
                // and start 994 the wire carries 6, and the reader restores 1000 - 6 = 994.
                w.VarI(s.ServerTick - e.ActionStartTick);
                w.VarU(e.ActionTarget);
                w.QVec3(e.ActionAim, PosScale);
            }
            if (sendInfo)
            {
                // The field order must match the EntityInfo constructor call in ReadSnapshot.
                w.U8((byte)e.Kind);
                w.U8((byte)e.Faction);
                w.VarU(e.PartyId);
                w.U16(e.Archetype);
                w.U8(e.Appearance);
                w.U8(e.Level);
                w.VarU(Whole(e.MaxHp));
                w.VarU(Whole(e.MaxMana));
                w.Str(e.Name ?? "");
                w.VarU(e.Weapon);
            }
        }

        w.U16((ushort)s.Projectiles.Count);
        foreach (var p in s.Projectiles)
        {
            w.VarU(p.Id);
            w.U8((byte)p.Kind);
            w.U16(p.Ability);
            w.VarU(p.Owner);
            w.QVec3(p.Position, PosScale);
            w.QVec3(p.Direction, DirScale);
            // Radius uses VelScale, giving steps of 1/256 capped at 65535/256. For example, 1.5
            // becomes 384, which reads back as 1.5.
            w.U16((ushort)Math.Clamp(MathF.Round(p.Radius * VelScale),
                0f, 65535f));
            // 0 = airborne.
            w.VarU(p.DetonateTick == 0 ? 0 : Zig(s.ServerTick - p.DetonateTick) + 1);
        }
        return w;
    }

    public static Snapshot ReadSnapshot(ReadOnlySpan<byte> data,
        EntityInfoCache? cache = null)
    {
        var r = new ByteReader(data[1..]);
        // The header fields are read in the order WriteSnapshot wrote them.
        var s = new Snapshot { ServerTick = r.I32(), AckInputTick = r.U32(), InputLead = r.I8() };
        if (r.Bool())
        {
            var o = new OwnerState { EntityId = r.U32() };
            o.Mover.Position = r.Vec3();
            o.Mover.Velocity = r.Vec3();
            o.Mover.Grounded = r.Bool();
            o.Mover.GroundNormal = r.Vec3();
            o.Mover.CoyoteTicks = r.U8();
            o.Mover.JumpBufferTicks = r.U8();
            int cooldowns = r.U8();
            o.CooldownReadyTick = new int[cooldowns];
            for (int i = 0; i < cooldowns; i++) o.CooldownReadyTick[i] = r.I32();
            o.AttackTarget = r.U32();
            o.SpeedScale = r.F32();
            o.BaseSpeedScale = r.F32();
            o.Abilities = ReadU16Array(ref r);
            int statusCount = r.U8();
            // Always allocated at StatusSlots length, whatever count arrives.
            o.StatusUntil = new int[StatusSlots];
            o.StatusValue = new float[StatusSlots];
            for (int i = 0; i < statusCount; i++)
            {
                int until = r.I32();
                float value = r.F32();
                // Pairs beyond StatusSlots are still read, keeping the reader aligned, but are
                // discarded.
                if (i < StatusSlots)
                {
                    o.StatusUntil[i] = until;
                    o.StatusValue[i] = value;
                }
            }
            o.Dash = ReadDash(ref r);
            o.Level = r.U8();
            o.Xp = r.I32();
            o.XpToNext = r.I32();
            o.Gold = r.I32();
            o.HealthPotions = r.U8();
            o.ManaPotions = r.U8();
            o.PotionReadyTick = r.I32();
            s.Owner = o;
        }

        int n = r.U16();
        for (int i = 0; i < n; i++)
        {
            var e = new SnapshotEntity { Id = r.VarU() };
            byte m = r.U8();
            e.Flags = (EntityFlags)r.U16();
            e.Position = r.QVec3(PosScale);
            // Velocity stays at the default zero when bit 2 is clear.
            if ((m & 2) != 0) e.Velocity = r.QVec3(VelScale);
            e.Yaw = U16ToYaw(r.U16());
            e.Hp = r.VarU();
            if ((m & 16) != 0) e.Mana = r.VarU();
            if ((m & 8) != 0) e.Shield = r.VarU();
            if ((m & 4) != 0)
            {
                e.ActionPhase = (ActionPhase)r.U8();
                e.ActionAbility = r.U16();
                e.ActionStartTick = s.ServerTick - r.VarI();
                e.ActionTarget = r.VarU();
                e.ActionAim = r.QVec3(PosScale);
            }
            EntityInfo info;
            // Fresh info from the packet replaces the cached copy for this id.
            if ((m & 1) != 0)
            {
                info = new EntityInfo((EntityKind)r.U8(), (Faction)r.U8(), r.VarU(),
                    r.U16(), r.U8(), r.U8(), r.VarU(), r.VarU(), r.Str(), (ushort)r.VarU());
                cache?.Set(e.Id, in info);
            }
            else if (cache is null || !cache.TryGet(e.Id, out info)) continue;
            // Overwrites kind, faction, maxima, name and the other immutable fields from info,
            // whichever source supplied it.
            info.ApplyTo(ref e);
            s.Entities.Add(e);
        }

        int projectiles = r.U16();
        for (int i = 0; i < projectiles; i++)
        {
            var p = new SnapshotProjectile
            {
                Id = r.VarU(),
                Kind = (ProjectileKind)r.U8(),
                Ability = r.U16(),
                Owner = r.VarU(),
                Position = r.QVec3(PosScale),
                Direction = r.QVec3(DirScale),
                Radius = r.U16() / VelScale,
            };
            uint zigged = r.VarU();
            // Zero means airborne; otherwise one is removed before unzigging. For example, with
            // server tick 500 and the wire value 6, Unzig(5) = -3, giving 500 - (-3) = 503.
            if (zigged != 0) p.DetonateTick = s.ServerTick - Unzig(zigged - 1);
            s.Projectiles.Add(p);
        }
        return s;
    }

    /// <summary>
    /// ZigZag maps signed values to unsigned ones so small magnitudes stay small for VarU: 0→0,
    /// -1→1, 1→2, -2→3, and -3→5.
    /// </summary>
    private static uint Zig(int v) => (uint)((v << 1) ^ (v >> 31));
    private static int Unzig(uint u) => (int)(u >> 1) ^ -(int)(u & 1);

    /// <summary>A stat's wire form: non-negative whole units, rounded up.</summary>
    private static uint Whole(float v) =>
        v <= 0 || float.IsNaN(v) ? 0 : v >= uint.MaxValue ? uint.MaxValue : (uint)MathF.Ceiling(v);

    /// <summary>Yaw in radians → 16 bits over one full turn. ~0.0055° resolution.</summary>
    private static ushort YawToU16(float yaw)
    {
        // Yaw is normalized to a fraction of a turn in [0,1). For example, -π/2 gives t = -0.25,
        // which becomes 0.75 and encodes as 49152.
        float tau = MathF.PI * 2;
        float t = yaw / tau;
        t -= MathF.Floor(t);
        // A value rounding up to 65536 wraps to 0 through the mask.
        return (ushort)((int)MathF.Round(t * 65536) & 0xFFFF);
    }

    private static float U16ToYaw(ushort v)
    {
        float yaw = v / 65536f * (MathF.PI * 2);
        // Folds the result into (-π, π]. For example, 49152 gives 1.5π, which becomes -0.5π.
        return yaw > MathF.PI ? yaw - MathF.PI * 2 : yaw;
    }

    /// <summary>Count-prefixed u16 list (loadouts). A null array writes as empty.</summary>
    private static void WriteU16Array(ByteWriter w, ushort[]? a)
    {
        // A null array writes a zero count; the count is one byte.
        int n = a?.Length ?? 0;
        w.U8((byte)n);
        for (int i = 0; i < n; i++) w.U16(a![i]);
    }

    private static ushort[] ReadU16Array(ref ByteReader r)
    {
        int n = r.U8();
        var a = new ushort[n];
        for (int i = 0; i < n; i++) a[i] = r.U16();
        return a;
    }

    /// <summary>Kind written first; an idle dash encodes as a single byte.</summary>
    private static void WriteDash(ByteWriter w, in DashState d)
    {
        w.U8((byte)d.Kind);
        // An idle dash ends after the kind byte, and ReadDash stops at the same point.
        if (d.Kind == DashKind.None) return;
        w.U16(d.Ability);
        w.Vec3(d.From);
        w.Vec3(d.To);
        w.F32(d.Dir.X);
        w.F32(d.Dir.Y);
        w.F32(d.Speed);
        w.I32(d.StartTick);
        w.I32(d.EndTick);
        w.Bool(d.StopOnHostile);
    }

    private static DashState ReadDash(ref ByteReader r)
    {
        // When the kind is None, the remaining DashState fields keep their defaults.
        var d = new DashState { Kind = (DashKind)r.U8() };
        if (d.Kind == DashKind.None) return d;
        d.Ability = r.U16();
        d.From = r.Vec3();
        d.To = r.Vec3();
        d.Dir = new System.Numerics.Vector2(r.F32(), r.F32());
        d.Speed = r.F32();
        d.StartTick = r.I32();
        d.EndTick = r.I32();
        d.StopOnHostile = r.Bool();
        return d;
    }

    // ---- events (server → clients, reliable) ----

    public static ByteWriter WriteEvents(ByteWriter w, IReadOnlyList<SimEvent> events)
    {
        w.Reset();
        w.U8((byte)PacketType.Events);
        // The event count is a U16, and every event is a fixed-layout record with no optional
        // fields.
        w.U16((ushort)events.Count);
        foreach (var e in events)
        {
            w.U8((byte)e.Type);
            w.I32(e.Tick);
            w.U32(e.A); w.U32(e.B);
            w.U16(e.Ability);
            w.F32(e.Value);
            w.U8(e.Reason);
            w.Vec3(e.Position);
        }
        return w;
    }

    public static void ReadEvents(ReadOnlySpan<byte> data, List<SimEvent> into)
    {
        // The target list is cleared before filling, so callers can reuse it across packets.
        into.Clear();
        var r = new ByteReader(data[1..]);
        int n = r.U16();
        for (int i = 0; i < n; i++)
        {
            into.Add(new SimEvent
            {
                Type = (SimEventType)r.U8(),
                Tick = r.I32(),
                A = r.U32(), B = r.U32(),
                Ability = r.U16(),
                Value = r.F32(),
                Reason = r.U8(),
                Position = r.Vec3(),
            });
        }
    }
}
