namespace Cross_platform.Sim.Content;

/// <summary>Per-rig content data.</summary>
public static class Archetypes
{
    // Index 0 is the default rig; 1 a large monster.
    private static readonly float[] Radii = [0.5f, 0.8f];

    /// <summary>Body radius for separation; unknown rigs get the default's.</summary>
    public static float BodyRadius(ushort archetype) => archetype < Radii.Length ? Radii[archetype] : Radii[0];
}
