// Stand-in for the game server, which can't be had here: one map, in memory, no combat and no
// AI beyond one patrolling monster. It runs the same Sim code the client predicts with, so a
// prediction that matches draws no correction.

using System.Numerics;
using Cross_platform.Net;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Combat;
using Cross_platform.Sim.Content;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.Movement;
using Cross_platform.Sim.World;

namespace Cross_platform.Stubs;

public sealed class GameServer
{
    public const int ProtocolVersion = 9;
    public const uint NpcId = 1, MonsterId = 2;
    public const string ShopId = "general", QuestId = "boar_hunt";
    public static readonly Vector3 NpcAt = new(-4, 0, -4);
    public static readonly Vector3[] Patrol = [new(-20, 0, -10), new(-20, 0, 10)];
    public static readonly Dictionary<string, int> Prices = new()
    {
        ["sword"] = 50, ["robe"] = 40, ["health_potion"] = 10, ["mana_potion"] = 10,
    };
    private static readonly Dictionary<string, EquipmentSlot> Slots = new()
    {
        ["sword"] = EquipmentSlot.Weapon, ["robe"] = EquipmentSlot.Armor,
    };
    private const float MaxHp = 100, MaxMana = 100;

    private sealed class Character
    {
        public string Id = "", Account = "", Name = "";
        public VocationId Vocation;
        public byte Appearance;
        public int Level = 1, Xp, Gold = 100;
        public CharacterFullStateDto State = new();
        public CharacterSummaryDto Summary => new() { Id = Id, Name = Name, Vocation = Vocation, Level = Level };
    }

    /// <summary>One connection, and its body while in the world.</summary>
    private sealed class Session(int conn)
    {
        public readonly int Conn = conn;
        public string? Account;
        public Character? Character;
        public bool InWorld;
        public uint EntityId;
        public MoverState Mover;
        public DashState Dash;
        public float Yaw, Hp, Mana;
        public int[] Cooldowns = new int[6];
        public int RootStart, RootEnd, ActionStart;
        public ushort Action;
        public Vector3 ActionAim;
        public readonly Dictionary<uint, InputCmd> Inputs = new();
        public uint NewestInput;
        /// <summary>The newest tick of the latest inputs packet, less the server tick when it arrived.</summary>
        public sbyte InputLead;
        public readonly EntityInfoSent Sent = new();
        public Trade? Trade;
    }

    private sealed class Trade(Session a, Session b)
    {
        public readonly Session[] Sides = [a, b];
        public readonly List<TradeItemDto>[] Items = [[], []];
        public readonly int[] Gold = new int[2];
        public readonly bool[] Confirmed = new bool[2];
        public int Side(Session s) => s == Sides[0] ? 0 : 1;
    }

    private readonly IServerTransport _net;
    private readonly Accounts _accounts;
    private readonly MapRegistry.LoadedMap _map;
    private readonly CollisionWorld _world;
    private readonly MoverTuning _tuning = MoverTuning.Default;
    private readonly ByteWriter _w = new(1024);
    private readonly Dictionary<int, Session> _sessions = new();
    private readonly List<Character> _characters = new();
    private readonly Dictionary<int, StcLootSpawnedPacket> _loot = new();
    private readonly List<(SnapshotProjectile P, float Speed, int Expire)> _projectiles = new();
    private readonly List<SimEvent> _events = new();
    private readonly List<InputCmd> _inputs = new();
    /// <summary>The units as the last snapshots showed them, which bodies are pushed out of, as on the client.</summary>
    private List<SnapshotEntity> _shown = new();
    private List<int> _kicked = new();
    private MoverState _monster;
    private DashState _monsterDash;
    private float _monsterYaw;
    private int _waypoint;
    private uint _nextEntity = 10, _nextProjectile = 1;
    private int _nextDrop = 1, _nextCharacter = 1;

    public GameServer(IServerTransport net, Accounts accounts, string mapName = "town")
    {
        _net = net;
        _accounts = accounts;
        _map = MapRegistry.Load(mapName, null);
        _world = _map.CreateCollision();
        _monster = MoverState.At(Patrol[0]);
        net.Connected += conn => _sessions[conn] = new Session(conn);
        net.Disconnected += (conn, _) => { if (_sessions.Remove(conn, out var s)) Leave(s); };
        net.Received += OnReceived;
    }

