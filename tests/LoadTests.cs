/*
 * Starts the plug-in against a written config and checks what loading leaves behind: the saved
 * settings file, the item's text, icon and tier, the log lines and the skill report. A setting
 * written before the start must survive, while missing settings are filled in with defaults. One
 * case removes the game's tier asset to check the fallback, and another runs the program in a
 * child process where the optional plug-ins never load.
 */
using System;
using System.Diagnostics;
using System.IO;
using Example;
using RoR2;
using UnityEngine.AddressableAssets;
using Xunit;

namespace WiderBlasts.Tests
{
    public class LoadTests : PluginTest
    {
        [Fact]
        public void LoadBindsTheSettingsRegistersTheItemAndSaysSo()
        {
            // Only the melee choice is written. It must keep All, while the other entries appear
            // at their defaults.
            WriteConfig("[Item]\nMelee Hitboxes = All\n");
            Start();

            string config = File.ReadAllText(ConfigFile);
            Assert.Contains("# Extra ground area covered by skill explosions", config);
            // Each entry is framed by newlines so it matches a whole line; otherwise "Area Per
            // Stack = 0.2" would also match a value of 0.25.
            foreach (string line in new[] { "Area Per Stack = 0.2", "Melee Hitboxes = All", "Excluded Skills = Ascent Protocol", "Kill Chain Crash Fix = True", "Command Queue Pick Fix = True" })
            {
                Assert.Contains("\n" + line + "\n", config);
            }
            Assert.Equal(MeleeScalingMode.All, WiderBlastsPlugin.MeleeScaling.Value);
            ItemDef item = WiderBlastsPlugin.ItemDef;
            Assert.Equal("Shockwave Lens", Language.GetString(item.nameToken));
            Assert.Equal("Your skill explosions are bigger.", Language.GetString(item.pickupToken));
            Assert.Equal("A cracked lens that bends every blast outward.", Language.GetString(item.loreToken));
            // The 0.2 area per stack shows as 20%, both for the first lens and for each further
            // stack.
            Assert.Contains("by <style=cIsDamage>20%</style> <style=cStack>(+20% per stack)", Language.GetString(item.descriptionToken));
            Assert.Equal(128, item.pickupIconSprite.texture.width);
            Assert.Equal(128, item.pickupIconSprite.texture.height);
            // The 128 × 128 icon must be opaque at its centre pixel rather than blank.
            Assert.True(item.pickupIconSprite.texture.GetPixel(64, 64).a > 0f);
            Assert.Same(Addressables.assets["RoR2/Base/Common/Tier1Def.asset"], item.tierDef);
            Assert.Equal(ItemTier.Tier1, item.tier);
            Assert.NotEqual(ItemIndex.None, item.itemIndex);
            Assert.Contains(Log, line => line.EndsWith("Wider Blasts v1.2.0 initialized"));
        }

        [Fact]
        public void WithoutTheGamesTier1DefTheItemIsTier1AndAWarningIsLogged()
        {
            Host.FillGame();
            // Removed before loading so the tier lookup fails. The item must still get Tier1, a
            // null tierDef and a logged warning.
            Addressables.assets.Remove("RoR2/Base/Common/Tier1Def.asset");
            Host.LoadPlugins(folder, true, true);

            Assert.Equal(ItemTier.Tier1, WiderBlastsPlugin.ItemDef.tier);
            Assert.Null(WiderBlastsPlugin.ItemDef.tierDef);
            Assert.Contains(Log, line => line.Contains("Could not load Tier1Def"));
        }

        [Fact]
        public void ScanReportsTheRosterAndLeavesExcludedSkillsAlone()
        {
            // The entry uses lower case and has empty entries between commas, yet Rocket Hop must
            // still be excluded.
            WriteConfig("[Item]\nExcluded Skills = rocket hop, ,\n");
            Start();

            string report = File.ReadAllText(ReportFile);
            Assert.Contains(Log, line => line.Contains("Scanned 2 survivors: "));
            // The log repeats the whole saved report after its heading.
            Assert.Contains(Log, line => line.EndsWith("Affected skills:\n" + report));
            Assert.Contains("Sapper (2 affected)", report);
            Assert.Contains("  AFFECTED     Secondary: Sticky Charge  [6 m explosion]", report);
            Assert.Contains("  NOT SCALED   Primary: Jab  [primary melee hitbox (off in settings)]", report);
            Assert.Contains("  NOT SCALED   Utility: Rocket Hop  [excluded in settings]", report);
            Assert.Contains("  -            Utility: Sidestep", report);
            Assert.Contains(typeof(RocketHop), SkillScanner.ExcludedStateTypes);
            Assert.DoesNotContain(typeof(RocketHop), SkillScanner.SkillStateTypes);

            // A scan run again with another exclusion starts from empty sets.
            WiderBlastsPlugin.ExcludedSkills.Value = "sticky charge";
            // Rescanning after the exclusion changes must rebuild every set. Sticky Charge moves
            // to the excluded set, its projectile leaves the explosion list, and Rocket Hop
            // returns to the scanned skills.
            SkillScanner.Scan();
            Assert.Contains(typeof(StickyCharge), SkillScanner.ExcludedStateTypes);
            Assert.DoesNotContain(typeof(StickyCharge), SkillScanner.SkillStateTypes);
            Assert.Empty(SkillScanner.ExplosionProjectileIndices);
            Assert.Contains(typeof(RocketHop), SkillScanner.SkillStateTypes);
            Assert.DoesNotContain(typeof(RocketHop), SkillScanner.ExcludedStateTypes);
        }

        // In a process of its own, where neither optional plug-in's assembly was ever loaded.
        [Fact]
        public void WithoutTheOptionalPluginsTheStartStillLoadsScansAndReports()
        {
            // Runs the host program in its own dotnet process, passing the plug-in folder and the
            // flag that leaves the optional plug-ins out.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
            start.ArgumentList.Add("Example.dll");
            start.ArgumentList.Add(folder);
            start.ArgumentList.Add("--without-optional");
            using Process process = Process.Start(start);
            // Output is read to the end before waiting, so a full output pipe cannot stall the
            // child while the parent waits for it to exit.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            Assert.Equal(0, process.ExitCode);
            Assert.Contains("Wider Blasts v1.2.0 initialized", output);
            Assert.Contains("Scanned 2 survivors", output);
            Assert.Contains("Warden (2 affected)", File.ReadAllText(ReportFile));
            // No message from either optional plug-in may appear when their assemblies are absent.
            Assert.DoesNotContain("Risk Of Options", output);
            Assert.DoesNotContain("Command pick fix", output);
        }
    }
}
