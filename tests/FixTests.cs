/*
 * Checks the plug-in's behaviour through PluginTest's helpers. It covers chained on-kill deaths,
 * queued deaths that throw or lose their manager, LookingGlass's command-menu remapping, and
 * removal of patches when the plug-in's object is destroyed. Every on-kill hook is removed in a
 * finally block, so a failed assertion cannot leave it on the static event.
 */
using System;
using System.Collections.Generic;
using Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace WiderBlasts.Tests
{
    public class FixTests : PluginTest
    {
        private static void Kill(GameObject body)
        {
            // The 0.1 radius reaches nothing a unit away, so only this body takes the 5 damage,
            // which is enough to kill one with 1 health.
            new BlastAttack { position = body.transform.position, radius = 0.1f, baseDamage = 5f }.Fire();
        }

        // A line of bodies one apart, in which each death's on-kill blast kills the next. Returns how many
        // died and how deeply their on-kill effects nested.
        private (int Deaths, int Deepest) KillLine(int length)
        {
            List<GameObject> line = new List<GameObject>();
            for (int i = 0; i < length; i++)
            {
                line.Add(Body(i, health: 1f));
            }
            // inside counts the on-kill calls running at once; deepest keeps its peak.
            int deaths = 0, inside = 0, deepest = 0;
            Action<DamageReport> onKill = report =>
            {
                deaths++;
                deepest = Math.Max(deepest, ++inside);
                // Radius 1.2 reaches neighbours one unit away but not two, so each death can kill
                // only the next living body.
                new BlastAttack { position = report.victimBody.transform.position, radius = 1.2f, baseDamage = 5f }.Fire();
                inside--;
            };
            GlobalEventManager.onCharacterKilled += onKill;
            try
            {
                Kill(line[0]);
            }
            finally
            {
                GlobalEventManager.onCharacterKilled -= onKill;
            }
            return (deaths, deepest);
        }

        [Fact]
        public void WithTheFixChainedKillsAreHandledOneAfterAnother()
        {
            Start(false, false);
            // All 12 bodies die with nesting depth 1; the log counts 11 because the first death
            // was not chained.
            Assert.Equal((12, 1), KillLine(12));
            Assert.Contains(Log, line => line.Contains("Kill chain fix: handled 11 chained kills one after another"));
        }

        [Fact]
        public void WithoutTheFixChainedKillsNest()
        {
            Start(false, false);
            WiderBlastsPlugin.KillChainFix.Value = false;
            // With KillChainFix off, each kill runs inside the previous one's blast, so four
            // bodies nest four deep.
            Assert.Equal((4, 4), KillLine(4));
        }

        [Fact]
        public void AParkedDeathThatThrowsIsLoggedAndOneWithoutItsManagerIsDropped()
        {
            Start(false, false);
            // The blaster at 0 dies alone. Its radius-2 blast then kills the thrower at 1 and last
            // at 1.5, whose deaths queue behind the blaster's.
            GameObject blaster = Body(0f, health: 1f), thrower = Body(1f, health: 1f), last = Body(1.5f, health: 1f);
            List<GameObject> handled = new List<GameObject>();
            bool destroyManager = false;
            Action<DamageReport> onKill = report =>
            {
                handled.Add(report.victimBody.gameObject);
                if (report.victimBody.gameObject == blaster)
                {
                    new BlastAttack { position = blaster.transform.position, radius = 2f, baseDamage = 5f }.Fire();
                }
                if (report.victimBody.gameObject == thrower)
                {
                    throw new InvalidOperationException("on-kill effect failed");
                }
                if (destroyManager)
                {
                    UnityEngine.Object.Destroy(GlobalEventManager.instance);
                }
            };
            GlobalEventManager.onCharacterKilled += onKill;
            try
            {
                Kill(blaster);
                Assert.Equal(new[] { blaster, thrower, last }, handled);
                Assert.Contains(Log, line => line.Contains("Queued death of Body at 1 failed: System.InvalidOperationException"));

                handled.Clear();
                destroyManager = true;
                // The handler captures the variable, so reassigning blaster makes the new body at
                // 10 fire the blast, which kills parked at 11.
                blaster = Body(10f, health: 1f);
                GameObject parked = Body(11f, health: 1f);
                Kill(blaster);
                Assert.Equal(new[] { blaster }, handled);
                // The manager was gone by the time parked's queued death came up, so that death
                // was dropped, though parked is dead.
                Assert.False(parked.GetComponent<HealthComponent>().alive);
            }
            finally
            {
                GlobalEventManager.onCharacterKilled -= onKill;
            }
        }

        [Fact]
        public void APickGoesThroughLookingGlassOnlyWhenItsPanelIsOpenAndTheMapCoversIt()
        {
            Start();
            Assert.Contains(Log, line => line.EndsWith("Command pick fix: LookingGlass command menu picks patched"));
            Host.LookingGlass.optionMap = new List<int> { 2, 0, 1 };
            PickupPickerController picker = Made(new GameObject("picker")).AddComponent<PickupPickerController>();
            picker.SubmitChoice(0);
            picker.OpenPickerPanel();
            picker.SubmitChoice(0);
            picker.SubmitChoice(3);
            // With the panel closed, 0 stays 0. With it open, 0 maps to optionMap[0] = 2, while 3
            // lies past the three-entry map and stays 3.
            Assert.Equal(new[] { 0, 2, 3 }, picker.chosenOptions);

            WiderBlastsPlugin.CommandQueuePickFix.Value = false;
            picker.SubmitChoice(1);
            // With CommandQueuePickFix off, 1 comes out as 0, which is optionMap[1].
            Assert.Equal(new[] { 0, 2, 3, 0 }, picker.chosenOptions);
        }

        [Fact]
        public void DestroyingThePluginRemovesItsPatches()
        {
            Start(false, false);
            UnityEngine.Object.Destroy(Host.Plugins);
            // The victim stands six units out, one past RocketHop's radius of 5, so only a widened
            // blast could reach it.
            GameObject victim = Body(RocketHop.radius + 1f);
            Run(Body(0f, lenses: 3), new RocketHop());
            Assert.False(WasHit(victim));
        }
    }
}