    public int ServerTick { get; private set; }
    /// <summary>Logged-in connections, counted each tick so the account API's thread can read it.</summary>
    public int Online { get; private set; }
    private IEnumerable<Session> Players => _sessions.Values.Where(s => s.InWorld);

    /// <summary>One tick: take what arrived, move everything, then send events and snapshots.</summary>
    public void Step()
    {
        // A kicked connection is dropped a tick after its Kicked message, so the message goes first.
        var kicked = _kicked;
        _kicked = new();
        _net.Poll();
        foreach (var conn in kicked) _net.Disconnect(conn);

        int tick = ++ServerTick;
        foreach (var s in Players) Simulate(s, tick);
        MoveMonster(tick);
        MoveProjectiles(tick);
        if (_events.Count > 0)
        {
            Protocol.WriteEvents(_w, _events);
            foreach (var s in Players) Send(s, Channel.ReliableOrdered);
            _events.Clear();
        }
        _shown = WorldEntities(tick);
        foreach (var s in Players) SendSnapshot(s, tick, _shown);
        Online = _sessions.Values.Count(s => s.Account != null);
    }

    private void Simulate(Session s, int tick)
    {
        var cmd = s.Inputs.Remove((uint)tick, out var c) ? c : new InputCmd();
        foreach (var old in s.Inputs.Keys.Where(k => k < tick).ToList()) s.Inputs.Remove(old);
        if (cmd.CastSlot < 6) Cast(s, cmd, tick);
        bool wasDashing = s.Dash.Active;
        Displacement.StepMotion(ref s.Mover, ref s.Dash, cmd.Move, cmd.Has(InputButtons.Special),
            tick >= s.RootStart && tick < s.RootEnd, 1f, tick, _tuning, _world);
        // The monster is the only hostile; players here carry no PvP flag.
        if (wasDashing && s.Dash.Active && s.Dash.StopOnHostile
            && Hostility.Evaluate(Faction.Player, 0, false, s.Mover.Position, Faction.Monster, 0, false, _monster.Position, _map.Zones)
            && SimWorld.BodiesOverlapVertically(s.Mover.Position, _monster.Position)
            && SimWorld.HorizontalDistance(s.Mover.Position, _monster.Position) <= 1.1f)
            Displacement.End(ref s.Mover, ref s.Dash);
        if (!s.Dash.Active) PushOutOfBodies(s);
        if (cmd.Move != Vector2.Zero) s.Yaw = MathF.Atan2(cmd.Move.X, cmd.Move.Y);
        s.Mana = MathF.Min(MaxMana, s.Mana + 0.5f);
    }

    /// <summary>
    /// Separates the body from the other units of the last snapshot by the rule of
    /// GameClient.PushOutOfBodies, so the prediction matches. The stand-in shows only living
    /// players, NPCs and monsters.
    /// </summary>
    private void PushOutOfBodies(Session s)
    {
        int self = _shown.FindIndex(e => e.Id == s.EntityId);
        if (self < 0) return;
        float radius = Archetypes.BodyRadius(_shown[self].Archetype), weight = UnitCollision.WeightOf(_shown[self].Kind, s.Mover.Velocity);
        bool inSafe = _map.Zones.IsIn(s.Mover.Position, ZoneKind.Safe);
        foreach (var o in _shown)
        {
            // Players never push each other in or out of a safe zone.
            if (o.Id == s.EntityId || (o.Kind == EntityKind.Player && (inSafe || _map.Zones.IsIn(o.Position, ZoneKind.Safe)))) continue;
            if (UnitCollision.Separate(s.Mover.Position, radius, weight, s.EntityId, o.Position, Archetypes.BodyRadius(o.Archetype),
                    UnitCollision.WeightOf(o.Kind, o.Velocity), o.Id, out var mine, out _)
                && KinematicMover.IsFree(s.Mover.Position + mine, _tuning, _world, 0.02f))
                s.Mover.Position += mine;
        }
    }

