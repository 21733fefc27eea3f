/*
 * Runs chained deaths one after another instead of nesting them, using a shared depth counter. The
 * counter rises in the prefixes of HandleCharacterDeath, TriggerCharacterDeathProc and
 * OnCharacterDeath, and Leave lowers it in their finalizers. With the kill-chain setting on, a
 * HandleCharacterDeath call that arrives while depth is above zero skips the original, and its
 * manager and report are queued. When the outermost call unwinds, Leave replays the queue in
 * order. Replayed calls pass through the same prefix, so deaths they cause join the same queue and
 * are handled by the same loop.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RoR2;

namespace WiderBlasts
{
    [HarmonyPatch]
    internal static class DeathChainFix
    {
        /// <summary>
        /// The number of replayed deaths in one drain at which a summary line is logged; for
        /// example, 12 logs and 9 does not.
        /// </summary>
        private const int ReportChainLength = 10;

        private static int depth;
        /// <summary>
        /// The queue is first-in first-out, so deaths replay in the order they were parked.
        /// </summary>
        private static readonly Queue<(GlobalEventManager, DamageReport)> pending = new Queue<(GlobalEventManager, DamageReport)>();
        /// <summary>
        /// During a drain each replayed call raises depth to 1 and its Leave brings it back to 0,
        /// but this flag stops a nested drain; the outer while loop picks up anything newly queued.
        /// </summary>
        private static bool draining;

        // A death handled while another death is still being processed is parked and
        // handled once the outer one has returned, so chained kills run one after
        // another instead of inside each other.
        [HarmonyPatch(typeof(GlobalEventManager), nameof(GlobalEventManager.HandleCharacterDeath)), HarmonyPrefix, HarmonyPriority(Priority.Last)]
        private static bool HandleDeathPrefix(GlobalEventManager __instance, DamageReport damageReport, out bool __state)
        {
            // With the setting off, nothing is queued, but depth is still counted, and entries
            // already queued are still drained.
            if (depth > 0 && WiderBlastsPlugin.KillChainFix.Value)
            {
                pending.Enqueue((__instance, damageReport));
                // A skipped call never raised depth, so its finalizer must not call Leave.
                __state = false;
                return false;
            }
            depth++;
            __state = true;
            return true;
        }

        [HarmonyPatch(typeof(GlobalEventManager), nameof(GlobalEventManager.HandleCharacterDeath)), HarmonyFinalizer]
        private static void HandleDeathFinalizer(bool __state)
        {
            // Only calls that ran the original entered the chain.
            if (__state)
            {
                Leave();
            }
        }

        [HarmonyPatch(typeof(GlobalEventManager), nameof(GlobalEventManager.TriggerCharacterDeathProc)), HarmonyPrefix]
        private static void DeathProcPrefix()
        {
            // Deaths caused inside the death proc or OnCharacterDeath also see depth above zero
            // and are queued.
            depth++;
        }

        [HarmonyPatch(typeof(GlobalEventManager), nameof(GlobalEventManager.TriggerCharacterDeathProc)), HarmonyFinalizer]
        private static void DeathProcFinalizer()
        {
            Leave();
        }

        // OnCharacterDeath counts as part of the chain as well.
        [HarmonyPatch(typeof(GlobalEventManager), nameof(GlobalEventManager.OnCharacterDeath)), HarmonyPrefix]
        private static void OnCharacterDeathPrefix()
        {
            depth++;
        }

        [HarmonyPatch(typeof(GlobalEventManager), nameof(GlobalEventManager.OnCharacterDeath)), HarmonyFinalizer]
        private static void OnCharacterDeathFinalizer()
        {
            Leave();
        }

        private static void Leave()
        {
            depth--;
            // Drain only once the outermost call has unwound.
            if (depth > 0 || draining || pending.Count == 0)
            {
                return;
            }
            draining = true;
            int handled = 0;
            try
            {
                while (pending.Count > 0)
                {
                    (GlobalEventManager manager, DamageReport report) = pending.Dequeue();
                    // An entry whose manager has since been destroyed is dropped and not counted.
                    if (!manager)
                    {
                        continue;
                    }
                    handled++;
                    try
                    {
                        // Each replay catches its own exception, so one failing death does not
                        // drop the rest of the queue.
                        manager.HandleCharacterDeath(report);
                    }
                    catch (Exception e)
                    {
                        string victim = report.victimBody ? report.victimBody.name : "?";
                        WiderBlastsPlugin.Log.LogError(string.Format("Queued death of {0} failed: {1}", victim, e));
                    }
                }
            }
            finally
            {
                // An exception mid-drain must not leave drains disabled for the
                // rest of the session.
                draining = false;
            }
            if (handled >= ReportChainLength)
            {
                WiderBlastsPlugin.Log.LogInfo(string.Format(
                    "Kill chain fix: handled {0} chained kills one after another instead of inside each other",
                    handled));
            }
        }
    }
}
