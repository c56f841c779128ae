/*
 * Drives real GameClient instances over an in-memory hub against a GameServer, advancing every
 * client and then the server one round at a time until a condition holds. The helpers build a
 * client up in stages: connect to the login phase, sign in, create and pick a character, and
 * settle in the world. The tests cover login variants, movement prediction with corrections and
 * resyncs, interpolation, ping, chat, inventory and loot, NPCs, guild, trade, sim events and
 * kicks. _input is read by every client on every tick, so reassigning it changes what all clients
 * send.
 */
using System.Numerics;
using Cross_platform.Net;
using Cross_platform.Net.Client;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;
using Cross_platform.Shared.Packets;
using Cross_platform.Sim.Core;
using Cross_platform.Stubs;
using Xunit;

namespace Cross_platform.Net.Tests;

/// <summary>Real GameClients on LoopbackClients, with the game-server stand-in on LoopbackHub.Server.</summary>
public class GameClientTests
{
    private readonly LoopbackHub _hub = new();
    /// <summary>
    /// An account store kept in accounts.json in the test output folder; the server and tests that
    /// sign in directly both use it.
    /// </summary>
    private readonly Accounts _accounts = new(Path.Combine(AppContext.BaseDirectory, "accounts.json"), () => new AccountApi.World());
    private readonly GameServer _server;
    /// <summary>
    /// Every client made by Connect is added here, so Pump advances it.
    /// </summary>
    private readonly List<GameClient> _clients = [];
    /// <summary>What every client sends each tick.</summary>
    private InputCmd _input = new();

    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own hub and server.
    /// </summary>
    public GameClientTests() => _server = new GameServer(_hub.Server, _accounts);

    /// <summary>Ticks every client and the server in lockstep, for a bounded number of rounds.</summary>
    private void Pump(Func<bool> done, int rounds = 300, int sleepMs = 0)
    {
        // The condition is checked before each round, so a condition that is already true costs no
        // rounds.
        for (int i = 0; i < rounds && !done(); i++)
        {
            // Each client advances by one tick's length and asks for _input on each tick it
            // simulates; the server steps after all clients have sent.
            foreach (var c in _clients) c.Update(Tick.Seconds, _ => _input);
            _server.Step();
            // Only tests that measure real time, such as ping, need a delay.
            if (sleepMs > 0) Thread.Sleep(sleepMs);
        }
        // Fails the test if the rounds run out before the condition holds.
        Assert.True(done());
    }

    /// <summary>
    /// The counter makes done() false for n = 0 to rounds − 1, so exactly that many rounds run:
    /// Run(2) checks 0 and 1 as false, then 2 as true. The bound of rounds + 1 never cuts it short,
    /// and the final assert sees a count above rounds.
    /// </summary>
    private void Run(int rounds) { int n = 0; Pump(() => n++ >= rounds, rounds + 1); }

    private GameClient Connect()
    {
        // The client joins _clients before its transport connects, so Pump keeps it polled while
        // the handshake runs.
        var transport = _hub.CreateClient();
        var c = new GameClient(transport);
        _clients.Add(c);
        transport.Connect();
        Pump(() => c.Phase == ClientPhase.Login);
        return c;
    }

    private GameClient InWorld(string user = "ann")
    {
        var c = Connect();
        List<CharacterSummaryDto>? list = null;
        // The handler stays attached, so the list sent after CreateCharacter replaces the one from
        // login; that second list ends the next wait.
        c.CharacterList += l => list = l;
        // In these tests each password is the user name followed by "-secret".
        c.Login(user, user + "-secret");
        Pump(() => list != null);
        // The character name is the user name with a capital first letter ("ann" becomes "Ann"),
        // which later tests expect in chat and top lists.
        c.CreateCharacter(char.ToUpper(user[0]) + user[1..]);
        Pump(() => list!.Count > 0);
        c.SelectCharacter(list![0].Id);
        // Owner is set once a snapshot for the chosen character arrives.
        Pump(() => c.Owner != null);
        // Ten more rounds pass before the test starts, so snapshots have come in after entry.
        Run(10);
        return c;
    }