    private void Cast(Session s, InputCmd cmd, int tick)
    {
        int slot = cmd.CastSlot;
        var def = AbilityDefs.Get(AbilityDefs.PlayerKit[slot]);
        if (def == null || tick < s.Cooldowns[slot] || s.Mana < def.ManaCost || s.Dash.Active) return;
        s.Cooldowns[slot] = tick + def.CooldownTicks;
        s.Mana -= def.ManaCost;
        _events.Add(new SimEvent { Type = SimEventType.Cast, Tick = tick, A = s.EntityId, B = cmd.TargetId, Ability = def.Id, Position = cmd.AimPoint });
        if (def.CastPointTicks > 0 && !def.IsAttack)
        {
            (s.RootStart, s.RootEnd, s.ActionStart, s.Action, s.ActionAim) = (tick, tick + def.CastPointTicks, tick, def.Id, cmd.AimPoint);
            return;
        }
        var at = s.Mover.Position;
        switch (def.Effect)
        {
            case AbilityEffect.Blink:
                var aim = SimWorld.ClampPointAim(_world, at, cmd.AimPoint, def.Range);
                if (SimWorld.FindBlinkLanding(_world, _tuning, at, aim, out var landing))
                    s.Mover = s.Mover with { Position = landing, Velocity = Vector3.Zero, Grounded = true };
                break;
            case AbilityEffect.Dash:
                if (Displacement.Begin(def, at, cmd.AimPoint, cmd.Move, s.Yaw, tick, _world, _tuning, out var dash)) s.Dash = dash;
                break;
            case AbilityEffect.Projectile:
                var dir = new Vector3(cmd.AimPoint.X - at.X, 0, cmd.AimPoint.Z - at.Z);
                dir = dir.LengthSquared() > 1e-4f ? Vector3.Normalize(dir) : new Vector3(MathF.Sin(s.Yaw), 0, MathF.Cos(s.Yaw));
                _projectiles.Add((new SnapshotProjectile
                {
                    Id = _nextProjectile++, Kind = def.Projectile, Ability = def.Id, Owner = s.EntityId,
                    Position = at + Vector3.UnitY, Direction = dir, Radius = def.ProjectileRadius,
                }, def.ProjectileSpeed, tick + (int)(def.Range / def.ProjectileSpeed)));
                break;
        }
    }

    private void MoveMonster(int tick)
    {
        if (SimWorld.HorizontalDistance(Patrol[_waypoint], _monster.Position) < 0.5f) _waypoint ^= 1;
        var to = Patrol[_waypoint] - _monster.Position;
        var move = Vector2.Normalize(new Vector2(to.X, to.Z));
        _monsterYaw = MathF.Atan2(move.X, move.Y);
        Displacement.StepMotion(ref _monster, ref _monsterDash, move, false, false, 0.4f, tick, _tuning, _world);
    }

    private void MoveProjectiles(int tick)
    {
        for (int i = _projectiles.Count - 1; i >= 0; i--)
        {
            var (p, speed, expire) = _projectiles[i];
            p.Position += p.Direction * speed;
            var r = new Vector3(p.Radius);
            if (tick >= expire || _world.Overlaps(p.Position - r, p.Position + r)) _projectiles.RemoveAt(i);
            else _projectiles[i] = (p, speed, expire);
        }
    }

    /// <summary>Every unit in the world as all snapshots of this tick carry it.</summary>
    private List<SnapshotEntity> WorldEntities(int tick)
    {
        var entities = new List<SnapshotEntity>();
        foreach (var p in Players)
            entities.Add(new SnapshotEntity
            {
                Id = p.EntityId, Kind = EntityKind.Player, Faction = Faction.Player, Flags = p.Mover.Grounded ? EntityFlags.Grounded : 0,
                Appearance = p.Character!.Appearance, Weapon = (ushort)(p.Character.State.Equipped.ContainsKey(EquipmentSlot.Weapon) ? 1 : 0),
                Level = (byte)p.Character.Level, Position = p.Mover.Position, Velocity = p.Mover.Velocity, Yaw = p.Yaw,
                Hp = p.Hp, MaxHp = MaxHp, Mana = p.Mana, MaxMana = MaxMana, Name = p.Character.Name,
                ActionPhase = tick < p.RootEnd ? ActionPhase.Cast : ActionPhase.Idle, ActionAbility = p.Action,
                ActionStartTick = p.ActionStart, ActionAim = p.ActionAim,
            });
        entities.Add(new SnapshotEntity
        {
            Id = NpcId, Kind = EntityKind.Npc, Faction = Faction.Neutral, Flags = EntityFlags.Npc | EntityFlags.Grounded,
            Level = 10, Position = NpcAt, Hp = 500, MaxHp = 500, Name = "Mira",
        });
        entities.Add(new SnapshotEntity
        {
            Id = MonsterId, Kind = EntityKind.Monster, Faction = Faction.Monster, Archetype = 1, Level = 2,
            Flags = _monster.Grounded ? EntityFlags.Grounded : 0, Position = _monster.Position, Velocity = _monster.Velocity,
            Yaw = _monsterYaw, Hp = 80, MaxHp = 80, Name = "Boar",
        });
        return entities;
    }

