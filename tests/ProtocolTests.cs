/*
 * Round-trips packets through Protocol's writers and readers. Snapshots are checked field by
 * field, including the encodings that round or clamp. An EntityInfoSent on the writing side,
 * paired with an EntityInfoCache on the reading side, lets a later snapshot leave entity info out.
 * Input, ping, pong, event and JSON packets are also checked, along with Peek on a packet and on
 * empty input.
 */
using System.Numerics;
using Cross_platform.Net;
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.Movement;
using Xunit;

namespace Cross_platform.Net.Tests;

public class ProtocolTests
{
    /// <summary>
    /// Builds the same monster for any tick, with ActionStartTick kept three ticks before it.
    /// </summary>
    private static SnapshotEntity Monster(int tick) => new()
    {
        Id = 7, Kind = EntityKind.Monster, Faction = Faction.Monster, Flags = EntityFlags.Grounded, Archetype = 1,
        Level = 3, Position = new Vector3(1.5f, 0, -2.25f), Velocity = new Vector3(2, 0, 0), Yaw = 1f,
        Hp = 40.2f, MaxHp = 50, Mana = 5, MaxMana = 10, Name = "Boar",
        ActionPhase = ActionPhase.Cast, ActionAbility = 5, ActionStartTick = tick - 3, ActionAim = new Vector3(4, 0, 4),
    };

    [Fact]
    public void SnapshotRoundTripsAndALaterOneWithoutInfoIsFilledFromTheCache()
    {
        var owner = new OwnerState
        {
            EntityId = 1, Mover = new MoverState { Position = new Vector3(1, 2, 3), Grounded = true, CoyoteTicks = 4 },
            CooldownReadyTick = [0, 130, 0, 0, 0, 0], SpeedScale = 1, BaseSpeedScale = 0.9f, Abilities = AbilityDefs.PlayerKit,
            StatusUntil = [0, 0, 120], StatusValue = [0.5f],
            Dash = new DashState { Kind = DashKind.Dash, Ability = 4, To = new Vector3(6, 0, 0), Dir = Vector2.UnitX, Speed = 0.5f, EndTick = 112 },
            Level = 2, Gold = 300, HealthPotions = 999,
        };
        // A negative InputLead must survive, so it comes back as the sbyte −2.
        var s = new Snapshot { ServerTick = 100, AckInputTick = 101, InputLead = -2, Owner = owner };
        s.Entities.Add(Monster(100));
        s.Projectiles.Add(new SnapshotProjectile { Id = 9, Kind = ProjectileKind.Bolt, Ability = 2, Owner = 1,
            Position = new Vector3(3, 1, 3), Direction = Vector3.UnitZ, Radius = 0.5f, DetonateTick = 105 });
        var sent = new EntityInfoSent();
        var cache = new EntityInfoCache();

        // sent and cache are reused for the later snapshot below, so this first write records that
        // the monster's info went out.
        var back = Protocol.ReadSnapshot(Protocol.WriteSnapshot(new ByteWriter(), s, sent).ToArray(), cache);

        Assert.Equal((100, 101u, (sbyte)-2), (back.ServerTick, back.AckInputTick, back.InputLead));
        var o = back.Owner!.Value;
        Assert.Equal(owner.Mover.Position, o.Mover.Position);
        Assert.Equal(130, o.CooldownReadyTick[1]);
        Assert.Equal(AbilityDefs.PlayerKit, o.Abilities);
        // Three StatusUntil entries come back as seven: the reader always fills the full set.
        Assert.Equal(7, o.StatusUntil.Length);
        Assert.Equal(120, o.StatusUntil[2]);
        Assert.Equal(112, o.Dash.EndTick);
        // 999 comes back as 255, so the count travels in one byte and is clamped rather than
        // wrapped (wrapping would give 231).
        Assert.Equal(255, o.HealthPotions);
        var e = Assert.Single(back.Entities);
        // Hp 40.2 reads as 41, so health is rounded up to a whole number; ActionStartTick 97 is
        // 100 − 3.
        Assert.Equal(("Boar", EntityKind.Monster, 41f, 97), (e.Name, e.Kind, e.Hp, e.ActionStartTick));
        Assert.Equal(new Vector3(1.5f, 0, -2.25f), e.Position);
        // Yaw is only kept to about 3 decimals.
        Assert.Equal(1f, e.Yaw, 3);
        var p = Assert.Single(back.Projectiles);
        Assert.Equal((105, 0.5f, Vector3.UnitZ), (p.DetonateTick, p.Radius, p.Direction));

        // The next snapshot carries no info for the monster; the cache fills it in.
        var later = new Snapshot { ServerTick = 101 };
        later.Entities.Add(Monster(101));
        // The monster's info was already recorded as sent with the same hash, so this snapshot
        // leaves it out.
        var bytes = Protocol.WriteSnapshot(new ByteWriter(), later, sent).ToArray();
        Assert.Equal("Boar", Assert.Single(Protocol.ReadSnapshot(bytes, cache).Entities).Name);
        // A client without that info skips the entity rather than draw a nameless default.
        Assert.Empty(Protocol.ReadSnapshot(bytes, new EntityInfoCache()).Entities);
    }

    [Fact]
    public void InputsPingEventsAndJsonRoundTrip()
    {
        // Diagonal full input is stored so that Move has length 1, not √2.
        var cmd = new InputCmd { Tick = 42, MoveX = 127, MoveZ = -127, Buttons = InputButtons.Special, CastSlot = 2, AimPoint = Vector3.One };
        var inputs = Protocol.WriteInputs(new ByteWriter(), [cmd]).ToArray();
        Assert.Equal(PacketType.Inputs, Protocol.Peek(inputs));
        var read = new List<InputCmd>();
        Protocol.ReadInputs(inputs, read);
        // The whole command round-trips, including tick, buttons, slot and aim.
        Assert.Equal(cmd, Assert.Single(read));
        Assert.Equal(1f, read[0].Move.Length(), 4);

        Assert.Equal(1.25, Protocol.ReadPing(Protocol.WritePing(new ByteWriter(), 1.25).ToArray()));
        // Pong carries back the ping's time along with a second value, here 77.
        Assert.Equal((1.25, 77), Protocol.ReadPong(Protocol.WritePong(new ByteWriter(), 1.25, 77).ToArray()));

        var ev = new SimEvent { Type = SimEventType.Cast, Tick = 5, A = 1, B = 2, Ability = 3, Value = 4, Reason = 6, Position = Vector3.UnitY };
        var events = Protocol.WriteEvents(new ByteWriter(), [ev]).ToArray();
        Assert.Equal(PacketType.Events, Protocol.Peek(events));
        var evs = new List<SimEvent>();
        Protocol.ReadEvents(events, evs);
        Assert.Equal(ev, Assert.Single(evs));

        var json = Protocol.WriteJson(new ByteWriter(), PacketType.ChatMessage, new StcChatMessagePacket { SenderName = "a", Text = "hi" }).ToArray();
        Assert.Equal("hi", Protocol.ReadJson<StcChatMessagePacket>(json)!.Text);
        // With the last byte cut off, the JSON cannot be parsed, and the reader returns null
        // instead of throwing.
        Assert.Null(Protocol.ReadJson<StcChatMessagePacket>(json[..^1]));
        // Peek on an empty buffer gives 0 instead of throwing.
        Assert.Equal((PacketType)0, Protocol.Peek([]));
    }
}
