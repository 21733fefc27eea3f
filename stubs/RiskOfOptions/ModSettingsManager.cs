// Stand-in for Risk Of Options' settings menu: each mod's page with its description, icon and
// options in order. Names and descriptions are tokens read through the game's Language.
using System.Collections.Generic;
using RiskOfOptions.Options;
using RoR2;
using UnityEngine;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        // Each mod's page, by its GUID.
        public static readonly Dictionary<string, ModPage> pages = new Dictionary<string, ModPage>();

        public static void SetModDescription(string description, string modGuid, string modName)
        {
            Page(modGuid, modName).description = description;
        }

        public static void SetModIcon(Sprite iconSprite, string modGuid, string modName)
        {
            Page(modGuid, modName).icon = iconSprite;
        }

        // Without tokens of its own, the option gets tokens made from its mod, category and name,
        // holding its name and description.
        public static void AddOption(BaseOption option, string modGuid, string modName, string nameToken = null, string descriptionToken = null)
        {
            string prefix = (modGuid + "." + option.category + "." + option.name).ToUpperInvariant().Replace(' ', '_');
            option.nameToken = nameToken ?? Token(prefix + ".NAME", option.name);
            option.descriptionToken = descriptionToken ?? Token(prefix + ".DESCRIPTION", option.description);
            Page(modGuid, modName).options.Add(option);
        }

        private static string Token(string token, string text)
        {
            Language.SetString(token, text);
            return token;
        }

        private static ModPage Page(string modGuid, string modName)
        {
            if (!pages.TryGetValue(modGuid, out ModPage page))
            {
                pages[modGuid] = page = new ModPage { name = modName };
            }
            return page;
        }
    }

    public class ModPage
    {
        public string name;
        public string description;
        public Sprite icon;
        public readonly List<BaseOption> options = new List<BaseOption>();
    }
}