    [Fact]
    public void LogsInByHashAndByTicketAndAWrongPasswordIsRefused()
    {
        var c = Connect();
        StcLoginResultPacket? result = null;
        c.LoginResult += r => result = r;
        // A wrong password keeps the client in the Login phase, so the same connection can try
        // again.
        c.Login("ann", "wrong");
        Pump(() => result != null);
        Assert.Equal((false, "Wrong username or password.", ClientPhase.Login), (result!.Success, result.Message, c.Phase));
        // The same handler receives the second answer, and the wait reads the newly assigned
        // result.
        c.LoginWithHash("ann", GameClient.HashPassword("ann-secret"));
        Pump(() => result.Success);
        Assert.Equal(ClientPhase.CharacterSelect, c.Phase);

        var byTicket = Connect();
        // The ticket comes from signing in against the account store directly rather than over the
        // game connection.
        byTicket.LoginWithTicket(_accounts.Login("bob", "bob-secret").SignIn!.Ticket);
        Pump(() => byTicket.Phase == ClientPhase.CharacterSelect);
    }

    [Fact]
    public void CreatesSelectsAndEntersWithTheMapLoaded()
    {
        var c = InWorld();
        Assert.Equal(("town", ClientPhase.InWorld), (c.MapName, c.Phase));
        Assert.NotNull(c.Map);
        Assert.NotNull(c.Collision);
        Assert.Equal(c.LocalId, c.Owner!.Value.EntityId);
        Assert.Equal("Ann", c.FindLocal(c.Latest!)!.Value.Name);
        // A new character starts with one sword.
        Assert.Equal(1, c.Character!.Items["sword"]);

        string? said = null;
        c.SystemMessage += m => said = m;
        // "ann" is refused while "Ann" exists, so names are matched without regard to case.
        c.CreateCharacter("ann");
        Pump(() => said != null);
        Assert.Equal("The name ann is taken.", said);
    }

    [Fact]
    public void WalkingThatTheServerAgreesWithDrawsNoCorrection()
    {
        var c = InWorld();
        var start = c.Predicted.Position;
        // Full forward input for 60 ticks should move about 10 units along Z; the check below
        // allows 9 to 11.
        _input = new InputCmd { MoveZ = 127 };
        Run(60);
        _input = new InputCmd();
        Run(10);
        // No correction means every snapshot matched the prediction; the exact equality with the
        // server's mover checks the same thing.
        Assert.Equal(0, c.Corrections);
        Assert.InRange(c.Predicted.Position.Z - start.Z, 9f, 11f);
        Assert.Equal(c.Predicted.Position, c.Owner!.Value.Mover.Position);
        // The drawn position may lag the prediction slightly; up to 0.2 units is allowed.
        Assert.InRange(Vector3.Distance(c.LocalRenderPosition, c.Predicted.Position), 0f, 0.2f);

        // Walking into the NPC and standing: the server pushes the bodies apart as the client does.
        var toNpc = Vector3.Normalize(GameServer.NpcAt - c.Predicted.Position) * 127;
        // The unit direction × 127 stays inside the sbyte input range; the casts drop fractions.
        _input = new InputCmd { MoveX = (sbyte)toNpc.X, MoveZ = (sbyte)toNpc.Z };
        Run(100);
        _input = new InputCmd();
        Run(10);
        Assert.Equal(0, c.Corrections);
        Assert.Equal(c.Predicted.Position, c.Owner!.Value.Mover.Position);
        // Ending more than 0.9 apart shows that both sides kept the bodies from overlapping.
        Assert.True(Vector3.Distance(GameServer.NpcAt, c.Predicted.Position) > 0.9f);

        // A client driven far ahead resyncs, then keeps to the server's clock.
        for (int i = 0; i < 5; i++) c.Update(1.0, _ => _input);
        // Five one-second updates leave the client far ahead of the server; within 120 rounds it
        // resyncs once, or twice if a second one is needed while it settles.
        Run(120);
        Assert.InRange(c.Resyncs, 1, 2);
    }

