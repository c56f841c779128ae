/*
 * Runs the client side of a networked game session: it sends login, character and gameplay
 * requests as JSON over a reliable channel, routes incoming packets to events and state, and
 * predicts the local player's movement tick by tick once in the world. Update polls the transport,
 * advances a fractional server-tick estimate and runs fixed ticks from an accumulator; each tick
 * stores its input and predicted result in a ring of frames and resends recent inputs unreliably.
 * Each snapshot trims the interpolation buffer, steers the tick rate toward a target input lead or
 * resyncs, and reconciles the prediction against the server's owner state, replaying stored inputs
 * when they disagree. Corrections are hidden by a decaying render offset, while other entities and
 * projectiles are interpolated between buffered snapshots a few ticks behind the estimate. Enter
 * must run before prediction starts, since it loads map and collision and resets all prediction
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Cross_platform.Shared;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.Abilities;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.Movement;
using Cross_platform.Sim.World;

namespace Cross_platform.Net.Client;

public sealed class GameClient : IDisposable
{
    /// <summary>
    /// Frames are indexed by tick modulo this size, so a slot holds a given tick only until the
    /// tick 128 later overwrites it; each Frame stores its own Tick so stale slots can be told
    /// apart.
    /// </summary>
    public const int RingSize = 128;
    /// <summary>
    /// Remote entities are drawn this many ticks behind the server estimate; ten times this value,
    /// 30 ticks, is also how far back OnSnapshot keeps snapshots.
    /// </summary>
    public const double InterpDelayTicks = 3;

    public ClientPhase Phase { get; private set; } = ClientPhase.Connecting;
    public string? KickMessage { get; private set; }   // set when the server kicked us
    public string MapName { get; private set; } = "";
    public MapRegistry.LoadedMap? Map { get; private set; }
    public CollisionWorld? Collision { get; private set; }

    public uint LocalId { get; private set; }
    public int ClientTick { get; private set; }
    /// <summary>
    /// Fraction of a tick already banked toward the next one, used to blend the previous and
    /// predicted states; clamped because the accumulator can hold more than a tick when Update's
    /// per-call guard stops the loop.
    /// </summary>
    public float Alpha => (float)Math.Clamp(_accumulator / Tick.Seconds, 0.0, 1.0);

    public MoverState Predicted => _predicted;
    public DashState PredictedDash => _predDash;
    public OwnerState? Owner => Latest?.Owner;
    /// <summary>
    /// The owner's kit when it is present and exactly six long, otherwise the default player kit;
    /// input cast slots index into this array.
    /// </summary>
    public ushort[] LocalKit => Latest?.Owner is { Abilities: { Length: 6 } k } ? k : AbilityDefs.PlayerKit;
    public int Corrections { get; private set; }
    public float LastCorrectionDistance { get; private set; }

    /// <summary>Authoritative long-lived state, refreshed when the server announces
    /// a change and once on enter. Vitals, level and gold live in Latest.</summary>
    public CharacterFullStateDto? Character { get; private set; }
    public event Action<CharacterFullStateDto>? InventoryChanged;
    public event Action<StcLootSpawnedPacket>? LootSpawned;
    public event Action<int>? LootRemoved;
    public event Action<StcShopOpenPacket>? ShopOpened;
    public event Action<StcGuildRosterPacket>? GuildRosterReceived;
    public event Action<StcTopResultPacket>? TopResultReceived;
    public event Action<StcNpcDialogPacket>? NpcDialogOpened;
    public event Action<StcInvitePacket>? InviteReceived;
    public event Action<StcTradeStatePacket>? TradeChanged;
    public StcTradeStatePacket? Trade { get; private set; }

    /// <summary>Restore a saved screen without waiting or contradicting the server. A tampered
    /// client only changes its own copy; confirm/cancel still run server-side.</summary>
    public void PreviewTrade(StcTradeStatePacket state)
    {
        // Only an open trade is kept as current; a closed state clears it but still reaches
        // listeners, the same handling as the TradeState packet.
        Trade = state.Open ? state : null;
        TradeChanged?.Invoke(state);
    }

    /// <summary>
    /// A null item list is sent as an empty list rather than left out.
    /// </summary>
    public void SendTrade(TradeAction action,
        IEnumerable<(string key, int count)>? items = null, int gold = 0) =>
        SendJson(PacketType.Trade, new CtsTradePacket
        {
            Action = action, Gold = gold,
            Items = items?.Select(i => new TradeItemDto { Key = i.key, Count = i.count }).ToList() ?? [],
        });

    public Snapshot? Latest { get; private set; }
    public int InputLead { get; private set; }
    public int RoundTripMs { get; private set; }

    public event Action<StcLoginResultPacket>? LoginResult;
    public event Action<List<CharacterSummaryDto>>? CharacterList;
    public event Action<StcEnterWorldPacket>? EnteredWorld;
    public event Action<string>? SystemMessage;
    public event Action<string, string>? ChatMessage;
    public event Action<IReadOnlyList<SimEvent>>? SimEvents;
    public event Action<string>? Disconnected;

    private readonly IClientTransport _transport;
    private readonly ByteWriter _writer = new(512);
    private readonly List<SimEvent> _events = [];
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    private double _lastPing;
    public MoverTuning Tuning { get; } = MoverTuning.Default;
    private double _rateScale = 1.0;

    public GameClient(IClientTransport transport)
    {
        _transport = transport;
        // Connected only moves the phase out of Connecting, so a repeated connect cannot pull a
        // client already past login back to the login phase.
        _transport.Connected += () => { if (Phase == ClientPhase.Connecting) Phase = ClientPhase.Login; };
        // Any disconnect forces the Disconnected phase whatever the current one is, then passes
        // the reason on.
        _transport.Disconnected += reason => { Phase = ClientPhase.Disconnected; Disconnected?.Invoke(reason); };
        // The channel argument is ignored; every packet is routed by its type in OnReceived.
        _transport.Received += (_, data) => OnReceived(data);
    }

    /// <summary>
    /// The password is hashed on the client; only the hash goes into the login packet.
    /// </summary>
    public void Login(string user, string password) =>
        LoginWithHash(user, HashPassword(password));

    public void LoginWithTicket(string ticket) =>
        SendJson(PacketType.Login,
            new CtsLoginPacket { Ticket = ticket, ProtocolVersion = 9 });

    /// <summary>
    /// Without an explicit version the same protocol version as ticket login is sent.
    /// </summary>
    public void LoginWithHash(string user, string passwordHash, int? protocolVersion = null) =>
        SendJson(PacketType.Login,
            new CtsLoginPacket { Username = user, PasswordHash = passwordHash, ProtocolVersion = protocolVersion ?? 9 });

    public static string HashPassword(string password) =>
        AccountRules.ClientHash(password);

    public void CreateCharacter(string name, VocationId vocation = VocationId.Mage, byte appearance = 0) =>
        SendJson(PacketType.CreateCharacter,
            new CtsCreateCharacterPacket { Name = name, Vocation = vocation, Appearance = appearance });

    public void SelectCharacter(string characterId)
    {
        // The phase moves to Entering before the request goes out and becomes InWorld only when
        // the EnterWorld packet arrives and Enter runs.
        Phase = ClientPhase.Entering;
        SendJson(PacketType.SelectCharacter, new CtsSelectCharacterPacket { CharacterId = characterId });
    }

    public void Chat(string text) => SendJson(PacketType.Chat, new CtsChatMessagePacket { Text = text });
    public void EquipItem(string itemKey) => SendJson(PacketType.EquipItem, new CtsEquipItemPacket { ItemKey = itemKey });
    public void UnequipItem(EquipmentSlot slot) => SendJson(PacketType.UnequipItem, new CtsUnequipItemPacket { Slot = slot });
    public void UseItem(string itemKey) => SendJson(PacketType.UseItem, new CtsUseItemPacket { ItemKey = itemKey });
    public void DropItem(string itemKey, int count = 1) => SendJson(PacketType.DropItem, new CtsDropItemPacket { ItemKey = itemKey, Count = count });
    public void PickupLoot(int dropId) => SendJson(PacketType.PickupLoot, new CtsPickupLootPacket { DropId = dropId });
    public void InteractNpc(uint npcId) => SendJson(PacketType.InteractNpc, new CtsInteractNpcPacket { NpcId = (int)npcId });
    public void ShopBuy(string shopId, string itemKey, int count = 1) =>
        SendJson(PacketType.ShopBuy, new CtsShopBuyPacket { ShopId = shopId, ItemKey = itemKey, Count = count });
    public void ShopSell(string shopId, string itemKey, int count = 1) =>
        SendJson(PacketType.ShopSell, new CtsShopSellPacket { ShopId = shopId, ItemKey = itemKey, Count = count });
    public void RequestGuildRoster() => SendJson(PacketType.GuildRosterRequest, new CtsGuildRosterRequestPacket());
    public void RequestTop() => SendJson(PacketType.TopRequest, new CtsTopRequestPacket());
    public void AcceptQuest(uint npcId, string questId) =>
        SendJson(PacketType.QuestAccept, new CtsQuestAcceptPacket { NpcId = (int)npcId, QuestId = questId });
    public void TurnInQuest(uint npcId, string questId) =>
        SendJson(PacketType.QuestTurnIn, new CtsQuestTurnInPacket { NpcId = (int)npcId, QuestId = questId });
    public void OpenShop(uint npcId) => SendJson(PacketType.OpenShop, new CtsOpenShopPacket { NpcId = (int)npcId });

    private void SendJson<T>(PacketType type, T payload)
    {
        // The single writer is reused for every outgoing packet, so its buffer is sent at once,
        // before another write can overwrite it.
        var buf = Protocol.WriteJson(_writer, type, payload);
        // Requests go reliable and ordered; only pings and input batches use the unreliable
        // channel.
        _transport.Send(buf.Buffer.AsSpan(0, buf.Length), Channel.ReliableOrdered);
    }

    private void OnReceived(ReadOnlySpan<byte> data)
    {
        // Packets are dispatched on their type; types with no case are ignored, and a payload that
        // reads as null is skipped.
        switch (Protocol.Peek(data))
        {
            case PacketType.LoginResult:
                if (Protocol.ReadJson<StcLoginResultPacket>(data) is { } lr)
                {
                    // A failed login leaves the phase unchanged so the caller can retry; listeners
                    // see the result either way.
                    if (lr.Success) Phase = ClientPhase.CharacterSelect;
                    LoginResult?.Invoke(lr);
                }
                break;
            case PacketType.CharacterList:
                if (Protocol.ReadJson<StcCharacterListPacket>(data) is { } list)
                    CharacterList?.Invoke(list.Characters);
                break;
            case PacketType.EnterWorld:
                if (Protocol.ReadJson<StcEnterWorldPacket>(data) is { } ew) Enter(ew);
                break;
            case PacketType.SystemMessage:
                if (Protocol.ReadJson<StcSystemMessagePacket>(data) is { } sys) SystemMessage?.Invoke(sys.Text);
                break;
            case PacketType.ChatMessage:
                if (Protocol.ReadJson<StcChatMessagePacket>(data) is { } chat) ChatMessage?.Invoke(chat.SenderName, chat.Text);
                break;
            case PacketType.InventoryUpdate:
                // The property pattern skips updates whose State is null, so Character is never
                // replaced with nothing.
                if (Protocol.ReadJson<StcInventoryUpdatePacket>(data) is { State: { } } inv)
                {
                    Character = inv.State;
                    InventoryChanged?.Invoke(inv.State);
                }
                break;
            case PacketType.LootSpawned:
                if (Protocol.ReadJson<StcLootSpawnedPacket>(data) is { } ls) LootSpawned?.Invoke(ls);
                break;
            case PacketType.LootRemoved:
                if (Protocol.ReadJson<StcLootRemovedPacket>(data) is { } lrm) LootRemoved?.Invoke(lrm.DropId);
                break;
            case PacketType.ShopOpen:
                if (Protocol.ReadJson<StcShopOpenPacket>(data) is { } so) ShopOpened?.Invoke(so);
                break;
            case PacketType.GuildRoster:
                if (Protocol.ReadJson<StcGuildRosterPacket>(data) is { } gr) GuildRosterReceived?.Invoke(gr);
                break;
            case PacketType.TradeState:
                if (Protocol.ReadJson<StcTradeStatePacket>(data) is { } ts)
                {
                    Trade = ts.Open ? ts : null;
                    TradeChanged?.Invoke(ts);
                }
                break;

            case PacketType.PartyRoster:
                if (Protocol.ReadJson<StcPartyRosterPacket>(data) is { } pr) PartyRoster = pr.Members;
                break;
            case PacketType.Invite:
                if (Protocol.ReadJson<StcInvitePacket>(data) is { } invite) InviteReceived?.Invoke(invite);
                break;
            case PacketType.NpcDialog:
                if (Protocol.ReadJson<StcNpcDialogPacket>(data) is { } nd) NpcDialogOpened?.Invoke(nd);
                break;
            case PacketType.TopResult:
                if (Protocol.ReadJson<StcTopResultPacket>(data) is { } topr)
                    TopResultReceived?.Invoke(topr);
                break;
            case PacketType.Snapshot:
                // Snapshots are ignored outside InWorld, so none can touch prediction state before
                // Enter has reset it; the entity info cache passed here is cleared on each Enter.
                if (Phase == ClientPhase.InWorld) OnSnapshot(Protocol.ReadSnapshot(data, _entityInfo));
                break;
            case PacketType.Events:
                // The same list instance goes to ReadEvents and to every handler for each batch,
                // so a handler should copy anything it keeps past the call.
                Protocol.ReadEvents(data, _events);
                SimEvents?.Invoke(_events);
                break;
            case PacketType.Kicked:
                // A kick only records the message; the phase change comes from the transport's
                // Disconnected event.
                KickMessage = Protocol.ReadJson<StcKickedPacket>(data)?.Message
                    ?? "You were disconnected by the server.";
                break;
            case PacketType.Pong:
                // Read against the same stopwatch that stamps pings in Update: a time of 12.30 s
                // read back at 12.38 s gives 80 ms.
                double t0 = Protocol.ReadPong(data).T;
                RoundTripMs = (int)((_clock.Elapsed.TotalSeconds - t0) * 1000.0);
                break;
        }
    }

    private void Enter(StcEnterWorldPacket pkt)
    {
        // Map and collision are rebuilt only when the map name changes, so re-entering the same
        // map keeps the loaded data.
        if (Map == null || MapName != pkt.MapName)
        {
            Map = MapRegistry.Load(pkt.MapName, null);
            Collision = Map.CreateCollision();
            MapName = pkt.MapName;
        }
        LocalId = pkt.EntityId;
        Character = pkt.CharacterState;
        // Both states start at the spawn, so interpolating between them shows no motion on the
        // first frame.
        _predicted = _previous = MoverState.At(new Vector3(pkt.SpawnX, pkt.SpawnY, pkt.SpawnZ));
        _predDash = default;
        // Move-cast reservations, the owner flag, buffered snapshots and the entity cache from an
        // earlier session are dropped so nothing reconciles against a stale world.
        Array.Fill(_moveCastLockUntil, int.MinValue);
        _haveOwner = false;
        _buffer.Clear();
        _entityInfo.Clear();
        Latest = null;
        // The estimate starts at the entry tick while the client runs ahead by LeadTicks, so its
        // first inputs are stamped for ticks the server has not reached.
        _serverTime = pkt.ServerTick;
        ClientTick = pkt.ServerTick + LeadTicks();
        _accumulator = 0;
        // Clearing the ring zeroes each Frame's Tick, so old slots stop matching the ticks that
        // follow.
        Array.Clear(_ring);
        Phase = ClientPhase.InWorld;
        EnteredWorld?.Invoke(pkt);
    }

    /// <summary>Input lead, in ticks, that keeps commands arriving comfortably
    /// before the server reaches them: the larger of the two RTT measurements
    /// converted to ticks, plus a fixed slack of TargetLead.</summary>
    public const int TargetLead = 2;
    /// <summary>
    /// Takes the larger of the ping-measured and transport round trips, in ticks, rounded up: a
    /// round trip worth 2.5 ticks becomes 3, giving a lead of 5; at zero round trip the lead is
    /// just TargetLead.
    /// </summary>
    private int LeadTicks() =>
        TargetLead + (int)Math.Ceiling(Math.Max(RoundTripMs, _transport.RoundTripMs) / 1000.0 * Tick.Rate);

    private void OnSnapshot(Snapshot s)
    {
        // Older or duplicate snapshots are dropped, so Latest and the buffer only advance in
        // server tick.
        if (Latest != null && s.ServerTick <= Latest.ServerTick) return;
        Latest = s;
        _buffer.Add(s);
        // Keeps only snapshots within 30 ticks of the newest; with ticks 100 to 140 buffered and
        // 141 arriving, everything below 111 is removed.
        while (_buffer.Count > 0 && _buffer[0].ServerTick < s.ServerTick - (int)(InterpDelayTicks * 10))
            _buffer.RemoveAt(0);

        // The estimate snaps to the snapshot tick on a large error and otherwise
        // eases toward it.
        double error = s.ServerTick - _serverTime;
        // An error of 10 ticks snaps straight to the snapshot tick; an error of 4 moves the
        // estimate 0.4 ticks toward it, and later snapshots close the rest.
        _serverTime = Math.Abs(error) > 6 ? s.ServerTick : _serverTime + error * 0.1;
        InputLead = s.InputLead;

        // After a resync, steering waits until snapshots reach the hold tick, so a lead report
        // from before the jump cannot trigger another resync at once.
        if (s.ServerTick >= _resyncHoldUntil)
        {
            // Steer our tick rate so inputs reach the server TargetLead ticks early;
            // resync outright when the lead is far off.
            if (Math.Abs(InputLead - TargetLead) > 4) { Resync(s); return; }
            // With InputLead 0 the gap is 2 and the rate 1.08, so the client runs faster and
            // builds lead; InputLead 5 gives -0.12, clamped to a rate of 0.90; a lead of 7 or -3
            // is 5 off and resyncs instead.
            double gap = TargetLead - InputLead;
            _rateScale = 1 + Math.Clamp(gap * 0.04, -0.10, 0.10);
        }
        // Reconciliation and root sync are skipped when a resync returns early above, since Resync
        // already rebases the prediction on the owner state.
        if (s.Owner is { } owner)
            Reconcile(s.ServerTick, owner);
        SyncRootFromServer(s);
    }

    /// <summary>How often we had to hard-resync.</summary>
    public int Resyncs { get; private set; }

    /// <summary>Jump the estimate and reset the clock. Holds off steering briefly so
    /// we do not immediately oscillate again.</summary>
    private void Resync(Snapshot s)
    {
        Resyncs++;
        // Restarting at the server tick plus lead drops the drifted tick count, and clearing the
        // ring means earlier frames cannot match later snapshots.
        ClientTick = s.ServerTick + LeadTicks();
        // The hold tick is compared against snapshot server ticks in OnSnapshot.
        _resyncHoldUntil = ClientTick + 1;
        _rateScale = 1.0;
        _accumulator = 0;
        Array.Clear(_ring);
        if (s.Owner is { } owner)
        {
            // Same discipline as Reconcile: render error bounded, state rebased on the server.
            _errorOffset += _predicted.Position - owner.Mover.Position;
            ClampOffset();
            _predicted = _previous = owner.Mover;
            _predDash = owner.Dash;
            _haveOwner = true;
        }
    }

    private void Reconcile(int serverTick, OwnerState owner)
    {
        // The first owner state after entering is taken as is, since there is no prediction to
        // compare yet.
        if (!_haveOwner) { _haveOwner = true; _predicted = _previous = owner.Mover; _predDash = owner.Dash; return; }
        // While the local entity is dead, the server state is copied outright and the offset
        // dropped, so a death or respawn is not smoothed.
        if (FindLocal(Latest) is { Dead: true })
        {
            _predicted = _previous = owner.Mover;
            _predDash = default;
            _errorOffset = Vector3.Zero;
            return;
        }
        // The slot is found by modulo and then checked against its stored Tick, since a frame from
        // 128 ticks earlier shares the index.
        ref var f = ref _ring[serverTick % RingSize];
        if (f.Tick != serverTick || serverTick >= ClientTick)
        {
            // We had no prediction for that tick at all. Usually that is because
            // we are *behind* the server and have not run it yet, not because we
            // got it wrong. Slew the offset instead of re-simulating.
            _errorOffset += _predicted.Position - owner.Mover.Position;
            _predicted = _previous = owner.Mover;
            _predDash = owner.Dash;
            ClampOffset();
            return;
        }
        // Compare the full motion state, not just the position.
        if (f.After.NearlyEquals(in owner.Mover) && f.DashAfter.Kind == owner.Dash.Kind) return;

        // Pop. Re-simulate forward from the server's base through everything we
        // still have inputs for, moving the result into the offset.
        Corrections++;
        // The position being drawn before the rebuild, used to carry the visible jump into the
        // offset.
        var shown = _predicted.Position;
        // Writing the server state into the frame makes a later snapshot for the same tick compare
        // equal instead of correcting again.
        f.After = owner.Mover;
        f.DashAfter = owner.Dash;
        var s = owner.Mover;
        var dash = owner.Dash;
        // Replays from the tick after the server's up to the last tick already run, with the flags
        // stored in each frame; for server tick 100 and ClientTick 105 that is ticks 101 to 104,
        // and it stops at the first slot not holding its tick.
        for (int t = serverTick + 1; t < ClientTick; t++)
        {
            ref var fr = ref _ring[t % RingSize];
            if (fr.Tick != t) break;
            PredictTick(ref s, ref dash, fr.Cmd, t, fr.Rooted, fr.Blink, fr.DashAbility, owner);
            fr.After = s;
            fr.DashAfter = dash;
            // _previous becomes the state entering tick ClientTick - 1, which is what RunTick
            // would have left for render interpolation.
            if (t == ClientTick - 2) _previous = s;
        }
        _predicted = s;
        _predDash = dash;
        // Measured after the rebuild, once _predicted holds the re-simulated state.
        LastCorrectionDistance = Vector3.Distance(shown, _predicted.Position);

        // Adding old minus new keeps the rendered position unchanged at the moment of correction;
        // Update then decays the offset.
        _errorOffset += shown - _predicted.Position;
        ClampOffset();
    }

    private void ClampOffset()
    {
        // An offset longer than 3 units (squared length over 9) is dropped rather than drained, so
        // large corrections snap instead of sliding across the world.
        if (_errorOffset.LengthSquared() > 9f) _errorOffset = Vector3.Zero;
    }

    private void SyncRootFromServer(Snapshot s)
    {
        // Take the root window from the snapshot while the server is casting a
        // non-attack ability; otherwise cut a predicted window short at the server tick.
        if (FindLocal(s) is not { } self) return;
        var def = AbilityDefs.Get(self.ActionAbility);
        // For example, a cast started at tick 200 with a cast point of 6 roots ticks 200 to 205;
        // if a later snapshot at tick 203 shows no such cast, the window ends at 203.
        if (self.ActionPhase == ActionPhase.Cast && def is { IsAttack: false })
        {
            _rootStart = self.ActionStartTick;
            _rootEnd = self.ActionStartTick + def.CastPointTicks;
        }
        else if (s.ServerTick >= _rootStart && s.ServerTick < _rootEnd)
            _rootEnd = s.ServerTick;
    }

    public SnapshotEntity? FindLocal(Snapshot s)
    {
        // Linear scan; null when the local entity is not in the snapshot, which callers treat as
        // having no self data.
        foreach (var e in s.Entities)
            if (e.Id == LocalId) return e;
        return null;
    }

    public void Update(double dtSeconds, Func<int, InputCmd> buildInput)
    {
        // Polling comes first, so packets arriving this frame are handled before ticks run;
        // outside the world, polling is all Update does.
        _transport.Poll();
        if (Phase != ClientPhase.InWorld || Collision == null) return;
        // Wall time advances the estimate between snapshots, and OnSnapshot corrects it.
        _serverTime += dtSeconds * Tick.Rate;
        // Exponential decay with an 80 ms time constant: about 37% of the offset is left after 80
        // ms and about 5% after 240 ms.
        _errorOffset *= (float)Math.Exp(-dtSeconds / 0.08);
        // Pings go out at most every half second on the unreliable channel, stamped with the
        // stopwatch time that the Pong case subtracts.
        if (_clock.Elapsed.TotalSeconds - _lastPing > 0.5)
        {
            _lastPing = _clock.Elapsed.TotalSeconds;
            var ping = Protocol.WritePing(_writer, _lastPing);
            _transport.Send(ping.Buffer.AsSpan(0, ping.Length), Channel.Unreliable);
        }
        if (NetLog && _clock.Elapsed.TotalSeconds - _lastNetLog > 1.0)
        {
            _lastNetLog = _clock.Elapsed.TotalSeconds;
            Console.WriteLine($"[net] clientTick={ClientTick} serverTick={Latest?.ServerTick} est={_serverTime:F1} lead={InputLead} "
                + $"rate={_rateScale:F3} rtt={RoundTripMs} corr={Corrections} resync={Resyncs} dt={dtSeconds * 1000.0:F1}ms");
        }

        // The rate scale set in OnSnapshot stretches or shrinks wall time, so the client runs
        // slightly more or fewer ticks per second to steer its input lead.
        _accumulator += dtSeconds * _rateScale;
        int guard = 0;
        // At most eight ticks run per call, and leftover time over four ticks is then dropped: 10
        // ticks' worth runs 8 and keeps 2, while 14 runs 8 and discards the remaining 6.
        while (_accumulator >= Tick.Seconds && guard++ < 8)
        {
            _accumulator -= Tick.Seconds;
            // The builder receives the tick its input will be stamped with.
            RunTick(buildInput(ClientTick));
        }
        if (_accumulator > Tick.Seconds * 4) _accumulator = 0;
    }

    private void RunTick(InputCmd cmd)
    {
        int tick = ClientTick;
        cmd.Tick = (uint)tick;
        bool dead = Latest != null && FindLocal(Latest) is { Dead: true };
        var owner = Latest?.Owner;
        // PredictCast runs first so a cast starting this tick already roots movement in this tick.
        PredictCast(tick, cmd);
        bool rooted = tick >= _rootStart && tick < _rootEnd;
        // WillMoveCast reserves a slot only when the effect matches, so checking blink and then
        // dash reserves at most the one that applies.
        bool blink = !dead && WillMoveCast(tick, cmd, AbilityEffect.Blink);
        ushort dashAbility = !dead && WillMoveCast(tick, cmd, AbilityEffect.Dash, AbilityEffect.Projectile)
            ? LocalKit[cmd.CastSlot] : (ushort)0;

        // previous = state *entering* this tick, for render interpolation
        _previous = _predicted;
        // A dead player does not move locally, but the frame is still stored and the inputs still
        // sent.
        if (!dead)
            PredictTick(ref _predicted, ref _predDash, cmd, tick, rooted, blink, dashAbility, owner);

        if (blink) _previous = _predicted;   // render has no trail across a teleport
        // The frame keeps this tick's root, blink and dash decisions so a replay in Reconcile
        // repeats them instead of re-checking cooldowns and locks.
        _ring[tick % RingSize] = new Frame
        {
            Tick = tick, Cmd = cmd, After = _predicted, DashAfter = _predDash,
            Rooted = rooted, Blink = blink, DashAbility = dashAbility,
        };

        // Send everything we can still lose.
        _sendList.Clear();
        // Sends the inputs of the last InputRedundancy ticks each time, so one lost unreliable
        // packet does not lose an input; the lower bound stays at tick 0 at most.
        for (int t = Math.Max(tick - Protocol.InputRedundancy + 1, 0); t <= tick; t++)
            if (_ring[t % RingSize].Tick == t) _sendList.Add(_ring[t % RingSize].Cmd);
        var buf = Protocol.WriteInputs(_writer, _sendList);
        _transport.Send(buf.Buffer.AsSpan(0, buf.Length), Channel.Unreliable);

        // ClientTick advances only after the frame is stored and sent, so Reconcile's replay bound
        // always covers recorded ticks.
        ClientTick = tick + 1;
    }

    private void PredictTick(ref MoverState s, ref DashState dash, InputCmd cmd, int tick,
        bool castRooted, bool blink, ushort dashAbility, OwnerState? owner)
    {
        // A blink moves the body to a landing found within the ability's range and leaves it
        // grounded and still; with no landing found, the position is kept.
        if (blink)
        {
            var blinkDef = AbilityDefs.Get(LocalKit[cmd.CastSlot]);
            var aim = SimWorld.ClampPointAim(Collision!, s.Position, cmd.AimPoint, blinkDef.Range);
            if (SimWorld.FindBlinkLanding(Collision!, Tuning, s.Position, aim, out var landing))
            {
                s.Position = landing;
                s.Velocity = Vector3.Zero;
                s.Grounded = true;
            }
        }
        // A new dash starts only when none is active, and only if Begin accepts it; otherwise the
        // dash state is untouched.
        if (dashAbility != 0 && !dash.Active)
        {
            var def = AbilityDefs.Get(dashAbility);
            if (def != null && Displacement.Begin(def, s.Position, cmd.AimPoint, cmd.Move,
                LocalYaw(), tick, Collision!, Tuning, out var started))
                dash = started;
        }

        bool rooted = castRooted;
        float speedScale = 1.0f;
        // Without owner state, movement uses full speed and only the cast root; statuses apply
        // only when both arrays have the expected slot count.
        if (owner is { } ow)
        {
            speedScale = ow.BaseSpeedScale;
            if (ow.StatusUntil is { Length: Protocol.StatusSlots } su && ow.StatusValue is { Length: Protocol.StatusSlots } sv)
            {
                rooted |= Statuses.Immobile(su, tick);
                speedScale *= Statuses.SpeedFactor(su, sv, tick);
            }
        }
        // Read before stepping because StepMotion can end the dash or change its state.
        bool wasDashing = dash.Active;
        bool stopOnHostile = dash.StopOnHostile;
        Displacement.StepMotion(ref s, ref dash, cmd.Move, cmd.Has(InputButtons.Special), rooted,
            speedScale, tick, Tuning, Collision!);
        // A dash told to stop on contact stops when it touches a hostile.
        if (wasDashing && dash.Active && stopOnHostile && HostileInContact(s.Position))
            Displacement.End(ref s, ref dash);

        // Bodies push apart, except while dashing.
        if (!dash.Active)
            PushOutOfBodies(ref s);
    }

    /// <summary>Separates the predicted body from nearby living units, weighted by
    /// kind and velocity. Players are never pushed inside safe zones.</summary>
    private void PushOutOfBodies(ref MoverState s)
    {
        if (Latest == null || Map == null || Collision == null) return;
        if (FindLocal(Latest) is not { } self) return;
        float radius = Cross_platform.Sim.Content.Archetypes.BodyRadius(self.Archetype);
        float weight = UnitCollision.WeightOf(self.Kind, s.Velocity);
        bool inSafe = Map.Zones.IsIn(s.Position, ZoneKind.Safe);
        foreach (var other in Latest.Entities)
        {
            bool exempt = other.Id == LocalId || other.Dead
                || other.Kind is not (EntityKind.Player or EntityKind.Summon or EntityKind.Npc or EntityKind.Monster);
            // Safe zones exist to be crowded into; nobody gets ejected from one.
            if (!exempt && other.Kind == EntityKind.Player
                && (inSafe || Map.Zones.IsIn(other.Position, ZoneKind.Safe))) exempt = true;
            if (exempt) continue;
            // Only this body's share of the separation is applied, and only when the moved
            // position is free of level geometry with a 0.02 margin; otherwise that push is
            // skipped.
            if (UnitCollision.Separate(
                    s.Position, radius, weight, LocalId,
                    other.Position, Cross_platform.Sim.Content.Archetypes.BodyRadius(other.Archetype),
                    UnitCollision.WeightOf(other.Kind, other.Velocity), other.Id,
                    out var mine, out _))
            {
                var next = s.Position + mine;
                if (KinematicMover.IsFree(next, Tuning, Collision, 0.02f))
                    s.Position = next;
            }
        }
    }

    /// <summary>
    /// Dash direction falls back to yaw 0 when the local entity is not in the latest snapshot.
    /// </summary>
    private float LocalYaw() =>
        Latest != null && FindLocal(Latest) is { } e ? e.Yaw : 0f;

    private bool HostileInContact(Vector3 at)
    {
        if (Latest == null || Map == null || FindLocal(Latest) is not { } self) return false;
        foreach (var e in Latest.Entities)
        {
            // Skips self, the dead and anything Hostility does not rate hostile, judged from the
            // tested position rather than the current one.
            if (e.Id == LocalId || e.Dead
                || !Cross_platform.Sim.Combat.Hostility.Evaluate(
                    self.Faction, self.PartyId, (self.Flags & EntityFlags.PvpFlag) != 0, at,
                    e.Faction, e.PartyId, (e.Flags & EntityFlags.PvpFlag) != 0, e.Position, Map.Zones)) continue;
            // Contact means the bodies overlap vertically and their centres are at most 1.1 units
            // apart horizontally.
            if (SimWorld.BodiesOverlapVertically(at, e.Position)
                && SimWorld.HorizontalDistance(at, e.Position) <= 1.1f)
                return true;
        }
        return false;
    }

    private bool Immobilized(int tick)
    {
        // Reads only the latest owner status timers; without them the player counts as not
        // immobile.
        if (Latest?.Owner is { } o && o.StatusUntil is { Length: Protocol.StatusSlots } su)
            return Statuses.Immobile(su, tick);
        return false;
    }

    private bool Stunned(int tick)
    {
        if (Latest?.Owner is { } o && o.StatusUntil is { Length: Protocol.StatusSlots } su)
            return Statuses.Stunned(su, tick);
        return false;
    }

    private void PredictCast(int tick, InputCmd cmd)
    {
        // Slots 6 and above are outside the kit and never predict a cast.
        if (cmd.CastSlot >= 6 || Latest?.Owner is not { } owner) return;
        var def = AbilityDefs.Get(LocalKit[cmd.CastSlot]);
        // Attacks and instant abilities do not root; only non-attack abilities with a cast point
        // open a root window.
        if (def == null || def.IsAttack || def.CastPointTicks == 0) return;
        // The cooldown check applies only when the owner sent a ready tick for the slot.
        if (owner.CooldownReadyTick.Length > cmd.CastSlot && tick < owner.CooldownReadyTick[cmd.CastSlot]) return;
        if (_predDash.Active || Stunned(tick)) return;
        _rootStart = tick;
        _rootEnd = tick + def.CastPointTicks;
    }

    private bool WillMoveCast(int tick, InputCmd cmd, AbilityEffect effect, AbilityEffect alt = AbilityEffect.None)
    {
        if (cmd.CastSlot >= 6 || Latest?.Owner is not { } owner) return false;
        var def = AbilityDefs.Get(LocalKit[cmd.CastSlot]);
        // Only instant abilities whose effect matches the requested one, or the alternative when
        // it is not None, qualify.
        if (def == null || def.CastPointTicks != 0 || (def.Effect != effect
            && (alt == AbilityEffect.None || def.Effect != alt))) return false;
        if (owner.CooldownReadyTick.Length > cmd.CastSlot && tick < owner.CooldownReadyTick[cmd.CastSlot]) return false;
        // Locally predictable constraints only; the rest is server-corrected.
        if (tick < _moveCastLockUntil[cmd.CastSlot]) return false;
        if (_predDash.Active || Immobilized(tick)) return false;
        if (FindLocal(Latest) is { } self && self.Mana < def.ManaCost) return false;
        // Match the server's per-cast cooldown reservation.
        _moveCastLockUntil[cmd.CastSlot] = tick + def.CooldownTicks;
        return true;
    }

    private static int[] CreateLocks()
    {
        // int.MinValue means no reservation, so any tick passes the lock check.
        var locks = new int[6];
        Array.Fill(locks, int.MinValue);
        return locks;
    }

    /// <summary>The render position: physics position plus the offset that is
    /// draining away separately. No popping, no smoothing of the sim itself.</summary>
    public Vector3 LocalRenderPosition => Vector3.Lerp(_previous.Position, _predicted.Position, Alpha) + _errorOffset;
    /// <summary>
    /// Interpolation target three ticks behind the estimate: at an estimate of 120.4, remote
    /// entities are drawn at 117.4.
    /// </summary>
    public double RenderServerTime => _serverTime - InterpDelayTicks;

    /// <summary>The estimated current server tick (fractional).</summary>
    public double ServerTimeEstimate => _serverTime;

    public bool TryInterpolate(uint id, out SnapshotEntity result)
    {
        result = default;
        var target = RenderServerTime;
        Snapshot? a = null, b = null;
        foreach (var s in _buffer)
        {
            // a ends as the last snapshot at or before the target and b as the first after it; the
            // buffer is in ascending order because OnSnapshot rejects older ticks.
            if (s.ServerTick <= target) a = s;
            else { b = s; break; }
        }
        if (a == null && b == null) return false;

        bool haveA = TryFind(a, id, out var ea);
        bool haveB = TryFind(b, id, out var eb);
        if (haveA && haveB)
        {
            // For target 117.4 with a at 117 and b at 119, t = 0.4 / 2 = 0.2; Max keeps the
            // divisor at least 1.
            float t = (float)((target - a!.ServerTick) / Math.Max(1, b!.ServerTick - a.ServerTick));
            // Fields other than position, yaw and hp come from the newer snapshot unblended.
            result = eb;
            result.Position = Vector3.Lerp(ea.Position, eb.Position, t);
            result.Yaw = LerpAngle(ea.Yaw, eb.Yaw, t);
            result.Hp = ea.Hp + (eb.Hp - ea.Hp) * t;
            // A move of more than 4 units between the two snapshots is shown as a jump to
            // whichever end t is nearer.
            if (Vector3.DistanceSquared(ea.Position, eb.Position) > 16f) result.Position = t < 0.5f ? ea.Position : eb.Position;
            return true;
        }
        // When only one side holds the entity, for example when it has just appeared or left, or
        // the target lies outside the buffered range, that side is shown as is.
        if (haveA) { result = ea; return true; }
        if (haveB) { result = eb; return true; }
        return false;
    }

    public IEnumerable<SnapshotEntity> InterpolatedEntities()
    {
        // Only entities in the latest snapshot are listed, so one that has left stops being drawn
        // even if older snapshots still hold it.
        if (Latest == null) yield break;
        foreach (var e in Latest.Entities)
            if (TryInterpolate(e.Id, out var r)) yield return r;
    }

    public IEnumerable<SnapshotProjectile> InterpolatedProjectiles()
    {
        double target = RenderServerTime;
        Snapshot? a = null, b = null;
        foreach (var s in _buffer)
        {
            if (s.ServerTick <= target) a = s; else { b = s; break; }
        }
        // The projectile set comes from the newer snapshot when there is one; a projectile missing
        // from a keeps b's position.
        var show = b ?? a;
        if (show == null) yield break;
        foreach (var p in show.Projectiles)
        {
            var q = p;
            if (a != null && b != null)
            {
                foreach (var pa in a.Projectiles)
                    if (pa.Id == p.Id)
                    {
                        float t = (float)((target - a.ServerTick) / Math.Max(1, b.ServerTick - a.ServerTick));
                        q.Position = Vector3.Lerp(pa.Position, p.Position, t);
                        break;
                    }
            }
            yield return q;
        }
    }

    private static bool TryFind(Snapshot? s, uint id, out SnapshotEntity e)
    {
        e = default;
        if (s == null) return false;
        foreach (var x in s.Entities)
            if (x.Id == id) { e = x; return true; }
        return false;
    }

    /// <summary>
    /// With a = 3.0 and b = -3.0, d = -6.0 wraps to about 0.28, so the turn goes the short way
    /// across ±π instead of back through zero.
    /// </summary>
    private static float LerpAngle(float a, float b, float t)
    {
        float d = b - a;
        while (d > MathF.PI) d -= MathF.PI * 2;
        while (d < -MathF.PI) d += MathF.PI * 2;
        return a + d * t;
    }

    /// <summary>
    /// Disposing the client disposes the transport it was given.
    /// </summary>
    public void Dispose() => _transport.Dispose();

    // ---- internals ------------------------------------------------------

    private static readonly bool NetLog =
        Environment.GetEnvironmentVariable("WV_NETLOG") == "1";

    /// <summary>
    /// One tick of prediction history: the input, the state after the tick and the decisions taken,
    /// so Reconcile can compare and replay.
    /// </summary>
    private struct Frame
    {
        public int Tick;
        public InputCmd Cmd;
        public MoverState After;
        public DashState DashAfter;
        public bool Rooted;
        public bool Blink;
        public ushort DashAbility;
    }

    private readonly Frame[] _ring = new Frame[RingSize];
    /// <summary>
    /// The predicted root window in ticks, start inclusive and end exclusive; MinValue for both
    /// means no root.
    /// </summary>
    private int _rootStart = int.MinValue, _rootEnd = int.MinValue;
    public List<PartyMemberDto> PartyRoster { get; private set; } = [];
    /// <summary>
    /// _predicted is the state after the last run tick and _previous the state entering it; render
    /// interpolation blends them by Alpha.
    /// </summary>
    private MoverState _predicted, _previous;
    private DashState _predDash;
    /// <summary>
    /// Render-only displacement that carries the visible jump of each correction; it decays in
    /// Update and never feeds back into the simulation.
    /// </summary>
    private Vector3 _errorOffset;
    private bool _haveOwner;
    /// <summary>
    /// Fractional estimate of the current server tick, advanced by wall time and corrected by
    /// snapshots.
    /// </summary>
    private double _serverTime;
    /// <summary>
    /// Unspent wall time, scaled by _rateScale, toward the next fixed tick.
    /// </summary>
    private double _accumulator;
    private int _resyncHoldUntil;
    /// <summary>
    /// Snapshots in ascending tick order for interpolation, trimmed to the last 30 ticks.
    /// </summary>
    private readonly List<Snapshot> _buffer = [];
    private readonly EntityInfoCache _entityInfo = new();
    /// <summary>
    /// Reused each tick to gather the redundant input batch.
    /// </summary>
    private readonly List<InputCmd> _sendList = new(Protocol.InputRedundancy);
    /// <summary>Per-slot earliest tick the next move-cast may be predicted, reserved
    /// when one is queued; the server's cooldowns from the last snapshot stay the
    /// true gate.</summary>
    private readonly int[] _moveCastLockUntil = CreateLocks();
    private double _lastNetLog;   // wall clock, not tick, so we log once a second
}
