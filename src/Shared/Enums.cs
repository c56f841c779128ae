namespace Cross_platform.Shared.Enums;

/// <summary>A character's class, chosen at creation.</summary>
public enum VocationId : byte
{
    Warrior,
    Mage,
    Ranger,
}

/// <summary>Where an equipped item sits.</summary>
public enum EquipmentSlot : byte
{
    Weapon,
    Armor,
}