    private void SendSnapshot(Session s, int tick, List<SnapshotEntity> world)
    {
        var c = s.Character!;
        var snap = new Snapshot
        {
            ServerTick = tick, AckInputTick = s.NewestInput,
            InputLead = s.InputLead,
            Owner = new OwnerState
            {
                EntityId = s.EntityId, Mover = s.Mover, Dash = s.Dash, CooldownReadyTick = (int[])s.Cooldowns.Clone(),
                SpeedScale = 1, BaseSpeedScale = 1, Abilities = AbilityDefs.PlayerKit, StatusUntil = new int[7], StatusValue = new float[7],
                Level = (byte)c.Level, Xp = c.Xp, XpToNext = c.Level * 100, Gold = c.Gold,
                HealthPotions = c.State.Items.GetValueOrDefault("health_potion"), ManaPotions = c.State.Items.GetValueOrDefault("mana_potion"),
            },
        };
        snap.Entities.AddRange(world);
        foreach (var f in _projectiles) snap.Projectiles.Add(f.P);

        s.Sent.BeginTry();
        try { Protocol.WriteSnapshot(_w, snap, s.Sent); }
        catch (ArgumentException) { s.Sent.Rollback(); return; }
        s.Sent.Commit();
        Send(s, Channel.Unreliable);
    }

    // ---- messages ----

    private void OnReceived(int conn, ReadOnlySpan<byte> data)
    {
        if (!_sessions.TryGetValue(conn, out var s)) return;
        try { Dispatch(s, data); }
        catch (IndexOutOfRangeException) { } // a truncated message is dropped
    }

