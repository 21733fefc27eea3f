/*
 * The plugin entry point: it binds the config, builds the Shockwave Lens item and its drawn icon,
 * installs the Harmony patches and wires in the optional Risk Of Options menu. Awake does
 * everything that can run before content loads. OnGameLoaded then runs the skill scan, logs its
 * report, writes it to the config folder and extends the options menu. GetRadiusMultiplier is the
 * item's effect: it turns the stack count of whatever body owns a source object into a radius
 * factor. The static config entries and ItemDef are shared with the other classes and stay null
 * until Awake sets them.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using HarmonyLib;
using R2API;
using UnityEngine;
using RoR2;

namespace WiderBlasts {
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.bepis.r2api.items")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("droppod.lookingglass", BepInDependency.DependencyFlags.SoftDependency)]
    public class WiderBlastsPlugin : BaseUnityPlugin {
        public const string PluginGUID = "com.vellavan.WiderBlasts";
        public const string PluginName = "Wider Blasts";
        public const string PluginVersion = "1.2.0";

        internal const string TokenPrefix = "VELLAVAN_WIDERBLASTS_";
        internal static ManualLogSource Log;
        internal static ItemDef ItemDef;
        internal static Sprite IconSprite;

        internal static ConfigEntry<float> AreaPerStack;
        internal static ConfigEntry<MeleeScalingMode> MeleeScaling;
        internal static ConfigEntry<string> ExcludedSkills;
        internal static ConfigEntry<bool> KillChainFix;
        internal static ConfigEntry<bool> CommandQueuePickFix;

        static Harmony harmony;
        /// <summary>
        /// Holds the current overlay on the item description token so a changed setting can replace
        /// it rather than stack a new one.
        /// </summary>
        static LanguageAPI.LanguageOverlay descriptionOverlay;

        void Awake() {
            Log = Logger;

            AreaPerStack = Config.Bind(
                "Item", "Area Per Stack", 0.2f,
                "Extra ground area covered by skill explosions, per stack of the item. 0.2 = +20% area per stack. Area grows linearly with stacks; the radius grows by the square root of that (+20% area is about +9.5% radius)."
            );
            // Must run after AreaPerStack is bound, since it reads and may rewrite that value.
            MigrateConfig();
            // Attached after migration, so the migration's own write does not run
            // UpdateDescriptionText before the item exists.
            AreaPerStack.SettingChanged += delegate { UpdateDescriptionText(); };
            MeleeScaling = Config.Bind(
                "Item", "Melee Hitboxes", MeleeScalingMode.NonPrimary,
                "Which melee swing hitboxes the item grows. NonPrimary = Secondary/Utility/Special skills only."
            );
            ExcludedSkills = Config.Bind(
                "Item", "Excluded Skills", "Ascent Protocol",
                "Comma-separated skill names the item never affects. Takes effect after restarting the game."
            );
            KillChainFix = Config.Bind(
                "Fixes", "Kill Chain Crash Fix", true,
                "Stops long chains of on-kill effects (Gasoline killing an enemy whose Gasoline kills the next, ...) from crashing the game. Kills are handled one after another instead of inside each other. Only matters for the host."
            );
            CommandQueuePickFix = Config.Bind(
                "Fixes", "Command Queue Pick Fix", true,
                "With LookingGlass and CommandQueue installed, stops command cubes getting stuck greyed out (or giving the wrong item) when CommandQueue picks a queued item. Each player needs it for their own picks."
            );

            // Built before CreateItem and OptionsMenu.Init, which both use the sprite.
            IconSprite = MakeIconSprite();
            CreateItem();

            harmony = new Harmony(PluginGUID);
            // Patching happens in Awake, before any run starts. OnDestroy reverts all of it
            // through the same Harmony id.
            harmony.PatchAll(typeof(BlastHooks));
            harmony.PatchAll(typeof(DeathChainFix));
            CommandPickFix.Apply(harmony);

            RoR2Application.onLoad += OnGameLoaded;

            // The options menu is set up only when Risk Of Options is loaded, and a failure there
            // is logged without stopping the plugin.
            if (Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions")) {
                try { OptionsMenu.Init(); }
                catch (Exception ex) { Log.LogWarning("Risk Of Options setup failed: " + ex); }
            }

            Log.LogInfo("Wider Blasts v" + PluginVersion + " initialized");
        }

        // Settings Version: 1 = old configs where the area default was mistakenly 0.1.
        void MigrateConfig() {
            // A fresh config also starts at 1, but its AreaPerStack is the 0.2 default, so only a
            // stored value of about 0.1 is raised.
            ConfigEntry<int> version = Config.Bind("Internal", "Settings Version", 1, "Used by the mod to update old defaults. Don't change this.");
            if (version.Value < 2) {
                if (Mathf.Approximately(AreaPerStack.Value, 0.1f)) {
                    AreaPerStack.Value = 0.2f;
                    Log.LogInfo("Area Per Stack updated from the old 10% default to 20%.");
                }
                // Set to 2 so the check runs only once per config file.
                version.Value = 2;
            }
        }

        void OnDestroy() {
            harmony?.UnpatchSelf();
        }

        void OnGameLoaded() {
            // If the scan throws, the method returns early, so no report is written and no skill
            // list is added to the menu.
            try { SkillScanner.Scan(); }
            catch (Exception ex) { Log.LogError("Skill scan failed: " + ex); return; }

            string report = SkillScanner.BuildPlainReport();
            Log.LogInfo("Affected skills:\n" + report);
            try {
                // Written under BepInEx's config folder. A write failure only logs a warning, and
                // the menu setup below still runs.
                System.IO.File.WriteAllText(System.IO.Path.Combine(Paths.ConfigPath, "com.vellavan.WiderBlasts.AffectedSkills.txt"), report);
            }
            catch (Exception ex) { Log.LogWarning("Could not write affected-skills file: " + ex.Message); }

            if (Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions")) {
                try { OptionsMenu.AddSkillList(); }
                catch (Exception ex) { Log.LogWarning("Risk Of Options skill list failed: " + ex); }
            }
        }

        // Area of blasts grows linearly with stacks; the radius is the square root of
        // the area, so +20% area is about +9.5% radius.
        internal static float GetRadiusMultiplier(GameObject source) {
            // Returns 1 (no change) for a missing source, an item that was never created, or one
            // with no catalog index yet.
            if (!source || !ItemDef || ItemDef.itemIndex == ItemIndex.None) return 1f;
            CharacterBody body = BlastHooks.ResolveBody(source);
            Inventory inventory = body ? body.inventory : null;
            if (!inventory) return 1f;
            // Worked example with AreaPerStack 0.2: one stack gives sqrt(1.2) ≈ 1.095, three
            // stacks give sqrt(1.6) ≈ 1.265. Zero or fewer stacks return 1 early.
            int stacks = inventory.GetItemCountEffective(ItemDef.itemIndex);
            if (stacks <= 0) return 1f;
            return Mathf.Sqrt(1f + AreaPerStack.Value * stacks);
        }

        static void CreateItem() {
            // May be null, in which case the item falls back to the plain Tier1 enum instead of an
            // assigned tier def.
            ItemTierDef tier1Def = LoadTierDef();

            LanguageAPI.Add(TokenPrefix + "ITEM_NAME", "Shockwave Lens");
            LanguageAPI.Add(TokenPrefix + "ITEM_PICKUP", "Your skill explosions are bigger.");
            LanguageAPI.Add(TokenPrefix + "ITEM_LORE", "A cracked lens that bends every blast outward.");
            // Adds the ITEM_DESC text as an overlay, so later slider changes can replace it.
            UpdateDescriptionText();

            // Built from null, so the item has no display rules on character models.
            ItemDisplayRuleDict displayRules = new ItemDisplayRuleDict(null);
            CustomItem customItem = new CustomItem(
                "WiderBlastsLens",
                TokenPrefix + "ITEM_NAME", TokenPrefix + "ITEM_DESC", TokenPrefix + "ITEM_LORE", TokenPrefix + "ITEM_PICKUP",
                IconSprite, LoadPickupModel(),
                tier1Def ? ItemTier.AssignedAtRuntime : ItemTier.Tier1, new[] { ItemTag.Damage, ItemTag.Utility },
                true, false, null, displayRules, tier1Def
            );
            ItemDef = customItem.ItemDef;
            ItemAPI.Add(customItem);
        }

        static void UpdateDescriptionText() {
            // "0.#" keeps at most one decimal: 0.2 becomes "20" and 0.155 becomes "15.5".
            string percent = (AreaPerStack.Value * 100f).ToString("0.#");
            string text = "Increases the <style=cIsDamage>area</style> of your <style=cIsDamage>skill explosions</style> by <style=cIsDamage>"
                + percent + "%</style> <style=cStack>(+" + percent + "% per stack)</style>.";
            descriptionOverlay?.Remove();
            descriptionOverlay = LanguageAPI.AddOverlay(TokenPrefix + "ITEM_DESC", text);
        }

        static ItemTierDef LoadTierDef() {
            // Two asset keys are tried in order, and the first that loads wins.
            foreach (string key in new[] {
                "Assets/RoR2/Base/Common/ItemTierDefs/Tier1Def.asset",
                "RoR2/Base/Common/Tier1Def.asset",
            }) {
                ItemTierDef def = TryLoad<ItemTierDef>(key);
                if (def) return def;
            }
            Log.LogWarning("Could not load Tier1Def; falling back to R2API's tier lookup.");
            return null;
        }

        static GameObject LoadPickupModel() {
            // PickupMystery.prefab, from the game's own content. Version specific.
            return TryLoad<GameObject>("Assets/RoR2/Base/MiscPickups/Mystery/PickupMystery.prefab")
                ?? TryLoad<GameObject>("RoR2/Base/Mystery/PickupMystery.prefab");
        }

        /// <summary>
        /// Checks first that the key resolves for type T, so a missing key returns null instead of
        /// failing the load. Any exception also returns null. WaitForCompletion blocks until the
        /// load is done.
        /// </summary>
        internal static T TryLoad<T>(string key) where T : UnityEngine.Object {
            try {
                var locs = UnityEngine.AddressableAssets.Addressables.LoadResourceLocationsAsync(key, typeof(T)).WaitForCompletion();
                if (locs == null || locs.Count == 0) return null;
                return UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<T>(key).WaitForCompletion();
            }
            catch (Exception) { return null; }
        }

        // An orange glow with three fading rings on a transparent background.
        static Sprite MakeIconSprite() {
            const int size = 128;
            // The texture is 128×128 RGBA32 without mipmaps, and every pixel is written below.
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color ink = new Color(1f, 0.62f, 0.2f);     // opaque orange ink
            Color glow = new Color(1f, 0.9f, 0.7f);     // soft cream centre

            // c is the centre. Dividing by c normalises r to 0 at the centre and 1 at the middle
            // of an edge, so corners reach about 1.41 and stay transparent.
            float c = size / 2f;
            for (int y = 0; y < size; y++) {
                for (int x = 0; x < size; x++) {
                    // The +0.5 measures from each pixel's centre, so the pattern is symmetric
                    // about the image centre.
                    float r = Mathf.Sqrt((x + 0.5f - c) * (x + 0.5f - c) + (y + 0.5f - c) * (y + 0.5f - c)) / c;
                    Color pixel = Color.clear;
                    if (r < 0.2f) {
                        // The core fades from cream at the centre to orange at r = 0.2, and is
                        // fully opaque throughout.
                        pixel = Color.Lerp(glow, ink, r / 0.2f);
                    } else {
                        float[] radii = { 0.4f, 0.62f, 0.84f };
                        for (int s = 0; s < radii.Length; s++) {
                            float dist = Mathf.Abs(r - radii[s]);
                            // The three rings thin outward: half-widths 0.055, 0.045 and 0.035.
                            float width = 0.055f - s * 0.01f;
                            if (dist < width) {
                                // Alpha falls linearly from the ring's peak to 0 at its edge, and
                                // the peaks are 1, 0.75 and 0.5. For example, r = 0.42 against the
                                // 0.4 ring gives 1 − 0.02/0.055 ≈ 0.64.
                                float a = (1f - dist / width) * (1f - s * 0.25f);
                                pixel = new Color(ink.r, ink.g, ink.b, Mathf.Max(pixel.a, a));
                            }
                        }
                    }
                    tex.SetPixel(x, y, pixel);
                }
            }
            // Uploads the pixels set with SetPixel to the GPU; without this the sprite would not
            // show the drawn rings.
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }
    }
}
