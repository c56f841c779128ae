using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cross_platform.Sim.Movement;

namespace Cross_platform.Sim.World;

public enum ZoneKind : byte
{
    /// <summary>No hostility and no pushing players out.</summary>
    Safe,
}

/// <summary>The map's named areas.</summary>
public sealed class ZoneSet
{
    private readonly List<(ZoneKind Kind, Vector3 Min, Vector3 Max)> _zones;

    public ZoneSet(List<(ZoneKind, Vector3, Vector3)> zones) => _zones = zones;

    public bool IsIn(Vector3 p, ZoneKind kind) => _zones.Exists(z => z.Kind == kind
        && p.X >= z.Min.X && p.X <= z.Max.X && p.Y >= z.Min.Y && p.Y <= z.Max.Y && p.Z >= z.Min.Z && p.Z <= z.Max.Z);
}

/// <summary>The map's solid boxes, which bodies may touch but never enter.</summary>
public sealed class CollisionWorld
{
    public IReadOnlyList<(Vector3 Min, Vector3 Max)> Solids { get; }

    public CollisionWorld(IReadOnlyList<(Vector3, Vector3)> solids) => Solids = solids;

    /// <summary>Strict, so a body flush against a face does not count as inside.</summary>
    public static bool Overlap(Vector3 aMin, Vector3 aMax, Vector3 bMin, Vector3 bMax) =>
        aMin.X < bMax.X && aMax.X > bMin.X && aMin.Y < bMax.Y && aMax.Y > bMin.Y && aMin.Z < bMax.Z && aMax.Z > bMin.Z;

    public bool Overlaps(Vector3 min, Vector3 max)
    {
        foreach (var (bMin, bMax) in Solids)
            if (Overlap(min, max, bMin, bMax)) return true;
        return false;
    }

    /// <summary>Top of the highest solid under the point at or below its height; null over a void.</summary>
    public float? GroundBelow(Vector3 p)
    {
        float? best = null;
        foreach (var (bMin, bMax) in Solids)
            if (p.X >= bMin.X && p.X <= bMax.X && p.Z >= bMin.Z && p.Z <= bMax.Z && bMax.Y <= p.Y
                && (best is null || bMax.Y > best)) best = bMax.Y;
        return best;
    }
}

/// <summary>Loads map data files by name.</summary>
public static class MapRegistry
{
    public sealed class LoadedMap
    {
        private readonly List<(Vector3, Vector3)> _solids;

        internal LoadedMap(string name, Vector3 spawn, List<(Vector3, Vector3)> solids, ZoneSet zones)
        {
            Name = name; Spawn = spawn; _solids = solids; Zones = zones;
        }

        public string Name { get; }
        public Vector3 Spawn { get; }
        public ZoneSet Zones { get; }

        public CollisionWorld CreateCollision() => new(_solids);
    }

    /// <summary>Reads NAME.json from the directory, or from Maps/ beside this assembly when null.</summary>
    public static LoadedMap Load(string name, string? directory)
    {
        var path = Path.Combine(directory ?? Path.Combine(AppContext.BaseDirectory, "Maps"), name + ".json");
        var file = JsonSerializer.Deserialize<MapFile>(File.ReadAllText(path))
            ?? throw new InvalidDataException($"Map {name} is empty.");
        return new LoadedMap(name, Vec(file.Spawn, 0), file.Solids.ConvertAll(b => (Vec(b, 0), Vec(b, 3))),
            new ZoneSet(file.Zones.ConvertAll(z => (z.Kind, Vec(z.Box, 0), Vec(z.Box, 3)))));
    }

    private static Vector3 Vec(float[] a, int at) => new(a[at], a[at + 1], a[at + 2]);

    /// <summary>Boxes are [minX, minY, minZ, maxX, maxY, maxZ].</summary>
    private sealed class MapFile
    {
        public float[] Spawn { get; set; } = new float[3];
        public List<float[]> Solids { get; set; } = new();
        public List<ZoneFile> Zones { get; set; } = new();
    }

    private sealed class ZoneFile
    {
        [JsonConverter(typeof(JsonStringEnumConverter<ZoneKind>))]
        public ZoneKind Kind { get; set; }
        public float[] Box { get; set; } = new float[6];
    }
}

/// <summary>World queries shared by the server and the client's prediction.</summary>
public static class SimWorld
{
    public static float HorizontalDistance(Vector3 a, Vector3 b) => new Vector2(a.X - b.X, a.Z - b.Z).Length();

    public static bool BodiesOverlapVertically(Vector3 a, Vector3 b) => MathF.Abs(a.Y - b.Y) < MoverTuning.Default.Height;

    /// <summary>Pulls an aim point in to the ability's range, measured on the ground plane.</summary>
    public static Vector3 ClampPointAim(CollisionWorld world, Vector3 from, Vector3 aim, float range)
    {
        float dist = HorizontalDistance(from, aim);
        if (dist <= range) return aim;
        var d = new Vector2(aim.X - from.X, aim.Z - from.Z) * (range / dist);
        return new Vector3(from.X + d.X, aim.Y, from.Z + d.Y);
    }

    /// <summary>
    /// Walks back from the aim toward the caster in quarter-unit steps and takes the first
    /// spot that has ground under it and room for the body. Ground higher than a body above
    /// the higher of the two points counts as a wall.
    /// </summary>
    public static bool FindBlinkLanding(CollisionWorld world, MoverTuning tuning, Vector3 from, Vector3 aim, out Vector3 landing)
    {
        int steps = (int)MathF.Ceiling(HorizontalDistance(from, aim) / 0.25f);
        float top = MathF.Max(from.Y, aim.Y) + tuning.Height;
        for (int i = 0; i <= steps; i++)
        {
            var p = steps == 0 ? aim : Vector3.Lerp(aim, from, (float)i / steps);
            if (world.GroundBelow(p with { Y = top }) is not float ground) continue;
            landing = p with { Y = ground };
            if (KinematicMover.IsFree(landing, tuning, world, 0.01f)) return true;
        }
        landing = from;
        return false;
    }
}
