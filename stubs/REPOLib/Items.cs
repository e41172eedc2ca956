// Stand-in for REPOLib's item registration: the item joins the game's item dictionary at once.
namespace REPOLib.Modules
{
    public static class Items
    {
        /// <summary>Points the item's prefab reference at the prefab and adds the item under its name; null when it can't.</summary>
        public static Item RegisterItem(ItemAttributes itemAttributes)
        {
            var item = itemAttributes ? itemAttributes.item : null;
            if (!item || !StatsManager.instance || StatsManager.instance.itemDictionary.ContainsKey(item.name)) return null;
            item.prefab = new PrefabRef { Prefab = itemAttributes.gameObject };
            return StatsManager.instance.itemDictionary[item.name] = item;
        }
    }
}
