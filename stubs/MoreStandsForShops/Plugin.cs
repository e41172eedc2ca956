// Stand-in for the MoreStandsForShops add-on: only the spawn chance that the plugin patches.
using System.Runtime.CompilerServices;

namespace MoreStandsForShops
{
    public static class Plugin
    {
        /// <summary>The add-on's chance, in percent, that it stocks an item on one of its extra stands.</summary>
        public static int ItemSpawnChance = 50;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetItemSpawnChance(Item item) => ItemSpawnChance;
    }
}