    [Fact]
    public void ASnapshotThatDisagreesDrawsACorrectionAndAFarLeadAResync()
    {
        var c = InWorld();
        // The client runs ahead on its own, so the snapshot below names a tick it predicted.
        for (int i = 0; i < 3; i++) c.Update(Tick.Seconds, _ => _input);
        // The owner state is copied and shifted 2 units along Z so that the snapshot disagrees
        // with the prediction.
        var owner = c.Owner!.Value;
        owner.Mover.Position += new Vector3(0, 0, 2);
        // A tick one below ClientTick falls within the ticks the client has predicted, and a lead
        // at TargetLead keeps this a correction rather than a resync.
        var snap = new Snapshot { ServerTick = c.ClientTick - 1, InputLead = GameClient.TargetLead, Owner = owner };
        snap.Entities.AddRange(c.Latest!.Entities);
        // Connection 1 is the only client made in this test.
        _hub.Server.Send(1, Protocol.WriteSnapshot(new ByteWriter(), snap).ToArray(), Channel.Unreliable);
        // An update with zero elapsed time handles the arrived packet without simulating a tick.
        c.Update(0, _ => _input);
        Assert.Equal(1, c.Corrections);
        // The correction distance equals the 2-unit shift, to 3 decimals.
        Assert.Equal(2f, c.LastCorrectionDistance, 3);
        Assert.Equal(owner.Mover.Position, c.Predicted.Position);

        // A server tick 50 ahead of the client with a lead of 40 is too far off to correct; the
        // client resyncs and moves its tick to at least ServerTick + TargetLead.
        snap.ServerTick = c.ClientTick + 50;
        snap.InputLead = 40;
        _hub.Server.Send(1, Protocol.WriteSnapshot(new ByteWriter(), snap).ToArray(), Channel.Unreliable);
        c.Update(0, _ => _input);
        Assert.Equal(1, c.Resyncs);
        Assert.True(c.ClientTick >= snap.ServerTick + GameClient.TargetLead);
    }

    [Fact]
    public void BlinkDashAndCastRootArePredicted()
    {
        var c = InWorld();
        // Slot 2 blinks to the aim point; five rounds are enough for it to land.
        _input = new InputCmd { CastSlot = 2, AimPoint = new Vector3(0, 0, 6) };
        Pump(() => c.Predicted.Position.Z > 5.9f, rounds: 5);
        Assert.Equal(6f, c.Predicted.Position.Z, 3);

        // Slot 3 dashes toward the aim point; starting from X = 0 it stops at X = 6, short of the
        // aimed X = 10.
        _input = new InputCmd { CastSlot = 3, AimPoint = new Vector3(10, 0, 6) };
        Pump(() => c.PredictedDash.Active, rounds: 5);
        _input = new InputCmd();
        Pump(() => !c.PredictedDash.Active, rounds: 20);
        Assert.Equal(6f, c.Predicted.Position.X, 3);

        var at = c.Predicted.Position;
        // Slot 4's cast roots the caster: full forward input moves nothing for 8 rounds, then
        // walking resumes.
        _input = new InputCmd { CastSlot = 4, MoveZ = 127 };
        Run(8);
        Assert.Equal(at, c.Predicted.Position);
        Run(15);
        Assert.True(c.Predicted.Position.Z > at.Z + 1);
        _input = new InputCmd();
        Run(10);
        // No correction shows the server applied the same blink, dash and root.
        Assert.Equal(0, c.Corrections);
    }

    [Fact]
    public void TheMonsterAndAProjectileAreInterpolated()
    {
        var c = InWorld();
        // The monster patrols along Z at X = −20.
        Assert.True(c.TryInterpolate(GameServer.MonsterId, out var monster));
        var latest = c.Latest!.Entities.Find(e => e.Id == GameServer.MonsterId);
        Assert.Equal(-20f, monster.Position.X, 2);
        // Drawn InterpDelayTicks behind the newest snapshot, on the patrol path.
        Assert.InRange(MathF.Abs(latest.Position.Z - monster.Position.Z), 0.1f, 0.4f);
        // Entities that do not move, such as the NPC, are also in the interpolated list.
        Assert.Contains(c.InterpolatedEntities(), e => e.Id == GameServer.NpcId);

        _input = new InputCmd { CastSlot = 1, AimPoint = new Vector3(0, 0, 20) };
        // Slot 1 fires a projectile toward +Z; the wait needs it both in the newest snapshot and
        // in the interpolated list.
        Pump(() => c.Latest!.Projectiles.Count > 0 && c.InterpolatedProjectiles().Any(), rounds: 20);
        _input = new InputCmd();
        Run(3);
        var drawn = Assert.Single(c.InterpolatedProjectiles());
        // The drawn projectile trails the newest snapshot by 1 to 3 units, because it is drawn at
        // an earlier time.
        Assert.InRange(c.Latest!.Projectiles[0].Position.Z - drawn.Position.Z, 1f, 3f);
    }

