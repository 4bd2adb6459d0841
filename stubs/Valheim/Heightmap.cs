// Stand-in for the game's Heightmap, WorldGenerator, BiomeSector and AltBiomeWorldData: the terrain
// is flat ground at height 0 and the whole world lies in one biome (Meadows unless set).
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    public static Biome FindBiome(Vector3 point)
        => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;

    public WorldGenerator() { instance = this; }

    /// <summary>
    /// Every point gets the one m_biome here and every height is 0, while the game's world
    /// generator works both out from the position.
    /// </summary>
    public Heightmap.Biome GetBiome(Vector3 point) => m_biome;
    public float GetHeight(float wx, float wy) => 0f;
}

public class AltBiomeWorldData
{
}

public class BiomeSector
{
    public AltBiomeWorldData m_world;
    public Heightmap.Biome Biome;

    public BiomeSector(AltBiomeWorldData world, Heightmap.Biome biome)
    {
        m_world = world;
        Biome = biome;
    }

    public static string GetBiomeName(Heightmap.Biome biome) => "$biome_" + biome.ToString().ToLowerInvariant();

    public string GetName(bool localized) => localized && Localization.instance != null
        ? Localization.instance.Localize(GetBiomeName(Biome)) : GetBiomeName(Biome);
}
