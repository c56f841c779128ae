using Cross_platform.Shared.Enums;

namespace Cross_platform.Shared.DTOs;

/// <summary>One line of the character list.</summary>
public sealed class CharacterSummaryDto
{
    /// <summary>The id SelectCharacter takes.</summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public VocationId Vocation { get; set; }
    public int Level { get; set; }
}

/// <summary>
/// A character's long-lived state. Vitals, level and gold travel in the snapshot instead.
/// </summary>
public sealed class CharacterFullStateDto
{
    /// <summary>Carried items by key, with their counts.</summary>
    public Dictionary<string, int> Items { get; set; } = new();
    /// <summary>The item key equipped in each slot.</summary>
    public Dictionary<EquipmentSlot, string> Equipped { get; set; } = new();
    public List<string> AcceptedQuests { get; set; } = new();
}