    private void Dispatch(Session s, ReadOnlySpan<byte> data)
    {
        var type = Protocol.Peek(data);
        if (type == PacketType.Ping) { Protocol.WritePong(_w, Protocol.ReadPing(data), ServerTick); Send(s, Channel.Unreliable); }
        else if (type == PacketType.Login) On<CtsLoginPacket>(data, p => Login(s, p));
        if (s.Account == null) return;
        switch (type)
        {
            case PacketType.CreateCharacter: On<CtsCreateCharacterPacket>(data, p => CreateCharacter(s, p)); break;
            case PacketType.SelectCharacter: On<CtsSelectCharacterPacket>(data, p => SelectCharacter(s, p)); break;
            case PacketType.GuildRosterRequest: GuildRoster(s); break;
            case PacketType.TopRequest:
                SendJson(s, PacketType.TopResult, new StcTopResultPacket
                {
                    Entries = _characters.OrderByDescending(c => c.Level).ThenByDescending(c => c.Xp).ThenBy(c => c.Name).Select(c => c.Summary).ToList(),
                });
                break;
        }
        if (!s.InWorld) return;
        var ch = s.Character!;
        var st = ch.State;
        switch (type)
        {
            case PacketType.Inputs:
                Protocol.ReadInputs(data, _inputs);
                foreach (var cmd in _inputs)
                {
                    if (cmd.Tick > ServerTick) s.Inputs[cmd.Tick] = cmd;
                    s.NewestInput = Math.Max(s.NewestInput, cmd.Tick);
                }
                if (_inputs.Count > 0) s.InputLead = (sbyte)Math.Clamp(_inputs.Max(c => (long)c.Tick) - ServerTick, sbyte.MinValue, sbyte.MaxValue);
                break;
            case PacketType.Chat:
                On<CtsChatMessagePacket>(data, p =>
                {
                    if (p.Text.Trim().Length == 0) return;
                    foreach (var o in Players) SendJson(o, PacketType.ChatMessage, new StcChatMessagePacket { SenderName = ch.Name, Text = p.Text });
                });
                break;
            case PacketType.EquipItem:
                On<CtsEquipItemPacket>(data, p =>
                {
                    if (Slots.TryGetValue(p.ItemKey, out var slot) && st.Items.ContainsKey(p.ItemKey)) st.Equipped[slot] = p.ItemKey;
                    Inventory(s);
                });
                break;
            case PacketType.UnequipItem:
                On<CtsUnequipItemPacket>(data, p => { st.Equipped.Remove(p.Slot); Inventory(s); });
                break;
            case PacketType.UseItem:
                On<CtsUseItemPacket>(data, p =>
                {
                    if (p.ItemKey == "health_potion" && Take(st, p.ItemKey, 1)) s.Hp = MaxHp;
                    else if (p.ItemKey == "mana_potion" && Take(st, p.ItemKey, 1)) s.Mana = MaxMana;
                    Inventory(s);
                });
                break;
            case PacketType.DropItem:
                On<CtsDropItemPacket>(data, p =>
                {
                    if (p.Count > 0 && Take(st, p.ItemKey, p.Count))
                    {
                        var at = s.Mover.Position;
                        var drop = _loot[_nextDrop] = new StcLootSpawnedPacket { DropId = _nextDrop++, ItemKey = p.ItemKey, Count = p.Count, X = at.X, Y = at.Y, Z = at.Z };
                        foreach (var o in Players) SendJson(o, PacketType.LootSpawned, drop);
                    }
                    Inventory(s);
                });
                break;
            case PacketType.PickupLoot:
                On<CtsPickupLootPacket>(data, p =>
                {
                    if (!_loot.Remove(p.DropId, out var drop)) return;
                    st.Items[drop.ItemKey] = st.Items.GetValueOrDefault(drop.ItemKey) + drop.Count;
                    foreach (var o in Players) SendJson(o, PacketType.LootRemoved, new StcLootRemovedPacket { DropId = p.DropId });
                    Inventory(s);
                });
                break;
            case PacketType.InteractNpc:
                On<CtsInteractNpcPacket>(data, p =>
                {
                    if (p.NpcId == NpcId)
                        SendJson(s, PacketType.NpcDialog, new StcNpcDialogPacket
                        {
                            NpcId = p.NpcId, Text = "Boars are trampling the fields. Will you help?", QuestIds = [QuestId], HasShop = true,
                        });
                });
                break;
            case PacketType.OpenShop:
                On<CtsOpenShopPacket>(data, p =>
                {
                    if (p.NpcId == NpcId) SendJson(s, PacketType.ShopOpen, new StcShopOpenPacket { ShopId = ShopId, Prices = Prices });
                });
                break;
            case PacketType.ShopBuy:
                On<CtsShopBuyPacket>(data, p =>
                {
                    if (p.ShopId != ShopId || p.Count <= 0 || !Prices.TryGetValue(p.ItemKey, out int price)) return;
                    if (ch.Gold < price * p.Count) { SendJson(s, PacketType.SystemMessage, new StcSystemMessagePacket { Text = "Not enough gold." }); return; }
                    ch.Gold -= price * p.Count;
                    st.Items[p.ItemKey] = st.Items.GetValueOrDefault(p.ItemKey) + p.Count;
                    Inventory(s);
                });
                break;
            case PacketType.ShopSell:
                On<CtsShopSellPacket>(data, p =>
                {
                    // The shop buys back at half its price.
                    if (p.ShopId != ShopId || p.Count <= 0 || !Prices.TryGetValue(p.ItemKey, out int price) || !Take(st, p.ItemKey, p.Count)) return;
                    ch.Gold += price / 2 * p.Count;
                    Inventory(s);
                });
                break;
            case PacketType.QuestAccept:
                On<CtsQuestAcceptPacket>(data, p =>
                {
                    if (p.NpcId == NpcId && p.QuestId == QuestId && !st.AcceptedQuests.Contains(QuestId)) st.AcceptedQuests.Add(QuestId);
                    Inventory(s);
                });
                break;
            case PacketType.QuestTurnIn:
                On<CtsQuestTurnInPacket>(data, p =>
                {
                    if (p.NpcId == NpcId && st.AcceptedQuests.Remove(p.QuestId))
                    {
                        ch.Gold += 50;
                        ch.Xp += 60;
                        if (ch.Xp >= ch.Level * 100) { ch.Xp -= ch.Level * 100; ch.Level++; }
                    }
                    Inventory(s);
                });
                break;
            case PacketType.Trade: On<CtsTradePacket>(data, p => OnTrade(s, p)); break;
        }
    }