    [Fact]
    public void PingMeasuresTheRoundTrip()
    {
        var c = InWorld();
        // A 5 ms sleep each round lets real time pass between ping and pong, so the measured round
        // trip becomes positive.
        Pump(() => c.RoundTripMs > 0, rounds: 400, sleepMs: 5);
    }

    [Fact]
    public void ChatReachesEveryoneInTheWorld()
    {
        var ann = InWorld();
        var bob = InWorld("bob");
        (string, string)? heard = null;
        bob.ChatMessage += (who, text) => heard = (who, text);
        ann.Chat("hello");
        Pump(() => heard != null);
        // Chat names the sender by character name, not by account.
        Assert.Equal(("Ann", "hello"), heard);
    }

    [Fact]
    public void InventoryAndLootFollowTheServer()
    {
        var c = InWorld();
        int updates = 0;
        c.InventoryChanged += _ => updates++;
        // Equipping and using each send one inventory update, so the wait is for two.
        c.EquipItem("sword");
        c.UseItem("health_potion");
        Pump(() => updates == 2);
        Assert.Equal("sword", c.Character!.Equipped[EquipmentSlot.Weapon]);
        // One potion of the stack was used, leaving two.
        Assert.Equal(2, c.Character.Items["health_potion"]);
        // The potion count in snapshots can arrive after the inventory update, so it has its own
        // wait.
        Pump(() => c.Owner!.Value.HealthPotions == 2);
        c.UnequipItem(EquipmentSlot.Weapon);
        Pump(() => updates == 3);
        Assert.Empty(c.Character.Equipped);

        StcLootSpawnedPacket? loot = null;
        int removed = 0;
        c.LootSpawned += l => loot = l;
        c.LootRemoved += id => removed = id;
        // Dropping removes the item and spawns loot whose DropId is used to pick it up again.
        c.DropItem("sword");
        Pump(() => loot != null && updates == 4);
        Assert.False(c.Character.Items.ContainsKey("sword"));
        c.PickupLoot(loot!.DropId);
        Pump(() => removed == loot.DropId && updates == 5);
        Assert.Equal(1, c.Character.Items["sword"]);
    }

    [Fact]
    public void NpcDialogQuestAndShop()
    {
        var c = InWorld();
        StcNpcDialogPacket? dialog = null;
        StcShopOpenPacket? shop = null;
        string? said = null;
        c.NpcDialogOpened += d => dialog = d;
        c.ShopOpened += s => shop = s;
        c.SystemMessage += m => said = m;
        c.InteractNpc(GameServer.NpcId);
        Pump(() => dialog != null);
        Assert.True(dialog!.HasShop);

        c.AcceptQuest(GameServer.NpcId, dialog.QuestIds[0]);
        Pump(() => c.Character!.AcceptedQuests.Count == 1);
        c.TurnInQuest(GameServer.NpcId, dialog.QuestIds[0]);
        // Gold starts at 100 (the trade test ends at 130 and 70 after 30 changes hands), so 150
        // shows the turn-in paid out.
        Pump(() => c.Owner!.Value.Gold == 150);
        Assert.Empty(c.Character!.AcceptedQuests);

        c.OpenShop(GameServer.NpcId);
        Pump(() => shop != null);
        c.ShopBuy(shop!.ShopId, "robe", 2);
        // Two robes cost twice the listed price.
        Pump(() => c.Character!.Items.GetValueOrDefault("robe") == 2 && c.Owner!.Value.Gold == 150 - 2 * shop.Prices["robe"]);
        c.ShopBuy(shop.ShopId, "sword", 5);
        Pump(() => said != null);
        // Five swords cost more than the gold left, so the purchase is refused with a system
        // message.
        Assert.Equal("Not enough gold.", said);
        c.ShopSell(shop.ShopId, "robe");
        // Selling pays half the listed price with integer division; for example, a price of 15
        // would pay 7.
        Pump(() => c.Owner!.Value.Gold == 150 - 2 * shop.Prices["robe"] + shop.Prices["robe"] / 2);
    }

