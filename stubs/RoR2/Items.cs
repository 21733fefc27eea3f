// Stand-in for the game's item definitions.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex
    {
        None = -1
    }

    public enum ItemTier
    {
        Tier1,
        AssignedAtRuntime
    }

    public enum ItemTag
    {
        Damage,
        Utility
    }

    public class ItemTierDef : ScriptableObject
    {
        public ItemTier tier;
    }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public string nameToken;
        public string pickupToken;
        public string descriptionToken;
        public string loreToken;
        public Sprite pickupIconSprite;
        public ItemTier tier;
        public ItemTierDef tierDef;
    }

    public static class ItemCatalog
    {
        public static readonly List<ItemDef> allItemDefs = new List<ItemDef>();

        // Each item's index is its place in the catalog.
        public static void Register(ItemDef itemDef)
        {
            // The game's catalog numbers all items together when it is set up; here each item is
            // numbered as it registers.
            itemDef.itemIndex = (ItemIndex)allItemDefs.Count;
            allItemDefs.Add(itemDef);
        }
    }
}
