/*
 * Registers the mod's settings page with Risk Of Options in two stages. Init runs at plugin start
 * and adds the item and fix options, bound to the plugin's config entries, under a placeholder
 * description. AddSkillList runs after the game loads and the skill scan is done, and adds one
 * Show button per scanned survivor. Each button's label and dialog text come from per-survivor
 * language tokens, and Refresh swaps their overlays so the menu follows the current scan and melee
 * setting. The entries list is the state shared by AddSkillList, Refresh and the button callbacks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using R2API;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;
using RoR2;
using RoR2.UI;
using UnityEngine.Events;
using UnityEngine;

namespace WiderBlasts {
    static class OptionsMenu {
        /// <summary>
        /// Used only for the per-survivor buttons; the item and fix options use their own "Item"
        /// and "Fixes" categories.
        /// </summary>
        const string Category = "Affected Skills";

        /// <summary>
        /// Keeps every Risk Of Options reference inside this method body, which the plugin enters
        /// only after finding that plugin loaded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Init() {
            ModSettingsManager.SetModDescription(
                "Adds the Shockwave Lens, a white item that makes skill areas bigger.\n\nScanning skills... open this menu again after the game finishes loading.",
                WiderBlastsPlugin.PluginGUID, WiderBlastsPlugin.PluginName
            );
            // Unity object truthiness: the icon is skipped if the procedural sprite was not
            // created.
            if (WiderBlastsPlugin.IconSprite) ModSettingsManager.SetModIcon(WiderBlastsPlugin.IconSprite, WiderBlastsPlugin.PluginGUID, WiderBlastsPlugin.PluginName);

            // The slider range is 1% to 50% in 1% steps; "{0:P0}" shows a stored 0.2 as "20%".
            var areaConfig = new StepSliderConfig {
                min = 0.01f,
                max = 0.5f,
                increment = 0.01f,
                FormatString = "{0:P0}",
                category = "Item",
                name = "Area Per Stack",
                description = "Extra ground area covered by skill areas, per stack. Default 20% (about +9.5% radius for one stack)."
            };
            ModSettingsManager.AddOption(new StepSliderOption(WiderBlastsPlugin.AreaPerStack, areaConfig), WiderBlastsPlugin.PluginGUID, WiderBlastsPlugin.PluginName);

            var meleeChoice = new ChoiceConfig {
                category = "Item",
                name = "Melee Hitboxes",
                description = "Which melee swing hitboxes the item grows.\n\n<style=cIsDamage>NonPrimary</style>: Secondary, Utility and Special skills (default).\n<style=cIsDamage>All</style>: primaries too.\n<style=cIsDamage>Off</style>: no melee scaling."
            };
            ModSettingsManager.AddOption(new ChoiceOption(WiderBlastsPlugin.MeleeScaling, meleeChoice), WiderBlastsPlugin.PluginGUID, WiderBlastsPlugin.PluginName);

            var inputConfig = new InputFieldConfig {
                category = "Item",
                name = "Excluded Skills",
                description = "Comma-separated skill names the item never affects, e.g. \"Ascent Protocol, Abduct\". Needs a game restart.",
                submitOn = InputFieldConfig.SubmitEnum.OnExitOrSubmit,
                restartRequired = true
            };
            ModSettingsManager.AddOption(new StringInputFieldOption(WiderBlastsPlugin.ExcludedSkills, inputConfig), WiderBlastsPlugin.PluginGUID, WiderBlastsPlugin.PluginName);

            var killFixConfig = new CheckBoxConfig {
                category = "Fixes",
                name = "Kill Chain Crash Fix",
                description = "Stops long chains of on-kill effects (Gasoline killing an enemy whose Gasoline kills the next, and so on) from crashing the game. Kills are handled one after another instead of inside each other, in the same frame.\n\nOnly matters for the host."
            };
            ModSettingsManager.AddOption(new CheckBoxOption(WiderBlastsPlugin.KillChainFix, killFixConfig), WiderBlastsPlugin.PluginGUID, WiderBlastsPlugin.PluginName);

            var pickFixConfig = new CheckBoxConfig {
                category = "Fixes",
                name = "Command Queue Pick Fix",
                description = "With LookingGlass and CommandQueue installed, a queued pick could leave the command cube stuck greyed out, or give the wrong item. This passes CommandQueue's pick straight through.\n\nEach player needs it for their own picks."
            };
            ModSettingsManager.AddOption(new CheckBoxOption(WiderBlastsPlugin.CommandQueuePickFix, pickFixConfig), WiderBlastsPlugin.PluginGUID, WiderBlastsPlugin.PluginName);

            // Any change to the melee mode rebuilds the summary and per-survivor text. Until
            // AddSkillList fills entries, only the description can change, and only if scan
            // results exist.
            WiderBlastsPlugin.MeleeScaling.SettingChanged += delegate { Refresh(); };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddSkillList() {
            // Tracks button names already used in this pass so that duplicate survivor names get
            // distinct labels.
            var usedNames = new HashSet<string>();
            foreach (var survivor in SkillScanner.Results) {
                // Two bodies can share a name.
                string buttonName = survivor.Name;
                int suffix = 2;
                // Add returns false for a name already taken, so a second survivor named "X"
                // becomes "X 2", a third "X 3", and so on.
                while (!usedNames.Add(buttonName)) {
                    buttonName = survivor.Name + " " + suffix;
                    suffix++;
                }
                // usedNames.Count has just grown by one, so the tokens are numbered 1, 2, 3 in
                // scan order and never collide, even when display names do.
                var entry = new SurvivorEntry {
                    Survivor = survivor,
                    NameToken = WiderBlastsPlugin.TokenPrefix + "LIST_NAME_" + usedNames.Count,
                    BodyToken = WiderBlastsPlugin.TokenPrefix + "LIST_BODY_" + usedNames.Count
                };
                entries.Add(entry);
                // The body text is empty because the real text lives behind the entry's tokens.
                // The delegate captures this iteration's entry, so each button opens its own
                // survivor.
                var button = new GenericButtonOption(buttonName, Category, "", "Show", delegate { ShowDialog(entry); });
                ModSettingsManager.AddOption(
                    button,
                    WiderBlastsPlugin.PluginGUID, WiderBlastsPlugin.PluginName,
                    entry.NameToken, entry.BodyToken
                );
                // Gives the button's label token the text "Show" so the button does not show a raw
                // token.
                LanguageAPI.Add(button.GetButtonLabelToken(), "Show");
            }
            // Fills the overlays for the tokens just registered; before this call they have no
            // text.
            Refresh();
        }

        // Rebuild the description and token overlays from the current scan.
        static void Refresh() {
            // With no scan results the "Scanning skills..." description from Init is left in
            // place.
            if (SkillScanner.Results.Count > 0) {
                ModSettingsManager.SetModDescription(
                    SkillScanner.BuildSummary(),
                    WiderBlastsPlugin.PluginGUID, WiderBlastsPlugin.PluginName
                );
            }
            foreach (var entry in entries) {
                // The old overlays are removed first so each token keeps exactly one overlay
                // holding the latest text.
                entry.NameOverlay?.Remove();
                entry.BodyOverlay?.Remove();
                entry.NameOverlay = LanguageAPI.AddOverlay(entry.NameToken,
                    string.Format("{0} ({1} affected)", entry.Survivor.Name, entry.Survivor.AffectedCount));
                entry.BodyOverlay = LanguageAPI.AddOverlay(entry.BodyToken,
                    SkillScanner.BuildSurvivorText(entry.Survivor));
            }
        }

        static void ShowDialog(SurvivorEntry entry) {
            // Header and description are set as tokens, not strings, so the dialog shows whatever
            // the overlays hold when it opens.
            var dialog = SimpleDialogBox.Create(null);
            dialog.headerToken = new SimpleDialogBox.TokenParamsPair(entry.NameToken);
            dialog.descriptionToken = new SimpleDialogBox.TokenParamsPair(entry.BodyToken);
            dialog.AddCancelButton(CommonLanguageTokens.ok);
        }

        /// <summary>
        /// One entry per survivor button, in scan order. It is filled by AddSkillList and read by
        /// Refresh on each rebuild.
        /// </summary>
        static readonly List<SurvivorEntry> entries = new List<SurvivorEntry>();

        /// <summary>
        /// Links a scanned survivor to its two language tokens and the overlays now applied to
        /// them, so Refresh can remove and replace them.
        /// </summary>
        class SurvivorEntry {
            public SkillScanner.SurvivorInfo Survivor;
            public string NameToken;
            public string BodyToken;
            public LanguageAPI.LanguageOverlay NameOverlay;
            public LanguageAPI.LanguageOverlay BodyOverlay;
        }
    }
}