    [Fact]
    public void GuildRosterTopPartyAndAnInvite()
    {
        var c = InWorld();
        StcGuildRosterPacket? guild = null;
        StcTopResultPacket? top = null;
        StcInvitePacket? invite = null;
        c.GuildRosterReceived += g => guild = g;
        c.TopResultReceived += t => top = t;
        c.InviteReceived += i => invite = i;
        c.RequestGuildRoster();
        c.RequestTop();
        Pump(() => guild != null && top != null);
        // The roster maps member names to online status: ann online, bob offline.
        Assert.Equal(new Dictionary<string, bool> { ["ann"] = true, ["bob"] = false }, guild!.Members);
        Assert.Equal("Ann", Assert.Single(top!.Entries).Name);
        // Outside a party, the party roster holds only the local player.
        Assert.Equal(c.LocalId, Assert.Single(c.PartyRoster).EntityId);

        // The stand-in has no parties to invite to, so the test sends the invite itself.
        _hub.Server.Send(1, Protocol.WriteJson(new ByteWriter(), PacketType.Invite, new StcInvitePacket { FromName = "Bob" }).ToArray(), Channel.ReliableOrdered);
        Pump(() => invite != null);
        Assert.Equal("Bob", invite!.FromName);
    }

    [Fact]
    public void ATradeBetweenTwoClientsAndAPreview()
    {
        var ann = InWorld();
        var bob = InWorld("bob");
        // Ann offers her only sword, which bob sees as TheirItems.
        ann.SendTrade(TradeAction.Offer, [("sword", 1)]);
        Pump(() => bob.Trade is { TheirItems.Count: 1 });
        bob.SendTrade(TradeAction.Offer, gold: 30);
        Pump(() => ann.Trade is { TheirGold: 30 });
        ann.SendTrade(TradeAction.Confirm);
        bob.SendTrade(TradeAction.Confirm);
        // After both confirm, the trade closes on ann's side and bob's swords go from 1 to 2.
        Pump(() => ann.Trade == null && bob.Character!.Items["sword"] == 2);
        Assert.False(ann.Character!.Items.ContainsKey("sword"));
        // From 100 each, ann gains the 30 gold and bob loses it.
        Pump(() => ann.Owner!.Value.Gold == 130 && bob.Owner!.Value.Gold == 70);

        StcTradeStatePacket? shown = null;
        ann.TradeChanged += t => shown = t;
        var saved = new StcTradeStatePacket { Open = true, PartnerName = "Bob", MyGold = 5 };
        // PreviewTrade sets Trade to the given packet itself, without the server.
        ann.PreviewTrade(saved);
        Assert.Same(saved, ann.Trade);
        // A packet with Open false clears Trade and still raises TradeChanged.
        ann.PreviewTrade(new StcTradeStatePacket());
        Assert.Null(ann.Trade);
        Assert.False(shown!.Open);
    }

    [Fact]
    public void ACastComesBackAsASimEvent()
    {
        var c = InWorld();
        SimEvent? cast = null;
        // Each batch overwrites cast with its first event; the wait stops at the first batch.
        c.SimEvents += events => cast = events[0];
        _input = new InputCmd { CastSlot = 1, AimPoint = new Vector3(0, 0, 20) };
        Pump(() => cast != null, rounds: 20);
        // Slot 1 is reported as ability 2, cast by the local entity.
        Assert.Equal((SimEventType.Cast, c.LocalId, (ushort)2), (cast!.Value.Type, cast.Value.A, cast.Value.Ability));
    }

    [Fact]
    public void ASecondLoginKicksTheFirst()
    {
        var first = InWorld();
        string? reason = null;
        first.Disconnected += r => reason = r;
        var second = Connect();
        // The same account signs in again on a new connection.
        second.Login("ann", "ann-secret");
        Pump(() => first.Phase == ClientPhase.Disconnected && second.Phase == ClientPhase.CharacterSelect);
        Assert.Equal("Your account logged in from somewhere else.", first.KickMessage);
        // The transport's reason is "Kicked", while the text meant for the player comes in
        // KickMessage.
        Assert.Equal("Kicked", reason);
    }
}
