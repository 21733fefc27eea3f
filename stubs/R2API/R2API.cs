// Stand-in for R2API's language and item modules: texts added by token, overlays that stand over
// them while they last, and custom items that get their ItemIndex when the game loads.
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class LanguageAPI
    {
        private static readonly Dictionary<string, string> added = new Dictionary<string, string>();
        private static readonly List<LanguageOverlay> overlays = new List<LanguageOverlay>();

        public static void Add(string token, string text)
        {
            added[token] = text;
            Show(token);
        }

        public static LanguageOverlay AddOverlay(string token, string text)
        {
            LanguageOverlay overlay = new LanguageOverlay(token, text);
            overlays.Add(overlay);
            Show(token);
            return overlay;
        }

        // The game shows the newest overlay of the token, else its added text.
        private static void Show(string token)
        {
            added.TryGetValue(token, out string text);
            Language.SetString(token, overlays.LastOrDefault(o => o.token == token)?.text ?? text);
        }

        public class LanguageOverlay
        {
            internal readonly string token;
            internal readonly string text;

            internal LanguageOverlay(string token, string text)
            {
                this.token = token;
                this.text = text;
            }

            public void Remove()
            {
                overlays.Remove(this);
                Show(token);
            }
        }
    }

    public class ItemDisplayRuleDict
    {
        public ItemDisplayRuleDict(params object[] defaultRules)
        {
        }
    }

    public class CustomItem
    {
        // An item of tier AssignedAtRuntime takes its tier from its ItemTierDef.
        public CustomItem(string name, string nameToken, string descriptionToken, string loreToken, string pickupToken,
            Sprite pickupIconSprite, GameObject pickupModelPrefab, ItemTier tier, ItemTag[] tags, bool canRemove, bool hidden,
            ScriptableObject unlockableDef, ItemDisplayRuleDict itemDisplayRules, ItemTierDef itemTierDef)
        {
            ItemDef = new ItemDef
            {
                name = name,
                nameToken = nameToken,
                descriptionToken = descriptionToken,
                loreToken = loreToken,
                pickupToken = pickupToken,
                pickupIconSprite = pickupIconSprite,
                tier = tier == ItemTier.AssignedAtRuntime && itemTierDef ? itemTierDef.tier : tier,
                tierDef = itemTierDef,
            };
        }

        public ItemDef ItemDef { get; }
    }

    public static class ItemAPI
    {
        // The item joins the game's item catalog when the game loads.
        public static bool Add(CustomItem item)
        {
            RoR2Application.onLoad += () => ItemCatalog.Register(item.ItemDef);
            return true;
        }
    }
}
