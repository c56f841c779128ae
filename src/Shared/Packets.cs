/*
 * Defines the messages of the game link: a one-byte PacketType tag, then a body. Tags 1 to 5 are
 * binary, 10 to 27 carry client-to-server JSON bodies, and 40 to 55 server-to-client ones, with
 * gaps between the groups. The Cts and Stc classes are those bodies, mostly named after their tag,
 * and they point at one another by ids: a summary's Id feeds SelectCharacter, a dialog's NpcId
 * feeds shop and quest requests, and a loot drop's DropId feeds PickupLoot.
 */
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;

namespace Cross_platform.Shared.Packets;

/// <summary>
/// The first byte of every message. 0 stays unused, since an empty datagram peeks as 0.
/// </summary>
public enum PacketType : byte
{
    // Binary messages (Protocol).
    Inputs = 1,
    Ping = 2,
    Pong = 3,
    Snapshot = 4,
    Events = 5,

    // Client to server, JSON.
    Login = 10,
    CreateCharacter = 11,
    SelectCharacter = 12,
    Chat = 13,
    EquipItem = 14,
    UnequipItem = 15,
    UseItem = 16,
    DropItem = 17,
    PickupLoot = 18,
    InteractNpc = 19,
    OpenShop = 20,
    ShopBuy = 21,
    ShopSell = 22,
    QuestAccept = 23,
    QuestTurnIn = 24,
    GuildRosterRequest = 25,
    TopRequest = 26,
    /// <summary>
    /// One tag covers offering, confirming and cancelling; CtsTradePacket.Action tells them apart.
    /// </summary>
    Trade = 27,

    // Server to client, JSON.
    LoginResult = 40,
    CharacterList = 41,
    EnterWorld = 42,
    SystemMessage = 43,
    ChatMessage = 44,
    InventoryUpdate = 45,
    LootSpawned = 46,
    LootRemoved = 47,
    ShopOpen = 48,
    NpcDialog = 49,
    GuildRoster = 50,
    TopResult = 51,
    PartyRoster = 52,
    Invite = 53,
    TradeState = 54,
    Kicked = 55,
}

public enum TradeAction : byte
{
    /// <summary>Opens a trade with the nearest player, or replaces this side's offer.</summary>
    Offer,
    /// <summary>
    /// Each side's confirmation comes back in StcTradeStatePacket as MyConfirmed and
    /// TheirConfirmed.
    /// </summary>
    Confirm,
    Cancel,
}

/// <summary>
/// Key uses the same item keys as CharacterFullStateDto.Items.
/// </summary>
public sealed class TradeItemDto
{
    public string Key { get; set; } = "";
    public int Count { get; set; }
}

public sealed class PartyMemberDto
{
    /// <summary>
    /// The same kind of id as StcEnterWorldPacket.EntityId.
    /// </summary>
    public uint EntityId { get; set; }
    public string Name { get; set; } = "";
}

// ---- client to server ----

public sealed class CtsLoginPacket
{
    /// <summary>A ticket from the account server; otherwise Username and PasswordHash.</summary>
    public string? Ticket { get; set; }
    public string? Username { get; set; }
    /// <summary>
    /// Checked against AccountRules.ClientHash of the stored password, a lowercase hex SHA-256,
    /// with an exact string compare, so a plain password or an uppercase hash does not match.
    /// </summary>
    public string? PasswordHash { get; set; }
    public int ProtocolVersion { get; set; }
}

public sealed class CtsCreateCharacterPacket
{
    public string Name { get; set; } = "";
    /// <summary>
    /// A VocationId (Warrior, Mage or Ranger), stored as a byte.
    /// </summary>
    public VocationId Vocation { get; set; }
    public byte Appearance { get; set; }
}

/// <summary>
/// Takes a CharacterSummaryDto.Id from the character list.
/// </summary>
public sealed class CtsSelectCharacterPacket { public string CharacterId { get; set; } = ""; }
public sealed class CtsChatMessagePacket { public string Text { get; set; } = ""; }
public sealed class CtsEquipItemPacket { public string ItemKey { get; set; } = ""; }
/// <summary>
/// One of the EquipmentSlot keys of CharacterFullStateDto.Equipped.
/// </summary>
public sealed class CtsUnequipItemPacket { public EquipmentSlot Slot { get; set; } }
public sealed class CtsUseItemPacket { public string ItemKey { get; set; } = ""; }

public sealed class CtsDropItemPacket
{
    public string ItemKey { get; set; } = "";
    public int Count { get; set; }
}