    private static void On<T>(ReadOnlySpan<byte> data, Action<T> handle) where T : class
    {
        if (Protocol.ReadJson<T>(data) is { } packet) handle(packet);
    }

    private void Login(Session s, CtsLoginPacket p)
    {
        string? account = null, error = "Wrong username or password.";
        if (p.ProtocolVersion != ProtocolVersion) error = "This client is out of date.";
        else if (p.Ticket is { Length: > 0 }) (account, error) = (_accounts.TakeTicket(p.Ticket), "The ticket is not valid. Sign in again.");
        else account = _accounts.CheckHash(p.Username ?? "", p.PasswordHash ?? "");
        if (account == null) { SendJson(s, PacketType.LoginResult, new StcLoginResultPacket { Message = error }); return; }

        // One connection per account: the older one is kicked.
        foreach (var old in _sessions.Values.Where(o => o != s && o.Account == account).ToList())
        {
            SendJson(old, PacketType.Kicked, new StcKickedPacket { Message = "Your account logged in from somewhere else." });
            Leave(old);
            old.Account = null;
            _kicked.Add(old.Conn);
        }
        Leave(s);
        s.Account = account;
        SendJson(s, PacketType.LoginResult, new StcLoginResultPacket { Success = true, Message = $"Welcome, {account}." });
        CharacterList(s);
    }

    private void CharacterList(Session s) =>
        SendJson(s, PacketType.CharacterList, new StcCharacterListPacket
        {
            Characters = _characters.Where(c => c.Account == s.Account).Select(c => c.Summary).ToList(),
        });

    private void CreateCharacter(Session s, CtsCreateCharacterPacket p)
    {
        var name = p.Name.Trim();
        string? problem = name.Length == 0 ? "Choose a name for your character."
            : _characters.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ? $"The name {name} is taken." : null;
        if (problem != null) { SendJson(s, PacketType.SystemMessage, new StcSystemMessagePacket { Text = problem }); return; }
        _characters.Add(new Character
        {
            Id = $"c{_nextCharacter++}", Account = s.Account!, Name = name, Vocation = p.Vocation, Appearance = p.Appearance,
            State = new CharacterFullStateDto { Items = { ["sword"] = 1, ["health_potion"] = 3 } },
        });
        CharacterList(s);
    }

    private void SelectCharacter(Session s, CtsSelectCharacterPacket p)
    {
        var c = _characters.Find(c => c.Id == p.CharacterId && c.Account == s.Account);
        if (c == null) { SendJson(s, PacketType.SystemMessage, new StcSystemMessagePacket { Text = "No such character." }); return; }
        Leave(s);
        s.Character = c;
        s.EntityId = _nextEntity++;
        s.Mover = MoverState.At(_map.Spawn);
        (s.Dash, s.Hp, s.Mana, s.Cooldowns, s.RootEnd, s.Action) = (default, MaxHp, MaxMana, new int[6], 0, 0);
        s.Inputs.Clear();
        s.NewestInput = (uint)ServerTick;
        s.Sent.Clear();
        s.InWorld = true;
        SendJson(s, PacketType.EnterWorld, new StcEnterWorldPacket
        {
            MapName = _map.Name, SpawnX = _map.Spawn.X, SpawnY = _map.Spawn.Y, SpawnZ = _map.Spawn.Z,
            EntityId = s.EntityId, ServerTick = ServerTick, CharacterState = c.State,
        });
        SendJson(s, PacketType.PartyRoster, new StcPartyRosterPacket { Members = [new PartyMemberDto { EntityId = s.EntityId, Name = c.Name }] });
    }

    private void GuildRoster(Session s)
    {
        var guild = _accounts.GuildOf(s.Account!);
        SendJson(s, PacketType.GuildRoster, new StcGuildRosterPacket
        {
            GuildName = guild,
            Members = _accounts.MembersOf(guild).ToDictionary(m => m, m => _sessions.Values.Any(o => o.Account == m)),
        });
    }

