/*
 * Rebuilds a small game and loads the WiderBlasts plug-in into it as BepInEx's chainloader would.
 * Start keeps a fixed order. FillGame empties and refills the static catalogs, assets and
 * survivors. LoadPlugins then lists the installed plug-ins and adds the plug-in's component, and
 * only after that is onLoad raised. The plug-in's object and any LookingGlass instance stay in
 * static fields.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using LookingGlass.CommandItemCount;
using RiskOfOptions;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using WiderBlasts;

namespace Example
{
    /// <summary>
    /// The host's part: the game's content, the loader, then the game's load. Tests start the plug-in
    /// through Start as well.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Destroying this object removes the plug-in, as a test does.
        /// </summary>
        public static GameObject Plugins;
        public static CommandItemCountClass LookingGlass;

        public static WiderBlastsPlugin Start(string gameFolder, bool riskOfOptions, bool lookingGlass)
        {
            FillGame();
            WiderBlastsPlugin plugin = LoadPlugins(gameFolder, riskOfOptions, lookingGlass);
            // This is raised last, so whatever the plug-in hooked onto onLoad while being added
            // runs here against the filled game.
            RoR2Application.onLoad?.Invoke();
            return plugin;
        }

        public static void FillGame()
        {
            // Each start clears what an earlier start in the same process left, so items, assets
            // and onLoad handlers do not pile up.
            RoR2Application.onLoad = null;
            ItemCatalog.allItemDefs.Clear();
            Addressables.assets.Clear();
            Addressables.assets["RoR2/Base/Common/Tier1Def.asset"] = new ItemTierDef { name = "Tier1Def", tier = ItemTier.Tier1 };
            Addressables.assets["RoR2/Base/Mystery/PickupMystery.prefab"] = new GameObject("PickupMystery");
            new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>();
            Roster.Fill();
        }

        // As the loader does: the installed plug-ins are listed, then each plug-in's component is added.
        public static WiderBlastsPlugin LoadPlugins(string gameFolder, bool riskOfOptions, bool lookingGlass)
        {
            // The plug-in's settings file is read and written under the given game folder.
            Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
            Paths.ManagedPath = AppContext.BaseDirectory;
            Chainloader.PluginInfos.Clear();
            Chainloader.PluginInfos["com.bepis.r2api.items"] = new PluginInfo();
            Chainloader.PluginInfos["com.bepis.r2api.language"] = new PluginInfo();
            if (riskOfOptions)
            {
                Chainloader.PluginInfos["com.rune580.riskofoptions"] = new PluginInfo();
                // Pages left by an earlier start are dropped, so only this start's options remain.
                ModSettingsManager.pages.Clear();
            }
            if (lookingGlass)
            {
                Chainloader.PluginInfos["droppod.lookingglass"] = new PluginInfo();
                LoadLookingGlass();
            }
            Chainloader.PluginInfos[WiderBlastsPlugin.PluginGUID] = new PluginInfo();
            Plugins = new GameObject("BepInEx_Manager");
            return Plugins.AddComponent<WiderBlastsPlugin>();
        }

        // Kept apart so that LookingGlass's assembly loads only when it is installed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void LoadLookingGlass()
        {
            LookingGlass = new CommandItemCountClass();
        }
    }
}