/// <summary>
/// A DropId announced by StcLootSpawnedPacket.
/// </summary>
public sealed class CtsPickupLootPacket { public int DropId { get; set; } }
public sealed class CtsInteractNpcPacket { public int NpcId { get; set; } }
public sealed class CtsOpenShopPacket { public int NpcId { get; set; } }

public sealed class CtsShopBuyPacket
{
    /// <summary>
    /// The ShopId that StcShopOpenPacket sent.
    /// </summary>
    public string ShopId { get; set; } = "";
    public string ItemKey { get; set; } = "";
    public int Count { get; set; }
}

public sealed class CtsShopSellPacket
{
    public string ShopId { get; set; } = "";
    public string ItemKey { get; set; } = "";
    public int Count { get; set; }
}

public sealed class CtsQuestAcceptPacket
{
    public int NpcId { get; set; }
    public string QuestId { get; set; } = "";
}

public sealed class CtsQuestTurnInPacket
{
    public int NpcId { get; set; }
    public string QuestId { get; set; } = "";
}

/// <summary>
/// Empty: the tag alone makes the request.
/// </summary>
public sealed class CtsGuildRosterRequestPacket { }
public sealed class CtsTopRequestPacket { }

public sealed class CtsTradePacket
{
    /// <summary>
    /// With Offer, Items and Gold are this side's whole offer, replacing any earlier one.
    /// </summary>
    public TradeAction Action { get; set; }
    public List<TradeItemDto> Items { get; set; } = new();
    public int Gold { get; set; }
}

// ---- server to client ----

public sealed class StcLoginResultPacket
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
}

public sealed class StcCharacterListPacket { public List<CharacterSummaryDto> Characters { get; set; } = new(); }

public sealed class StcEnterWorldPacket
{
    public string MapName { get; set; } = "";
    public float SpawnX { get; set; }
    public float SpawnY { get; set; }
    public float SpawnZ { get; set; }
    public uint EntityId { get; set; }
    public int ServerTick { get; set; }
    public CharacterFullStateDto? CharacterState { get; set; }
}

public sealed class StcSystemMessagePacket { public string Text { get; set; } = ""; }

public sealed class StcChatMessagePacket
{
    public string SenderName { get; set; } = "";
    public string Text { get; set; } = "";
}

/// <summary>
/// Carries the whole carried, equipped and accepted-quest state, not a change.
/// </summary>
public sealed class StcInventoryUpdatePacket { public CharacterFullStateDto? State { get; set; } }

public sealed class StcLootSpawnedPacket
{
    /// <summary>The id PickupLoot takes.</summary>
    public int DropId { get; set; }
    public string ItemKey { get; set; } = "";
    public int Count { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
}

/// <summary>
/// Names the DropId of an earlier StcLootSpawnedPacket.
/// </summary>
public sealed class StcLootRemovedPacket { public int DropId { get; set; } }

public sealed class StcShopOpenPacket
{
    /// <summary>
    /// Echoed back in CtsShopBuyPacket and CtsShopSellPacket.
    /// </summary>
    public string ShopId { get; set; } = "";
    /// <summary>Item key to its buying price in gold.</summary>
    public Dictionary<string, int> Prices { get; set; } = new();
}

public sealed class StcNpcDialogPacket
{
    public int NpcId { get; set; }
    public string Text { get; set; } = "";
    public List<string> QuestIds { get; set; } = new();
    public bool HasShop { get; set; }
}

public sealed class StcGuildRosterPacket
{
    public string GuildName { get; set; } = "";
    /// <summary>Member name to whether that member is online.</summary>
    public Dictionary<string, bool> Members { get; set; } = new();
}

/// <summary>
/// Entries reuse CharacterSummaryDto, so each line has a name, vocation and level.
/// </summary>
public sealed class StcTopResultPacket { public List<CharacterSummaryDto> Entries { get; set; } = new(); }
public sealed class StcPartyRosterPacket { public List<PartyMemberDto> Members { get; set; } = new(); }
public sealed class StcInvitePacket { public string FromName { get; set; } = ""; }

/// <summary>
/// Seen from the receiving client: the My fields are its own side, and the Their fields belong to
/// the partner named in PartnerName.
/// </summary>
public sealed class StcTradeStatePacket
{
    public bool Open { get; set; }
    public string PartnerName { get; set; } = "";
    public List<TradeItemDto> MyItems { get; set; } = new();
    public int MyGold { get; set; }
    public List<TradeItemDto> TheirItems { get; set; } = new();
    public int TheirGold { get; set; }
    public bool MyConfirmed { get; set; }
    public bool TheirConfirmed { get; set; }
}

public sealed class StcKickedPacket { public string Message { get; set; } = ""; }