    /// <summary>Leaves the world, closing any trade.</summary>
    private void Leave(Session s)
    {
        if (s.Trade != null) CloseTrade(s.Trade);
        s.InWorld = false;
    }

    private static bool Take(CharacterFullStateDto st, string key, int count)
    {
        int have = st.Items.GetValueOrDefault(key);
        if (have < count) return false;
        if (have == count)
        {
            st.Items.Remove(key);
            foreach (var slot in st.Equipped.Where(e => e.Value == key).Select(e => e.Key).ToList()) st.Equipped.Remove(slot);
        }
        else st.Items[key] = have - count;
        return true;
    }

    private void Inventory(Session s) =>
        SendJson(s, PacketType.InventoryUpdate, new StcInventoryUpdatePacket { State = s.Character!.State });

    // ---- trade ----

    private void OnTrade(Session s, CtsTradePacket p)
    {
        var t = s.Trade;
        switch (p.Action)
        {
            case TradeAction.Cancel:
                if (t != null) CloseTrade(t);
                return;
            case TradeAction.Offer:
                if (t == null)
                {
                    var partner = Players.Where(o => o != s && o.Trade == null)
                        .MinBy(o => Vector3.Distance(o.Mover.Position, s.Mover.Position));
                    if (partner == null) { SendJson(s, PacketType.SystemMessage, new StcSystemMessagePacket { Text = "Nobody is here to trade with." }); return; }
                    t = s.Trade = partner.Trade = new Trade(s, partner);
                }
                int side = t.Side(s);
                (t.Items[side], t.Gold[side]) = (p.Items, Math.Max(0, p.Gold));
                // A changed offer takes back both confirmations.
                t.Confirmed[0] = t.Confirmed[1] = false;
                break;
            case TradeAction.Confirm:
                if (t == null) return;
                t.Confirmed[t.Side(s)] = true;
                if (t.Confirmed[0] && t.Confirmed[1]) { Swap(t); return; }
                break;
        }
        for (int i = 0; i < 2; i++) SendTrade(t!, i, open: true);
    }

    private void Swap(Trade t)
    {
        var chars = t.Sides.Select(s => s.Character!).ToArray();
        bool covered = Enumerable.Range(0, 2).All(i => chars[i].Gold >= t.Gold[i]
            && t.Items[i].All(it => it.Count > 0 && chars[i].State.Items.GetValueOrDefault(it.Key) >= it.Count));
        if (covered)
            for (int i = 0; i < 2; i++)
            {
                var (from, to) = (chars[i], chars[1 - i]);
                from.Gold -= t.Gold[i];
                to.Gold += t.Gold[i];
                foreach (var it in t.Items[i])
                    if (Take(from.State, it.Key, it.Count)) to.State.Items[it.Key] = to.State.Items.GetValueOrDefault(it.Key) + it.Count;
            }
        CloseTrade(t);
        foreach (var s in t.Sides)
        {
            if (covered) Inventory(s);
            else SendJson(s, PacketType.SystemMessage, new StcSystemMessagePacket { Text = "The trade failed: an offer is no longer there." });
        }
    }

    private void CloseTrade(Trade t)
    {
        foreach (var s in t.Sides) s.Trade = null;
        for (int i = 0; i < 2; i++) SendTrade(t, i, open: false);
    }

    private void SendTrade(Trade t, int i, bool open) =>
        SendJson(t.Sides[i], PacketType.TradeState, new StcTradeStatePacket
        {
            Open = open, PartnerName = t.Sides[1 - i].Character!.Name,
            MyItems = t.Items[i], MyGold = t.Gold[i], MyConfirmed = t.Confirmed[i],
            TheirItems = t.Items[1 - i], TheirGold = t.Gold[1 - i], TheirConfirmed = t.Confirmed[1 - i],
        });

    // ---- sending ----

    private void SendJson<T>(Session s, PacketType type, T payload)
    {
        Protocol.WriteJson(_w, type, payload);
        Send(s, Channel.ReliableOrdered);
    }

    private void Send(Session s, Channel channel) => _net.Send(s.Conn, _w.Buffer.AsSpan(0, _w.Length), channel);
}
