// Stand-in for the game's data blocks: the loaded consumable distribution (spawn) tables.
using System.Collections.Generic;

namespace GameData
{
    public class GameDataBlockBase<T> where T : GameDataBlockBase<T>
    {
        private static readonly List<T> Blocks = new List<T>();

        public uint persistentID;

        public static List<T> GetAllBlocks() => Blocks;

        // The game adds each block as it loads it from the level's data.
        public static void AddBlock(T block) => Blocks.Add(block);
    }

    public class ConsumableDistributionDataBlock : GameDataBlockBase<ConsumableDistributionDataBlock>
    {
        public List<ConsumableSpawnEntry> SpawnData = new List<ConsumableSpawnEntry>();

        // Called by the game at level build, once the blocks are loaded; the level's consumables are
        // then spawned from SpawnData, which the stand-in leaves to its callers.
        public static void Setup()
        {
        }
    }

    public class ConsumableSpawnEntry
    {
        public uint ItemID;
    }
}
