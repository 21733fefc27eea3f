/*
 * Drives the settings page and the saved config. These tests migrate an old default, rewrite the
 * item description when the area changes, and check the page's options, summary text and
 * per-survivor entries before and after the load hook scans the skills. The page is looked up by
 * the plug-in's GUID, and its entries are compared by category, name and shown text.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using R2API;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using RoR2.UI;
using Xunit;

namespace WiderBlasts.Tests
{
    public class SettingsTests : PluginTest
    {
        private static ModPage Page => ModSettingsManager.pages[WiderBlastsPlugin.PluginGUID];

        private static string Description => Language.GetString(WiderBlastsPlugin.ItemDef.descriptionToken);

        [Fact]
        public void AConfigAtTheOldDefaultIsMigratedAndSaysSo()
        {
            // At version 1 the old 0.1 default is moved to 0.2, and the saved version becomes 2.
            WriteConfig("[Item]\nArea Per Stack = 0.1\n\n[Internal]\nSettings Version = 1\n");
            Start();

            Assert.Equal(0.2f, WiderBlastsPlugin.AreaPerStack.Value);
            string config = File.ReadAllText(ConfigFile);
            Assert.Contains("\nArea Per Stack = 0.2\n", config);
            Assert.Contains("\nSettings Version = 2\n", config);
            Assert.Contains("by <style=cIsDamage>20%", Description);
        }

        [Fact]
        public void MigrationKeepsAChosenValueAndRunsOnce()
        {
            // A value of 0.3 counts as a chosen value, so it stays while the version still moves
            // to 2.
            WriteConfig("[Item]\nArea Per Stack = 0.3\n\n[Internal]\nSettings Version = 1\n");
            Start();
            Assert.Equal(0.3f, WiderBlastsPlugin.AreaPerStack.Value);
            Assert.Contains("\nSettings Version = 2\n", File.ReadAllText(ConfigFile));

            // The second start reads the saved version 2, so a value of 0.1 is now kept rather
            // than migrated.
            UnityEngine.Object.Destroy(Host.Plugins);
            WriteConfig(File.ReadAllText(ConfigFile).Replace("Area Per Stack = 0.3", "Area Per Stack = 0.1"));
            Start();
            Assert.Equal(0.1f, WiderBlastsPlugin.AreaPerStack.Value);
        }

        [Fact]
        public void ChangingAreaPerStackReplacesTheDescription()
        {
            Start();
            // The page's single slider writes the setting, and the description follows it.
            Page.options.OfType<StepSliderOption>().Single().SetValue(0.35f);
            Assert.Contains("by <style=cIsDamage>35%</style> <style=cStack>(+35% per stack)", Description);

            // 0.125 shows as 12.5%, so the percentage is not rounded to a whole number.
            WiderBlastsPlugin.AreaPerStack.Value = 0.125f;
            Assert.Contains("by <style=cIsDamage>12.5%</style> <style=cStack>(+12.5% per stack)", Description);
            ((LanguageAPI.LanguageOverlay)typeof(WiderBlastsPlugin).GetField("descriptionOverlay", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Remove();
            // With the overlay removed, the description lookup falls back to the bare token.
            Assert.Equal(WiderBlastsPlugin.ItemDef.descriptionToken, Description);
        }

        [Fact]
        public void ThePageHoldsTheSettingsAndOneEntryPerSurvivor()
        {
            Host.FillGame();
            // A second survivor named Warden is added, so its option needs a distinct name.
            SurvivorCatalog.orderedSurvivorDefs = SurvivorCatalog.orderedSurvivorDefs.Append(Roster.Survivor("Warden", ("Sidestep", typeof(Sidestep)))).ToArray();
            Host.LoadPlugins(folder, true, false);
            Assert.Contains("Scanning skills...", Page.description);
            Assert.Same(WiderBlastsPlugin.IconSprite, Page.icon);

            RoR2Application.onLoad();
            // After the load hook the summary reads 5 skills across 2 of 3 survivors, because the
            // extra Warden has no affected skills.
            Assert.Contains("<style=cIsDamage>5</style> skills across <style=cIsDamage>2</style> of 3 survivors are affected", Page.description);
            Assert.Equal(new[] { "Item", "Item", "Item", "Fixes", "Fixes", "Affected Skills", "Affected Skills", "Affected Skills" }, Page.options.Select(o => o.category));
            Assert.Equal(new[] { "Area Per Stack", "Melee Hitboxes", "Excluded Skills", "Kill Chain Crash Fix", "Command Queue Pick Fix", "Sapper", "Warden", "Warden 2" }, Page.options.Select(o => o.name));
            // The second Warden's option is named "Warden 2", while its shown name stays "Warden
            // (0 affected)".
            Assert.Equal(new[] { "Sapper (3 affected)", "Warden (2 affected)", "Warden (0 affected)" }, Page.options.Skip(5).Select(o => o.Name));
            StepSliderConfig slider = Page.options.OfType<StepSliderOption>().Single().config;
            // The slider runs from 0.01 to 0.5 in steps of 0.01.
            Assert.Equal((0.01f, 0.5f, 0.01f), (slider.min, slider.max, slider.increment));
            Assert.Contains("  Primary: Jab  <style=cStack>primary melee hitbox (off in settings)", Page.options[5].Description);
        }

        [Fact]
        public void AnEntrysButtonOpensItsTextAndTheMeleeChoiceRefreshesIt()
        {
            Start();
            GenericButtonOption sapper = (GenericButtonOption)Page.options[5];
            Assert.Equal("Show", Language.GetString(sapper.GetButtonLabelToken()));
            // Pressing the button opens a dialog whose header and text are the entry's name and
            // description.
            sapper.Press();
            SimpleDialogBox dialog = SimpleDialogBox.instancesList.Last();
            Assert.Equal("Sapper (3 affected)", Language.GetString(dialog.headerToken.token));
            Assert.Equal(sapper.Description, Language.GetString(dialog.descriptionToken.token));

            // Choosing All must update the dialog that is already open: Jab now counts, and Sapper
            // goes from 3 to 4 affected, bringing the page total to 6.
            Page.options.OfType<ChoiceOption>().Single().SetChoice("All");
            Assert.Equal(MeleeScalingMode.All, WiderBlastsPlugin.MeleeScaling.Value);
            Assert.Equal("Sapper (4 affected)", Language.GetString(dialog.headerToken.token));
            Assert.Contains("  Primary: Jab  <style=cStack>melee hitbox", sapper.Description);
            Assert.Contains("<style=cIsDamage>6</style> skills across <style=cIsDamage>2</style> of 2 survivors", Page.description);
        }

        [Fact]
        public void WithNoSurvivorsThePageKeepsItsLoadingText()
        {
            Host.FillGame();
            // With no survivors to scan, the page keeps its loading text even after the load hook
            // runs.
            SurvivorCatalog.orderedSurvivorDefs = new SurvivorDef[0];
            Host.LoadPlugins(folder, true, false);
            RoR2Application.onLoad();
            Assert.Contains("Scanning skills...", Page.description);
        }
    }
}
