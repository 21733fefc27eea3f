/*
 * Widens the area of skill attacks by multiplying a radius or a hitbox scale just before the
 * game's attack call runs, then putting the old value back in a Harmony finalizer. Prefixes and
 * finalizers on the entity state machine's update, state-change and animation-event methods keep a
 * stack of running machines. GetContext uses that stack to tell whether the innermost state is a
 * scanned skill state, an excluded state or neither. Two depth counters mark code running inside
 * projectile detonations or inside damage, hit and death handling, and attacks fired there are not
 * widened. The factor comes from WiderBlastsPlugin.GetRadiusMultiplier, and nothing changes unless
 * it is above 1. Zone projectiles and the bubble shield are scaled once and never restored.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace WiderBlasts
{
    /// <summary>
    /// A class-level HarmonyPatch with no target lets Harmony's attribute patching pick up this
    /// class; each method below names its own target method and patch kind.
    /// </summary>
    [HarmonyPatch]
    internal static class BlastHooks
    {
        // Nesting depth of projectile detonations and of damage and proc handling;
        // attacks fired inside them keep their own radius.
        private static int detonateDepth = 0;
        /// <summary>
        /// Each counter is raised in a prefix and lowered in the matching finalizer, and finalizers
        /// run even when the patched method throws, so nesting stays balanced; for example, a death
        /// handled inside TakeDamage brings procDepth to 2 and back to 0.
        /// </summary>
        private static int procDepth = 0;

        // Damage sources of the four skill slots (primary, secondary, utility, special).
        private const int SkillSourceMask = 15;

        /// <summary>
        /// Labels for the three state types whose areas are widened by their own patches at the end
        /// of this class rather than through the generic attack hooks.
        /// </summary>
        internal static readonly Dictionary<Type, string> SpecialCases = new Dictionary<Type, string>
        {
            { typeof(EntityStates.Engi.EngiBubbleShield.Deployed), "shield bubble" },
            { typeof(EntityStates.Merc.Evis), "target radius" },
            { typeof(EntityStates.Merc.EvisDash), "dash catch radius" },
        };

        // Which melee attacks get scaled (the “Melee Hitboxes” setting).
        internal static bool MeleeAllowedForSlot(SkillSlot slot)
        {
            // Off, and any mode not listed, falls to the default and scales no melee; for example,
            // NonPrimary with SkillSlot.Secondary gives true and with SkillSlot.Primary gives
            // false.
            switch (WiderBlastsPlugin.MeleeScaling.Value)
            {
                case MeleeScalingMode.NonPrimary: return slot != SkillSlot.Primary;
                case MeleeScalingMode.All: return true;
                default: return false;
            }
        }

        // Walks up projectile and ownership links until an object with a CharacterBody is found.
        internal static CharacterBody ResolveBody(GameObject source)
        {
            // At most four hops; this stops ownership loops longer than the direct self-links
            // checked below, and the Unity null check ends the walk on a destroyed object.
            for (int hop = 0; hop < 4 && source; hop++)
            {
                ProjectileController proj = source.GetComponent<ProjectileController>();
                // A projectile that lists itself as owner is not followed, since that would loop
                // on the same object.
                if (proj && proj.owner && proj.owner != source)
                {
                    source = proj.owner;
                    continue;
                }

                // GenericOwnership is only tried when no projectile owner was followed on this
                // hop; for example, projectile → owning object → its body takes two or three hops.
                GenericOwnership owner = source.GetComponent<GenericOwnership>();
                if (owner && owner.ownerObject && owner.ownerObject != source)
                {
                    source = owner.ownerObject;
                    continue;
                }

                // The first object with no further link decides the result, which is null if it
                // has no CharacterBody.
                return source.GetComponent<CharacterBody>();
            }

            // Reached when the walk hit a destroyed object or used up its four hops without
            // landing on an unlinked object.
            return null;
        }

        // State machines currently running their update, innermost last.
        private static readonly EntityStateMachine[] stateMachineStack = new EntityStateMachine[64];
        /// <summary>
        /// stateMachineDepth counts every push, even past the 64 stored slots, so pops stay
        /// matched; deeper machines are simply not recorded.
        /// </summary>
        private static int stateMachineDepth = 0;

        /// <summary>
        /// None means no recorded machine, no running state, or a state in neither scanner set;
        /// Excluded is checked before Skill, so a type in both sets counts as Excluded.
        /// </summary>
        private enum Context { None, Skill, Excluded }

        private static Context GetContext(out EntityStateMachine machine, out Type stateType)
        {
            machine = null;
            stateType = null;
            // Clamping means that at depth 70 the entry read is slot 63, the deepest stored
            // machine; at depth 0 the index is -1 and no context applies.
            int index = Math.Min(stateMachineDepth, stateMachineStack.Length) - 1;
            if (index < 0)
            {
                return Context.None;
            }
            machine = stateMachineStack[index];
            if (!machine || machine.state == null)
            {
                return Context.None;
            }
            stateType = machine.state.GetType();
            if (SkillScanner.ExcludedStateTypes.Contains(stateType))
            {
                return Context.Excluded;
            }
            if (!SkillScanner.SkillStateTypes.Contains(stateType))
            {
                return Context.None;
            }
            return Context.Skill;
        }

        // A hit whose damage source is one of the four skill slots.
        private static bool IsSkillTagged(DamageTypeCombo damageType)
        {
            // The mask keeps the low four bits of the damage source; for example, a source value
            // of 4 gives 4 & 15 = 4 (tagged), while 16 gives 0 (not tagged).
            return ((int)damageType.damageSource & SkillSourceMask) != 0;
        }

        /// <summary>
        /// Every prefix below pushes and every matching finalizer pops, so attacks fired during the
        /// call are attributed to this machine even if the call throws.
        /// </summary>
        [HarmonyPatch(typeof(EntityStateMachine), nameof(EntityStateMachine.ManagedUpdate)), HarmonyPrefix]
        private static void ManagedUpdatePrefix(EntityStateMachine __instance)
        {
            PushStateMachine(__instance);
        }
        [HarmonyPatch(typeof(EntityStateMachine), nameof(EntityStateMachine.ManagedUpdate)), HarmonyFinalizer]
        private static void ManagedUpdateFinalizer()
        {
            PopStateMachine();
        }
        [HarmonyPatch(typeof(EntityStateMachine), nameof(EntityStateMachine.ManagedFixedUpdate)), HarmonyPrefix]
        private static void ManagedFixedUpdatePrefix(EntityStateMachine __instance)
        {
            PushStateMachine(__instance);
        }
        [HarmonyPatch(typeof(EntityStateMachine), nameof(EntityStateMachine.ManagedFixedUpdate)), HarmonyFinalizer]
        private static void ManagedFixedUpdateFinalizer()
        {
            PopStateMachine();
        }
        /// <summary>
        /// SetState is wrapped too, so attacks fired while a state is entered or left are
        /// attributed to this machine.
        /// </summary>
        [HarmonyPatch(typeof(EntityStateMachine), nameof(EntityStateMachine.SetState)), HarmonyPrefix]
        private static void SetStatePrefix(EntityStateMachine __instance)
        {
            PushStateMachine(__instance);
        }
        [HarmonyPatch(typeof(EntityStateMachine), nameof(EntityStateMachine.SetState)), HarmonyFinalizer]
        private static void SetStateFinalizer()
        {
            PopStateMachine();
        }
        // Animation events fire the real hit checks from inside the state's
        // own animation code, outside its ManagedUpdate method.
        [HarmonyPatch(typeof(EntityStateMachine), nameof(EntityStateMachine.TriggerAnimationEvent)), HarmonyPrefix]
        private static void AnimationEventPrefix(EntityStateMachine __instance)
        {
            PushStateMachine(__instance);
        }
        [HarmonyPatch(typeof(EntityStateMachine), nameof(EntityStateMachine.TriggerAnimationEvent)), HarmonyFinalizer]
        private static void AnimationEventFinalizer()
        {
            PopStateMachine();
        }

        /// <summary>
        /// When the stack is full, only the counter grows; GetContext then keeps reading the top
        /// stored slot.
        /// </summary>
        private static void PushStateMachine(EntityStateMachine machine)
        {
            if (stateMachineDepth < stateMachineStack.Length)
            {
                stateMachineStack[stateMachineDepth] = machine;
            }
            stateMachineDepth++;
        }

        private static void PopStateMachine()
        {
            // The guard keeps an extra finalizer from driving the depth below zero.
            if (stateMachineDepth > 0)
            {
                stateMachineDepth--;
                if (stateMachineDepth < stateMachineStack.Length)
                {
                    // Clearing the slot stops the array from holding a machine after its call has
                    // ended.
                    stateMachineStack[stateMachineDepth] = null;
                }
            }
        }

        [HarmonyPatch(typeof(HealthComponent), nameof(HealthComponent.TakeDamage), new[] { typeof(DamageInfo) }), HarmonyPrefix]
        private static void TakeDamagePrefix()
        {
            // Blasts, overlaps and sphere searches started from damage handling, such as on-hit or
            // on-kill effects, see procDepth above zero and keep their size.
            procDepth++;
        }

        [HarmonyPatch(typeof(HealthComponent), nameof(HealthComponent.TakeDamage), new[] { typeof(DamageInfo) }), HarmonyFinalizer]
        private static void TakeDamageFinalizer()
        {
            procDepth--;
        }

        [HarmonyPatch(typeof(GlobalEventManager), nameof(GlobalEventManager.OnHitEnemy)), HarmonyPrefix]
        private static void OnHitEnemyPrefix()
        {
            procDepth++;
        }

        [HarmonyPatch(typeof(GlobalEventManager), nameof(GlobalEventManager.OnHitEnemy)), HarmonyFinalizer]
        private static void OnHitEnemyFinalizer()
        {
            procDepth--;
        }

        [HarmonyPatch(typeof(GlobalEventManager), nameof(GlobalEventManager.OnHitAll)), HarmonyPrefix]
        private static void OnHitAllPrefix()
        {
            procDepth++;
        }

        [HarmonyPatch(typeof(GlobalEventManager), nameof(GlobalEventManager.OnHitAll)), HarmonyFinalizer]
        private static void OnHitAllFinalizer()
        {
            procDepth--;
        }

        [HarmonyPatch(typeof(GlobalEventManager), nameof(GlobalEventManager.HandleCharacterDeath)), HarmonyPrefix]
        private static void HandleDeathPrefix()
        {
            procDepth++;
        }

        [HarmonyPatch(typeof(GlobalEventManager), nameof(GlobalEventManager.HandleCharacterDeath)), HarmonyFinalizer]
        private static void HandleDeathFinalizer()
        {
            procDepth--;
        }

        [HarmonyPatch(typeof(GlobalEventManager), nameof(GlobalEventManager.TriggerCharacterDeathProc)), HarmonyPrefix]
        private static void DeathProcPrefix()
        {
            procDepth++;
        }

        [HarmonyPatch(typeof(GlobalEventManager), nameof(GlobalEventManager.TriggerCharacterDeathProc)), HarmonyFinalizer]
        private static void DeathProcFinalizer()
        {
            procDepth--;
        }

        // Explosions of skill projectiles, or of skill-tagged projectile damage,
        // get the owner's multiplier for the duration of the detonation.
        [HarmonyPatch(typeof(ProjectileExplosion), nameof(ProjectileExplosion.DetonateServer)), HarmonyPrefix]
        private static void DetonatePrefix(ProjectileExplosion __instance, ProjectileController ___projectileController, ProjectileDamage ___projectileDamage, out float __state)
        {
            __state = -1f;
            // The counter is raised before any early return because the finalizer always lowers
            // it.
            detonateDepth++;
            // With no controller the projectile has neither a catalog index nor an owner; a blast
            // radius of zero or less is left alone.
            if (!___projectileController || __instance.blastRadius <= 0f)
            {
                return;
            }
            // The explosion qualifies if the scanner listed its projectile or if its damage
            // carries a skill-slot source.
            if (!SkillScanner.ExplosionProjectileIndices.Contains(___projectileController.catalogIndex)
                && !(___projectileDamage && IsSkillTagged(___projectileDamage.damageType)))
            {
                return;
            }
            float mul = WiderBlastsPlugin.GetRadiusMultiplier(___projectileController.owner);
            if (mul > 1f)
            {
                // Only a changed radius records its old value; the -1 left otherwise means nothing
                // is restored. For example, 8 with a multiplier of 1.5 gives 12 for this
                // detonation and goes back to 8 afterwards, so repeated detonations do not
                // compound.
                __state = __instance.blastRadius;
                __instance.blastRadius *= mul;
            }
        }

        [HarmonyPatch(typeof(ProjectileExplosion), nameof(ProjectileExplosion.DetonateServer)), HarmonyFinalizer]
        private static void DetonateFinalizer(ProjectileExplosion __instance, float __state)
        {
            detonateDepth--;
            // The explosion component is checked because it may have been destroyed during the
            // detonation.
            if (__state >= 0f && __instance)
            {
                __instance.blastRadius = __state;
            }
        }

        [HarmonyPatch(typeof(BlastAttack), nameof(BlastAttack.Fire)), HarmonyPrefix]
        private static void BlastFirePrefix(BlastAttack __instance, out float __state)
        {
            __state = -1f;
            // Blasts fired from detonations or from damage and proc handling keep their radius.
            if (detonateDepth > 0 || procDepth > 0)
            {
                return;
            }
            Context context = GetContext(out EntityStateMachine machine, out Type _);
            // Scale when the blast is skill-tagged or fired from a skill state.
            if (context == Context.Excluded
                || (!IsSkillTagged(__instance.damageType) && context != Context.Skill))
            {
                return;
            }
            // The multiplier follows the attacker, then the inflictor, then the object of the
            // running state machine.
            GameObject source = __instance.attacker ? __instance.attacker
                : __instance.inflictor ? __instance.inflictor
                : machine ? machine.gameObject : null;
            float mul = WiderBlastsPlugin.GetRadiusMultiplier(source);
            if (mul > 1f)
            {
                // A BlastAttack object that is fired again starts from its base radius, because
                // the finalizer restores it; for example, 5 × 2 fires at 10 and reverts to 5.
                __state = __instance.radius;
                __instance.radius *= mul;
            }
        }

        [HarmonyPatch(typeof(BlastAttack), nameof(BlastAttack.Fire)), HarmonyFinalizer]
        private static void BlastFireFinalizer(BlastAttack __instance, float __state)
        {
            if (__state >= 0f)
            {
                __instance.radius = __state;
            }
        }

        // Zone projectiles take their size from their transform, so scale it once they start.
        [HarmonyPatch(typeof(ProjectileController), nameof(ProjectileController.Start)), HarmonyPostfix]
        private static void ProjectileStartPostfix(ProjectileController __instance)
        {
            // This scaling is never undone; it runs once per projectile, on Start, so a transform
            // of (1,1,1) with 1.5 stays (1.5,1.5,1.5) for the projectile's life.
            if (SkillScanner.ZoneProjectileIndices.Contains(__instance.catalogIndex))
            {
                float mul = WiderBlastsPlugin.GetRadiusMultiplier(__instance.owner);
                if (mul > 1f)
                {
                    __instance.transform.localScale *= mul;
                }
            }
        }

        [HarmonyPatch(typeof(OverlapAttack), nameof(OverlapAttack.Fire)), HarmonyPrefix]
        private static void OverlapFirePrefix(OverlapAttack __instance, out Vector3[] __state)
        {
            __state = null;
            // Melee scaling is skipped when the setting is Off, inside damage and proc handling,
            // and for attacks that have no hitbox group.
            if (WiderBlastsPlugin.MeleeScaling.Value == MeleeScalingMode.Off || procDepth > 0
                || !__instance.hitBoxGroup)
            {
                return;
            }
            // Overlap attacks carried by projectiles keep their size.
            if (__instance.inflictor && __instance.inflictor.GetComponent<ProjectileController>())
            {
                return;
            }
            Context context = GetContext(out EntityStateMachine machine, out Type stateType);
            bool skillTagged = IsSkillTagged(__instance.damageType);
            if (context == Context.Excluded || (!skillTagged && context != Context.Skill))
            {
                return;
            }
            // Primary swings: read from the damage source when it is tagged,
            // otherwise from what the scanner recorded for the state.
            bool isPrimary = skillTagged
                ? ((int)__instance.damageType.damageSource & SkillSourceMask) == 1
                : (SkillScanner.StateOnlyPrimary.TryGetValue(stateType, out bool primary) && primary);
            // In All mode primary swings are scaled too; only NonPrimary turns them away here.
            if (isPrimary && WiderBlastsPlugin.MeleeScaling.Value == MeleeScalingMode.NonPrimary)
            {
                return;
            }
            GameObject source = __instance.attacker ? __instance.attacker
                : machine ? machine.gameObject : null;
            float mul = WiderBlastsPlugin.GetRadiusMultiplier(source);
            if (mul <= 1f)
            {
                return;
            }
            // Each hitbox's own local scale is saved at its index; for example, (2,1,3) with 1.5
            // becomes (3,1.5,4.5). A null hitbox leaves a zero vector in the array, and the
            // finalizer skips the same null entries.
            HitBox[] hitBoxes = __instance.hitBoxGroup.hitBoxes;
            __state = new Vector3[hitBoxes.Length];
            for (int hitBoxIndex = 0; hitBoxIndex < hitBoxes.Length; hitBoxIndex++)
            {
                if (hitBoxes[hitBoxIndex])
                {
                    Transform t = hitBoxes[hitBoxIndex].transform;
                    __state[hitBoxIndex] = t.localScale;
                    t.localScale = __state[hitBoxIndex] * mul;
                }
            }
        }

        [HarmonyPatch(typeof(OverlapAttack), nameof(OverlapAttack.Fire)), HarmonyFinalizer]
        private static void OverlapFireFinalizer(OverlapAttack __instance, Vector3[] __state)
        {
            // If the hitbox group has gone during the attack, there is nothing left to restore.
            if (__state == null || !__instance.hitBoxGroup)
            {
                return;
            }
            HitBox[] hitBoxes = __instance.hitBoxGroup.hitBoxes;
            // Both lengths bound the loop, so a hitbox array that changed size during Fire cannot
            // index past the saved scales.
            for (int hitBoxIndex = 0; hitBoxIndex < hitBoxes.Length && hitBoxIndex < __state.Length; hitBoxIndex++)
            {
                if (hitBoxes[hitBoxIndex])
                {
                    hitBoxes[hitBoxIndex].transform.localScale = __state[hitBoxIndex];
                }
            }
        }

        // Sphere searches run from a skill state get the skill's multiplier;
        // those inside detonations or damage and proc handling do not.
        [HarmonyPatch(typeof(SphereSearch), nameof(SphereSearch.RefreshCandidates)), HarmonyPrefix]
        private static void SphereSearchPrefix(SphereSearch __instance, out float __state)
        {
            __state = -1f;
            // Unlike blasts, sphere searches carry no damage type, so only a skill state on the
            // stack can widen them.
            if (procDepth > 0 || detonateDepth > 0)
            {
                return;
            }
            Context context = GetContext(out EntityStateMachine machine, out Type _);
            if (context != Context.Skill)
            {
                return;
            }
            // Context.Skill is only returned for a live machine with a state, so machine is set
            // here.
            float mul = WiderBlastsPlugin.GetRadiusMultiplier(machine.gameObject);
            if (mul > 1f)
            {
                __state = __instance.radius;
                __instance.radius *= mul;
            }
        }

        [HarmonyPatch(typeof(SphereSearch), nameof(SphereSearch.RefreshCandidates)), HarmonyFinalizer]
        private static void SphereSearchFinalizer(SphereSearch __instance, float __state)
        {
            if (__state >= 0f)
            {
                __instance.radius = __state;
            }
        }

        // The bubble shield's size comes from the scale of its shield child;
        // scale that child once, after deployment.
        [HarmonyPatch(typeof(EntityStates.Engi.EngiBubbleShield.Deployed), nameof(EntityStates.Engi.EngiBubbleShield.Deployed.FixedUpdate)), HarmonyPostfix]
        private static void BubbleDeployedPostfix(EntityStates.Engi.EngiBubbleShield.Deployed __instance, bool ___hasDeployed)
        {
            // Nothing happens before the shield has deployed or when the state has no machine.
            if (!___hasDeployed || __instance.outer == null)
            {
                return;
            }
            ChildLocator locator = __instance.outer.GetComponent<ChildLocator>();
            Transform shield = locator ? locator.FindChild(EntityStates.Engi.EngiBubbleShield.Deployed.childLocatorString) : null;
            // The marker stops the shield from being scaled again on later fixed updates.
            if (!shield || shield.GetComponent<ScaledMarker>())
            {
                return;
            }
            // The marker is added before the multiplier is read, so a shield first seen with a
            // multiplier of 1 or less is never scaled later, even if the multiplier rises.
            shield.gameObject.AddComponent<ScaledMarker>();
            float mul = WiderBlastsPlugin.GetRadiusMultiplier(__instance.outer.gameObject);
            if (mul > 1f)
            {
                shield.localScale *= mul;
            }
        }

        /// <summary>
        /// An empty component used only as a flag on shield objects that have already been handled.
        /// </summary>
        private class ScaledMarker : MonoBehaviour { }

        // Eviscerate's target search radius.
        [HarmonyPatch(typeof(EntityStates.Merc.Evis), nameof(EntityStates.Merc.Evis.SearchForTarget)), HarmonyPrefix]
        private static void EvisSearchPrefix(EntityStates.Merc.Evis __instance, out float __state)
        {
            // maxRadius is static and shared by every Eviscerate, so it is widened only for this
            // one search and then restored. For example, a maxRadius of 10 with a multiplier of 2
            // searches at 20 and goes back to 10.
            __state = -1f;
            float mul = WiderBlastsPlugin.GetRadiusMultiplier(__instance.outer ? __instance.outer.gameObject : null);
            if (mul > 1f)
            {
                __state = EntityStates.Merc.Evis.maxRadius;
                EntityStates.Merc.Evis.maxRadius *= mul;
            }
        }

        [HarmonyPatch(typeof(EntityStates.Merc.Evis), nameof(EntityStates.Merc.Evis.SearchForTarget)), HarmonyFinalizer]
        private static void EvisSearchFinalizer(float __state)
        {
            if (__state >= 0f)
            {
                EntityStates.Merc.Evis.maxRadius = __state;
            }
        }

        // Eviscerate dash's catch sphere during its fixed update.
        [HarmonyPatch(typeof(EntityStates.Merc.EvisDash), nameof(EntityStates.Merc.EvisDash.FixedUpdate)), HarmonyPrefix]
        private static void EvisDashPrefix(EntityStates.Merc.EvisDash __instance, out float __state)
        {
            // overlapSphereRadius is static as well; widening it only for this fixed update keeps
            // one character's multiplier from leaking into another's dash.
            __state = -1f;
            float mul = WiderBlastsPlugin.GetRadiusMultiplier(__instance.outer ? __instance.outer.gameObject : null);
            if (mul > 1f)
            {
                __state = EntityStates.Merc.EvisDash.overlapSphereRadius;
                EntityStates.Merc.EvisDash.overlapSphereRadius *= mul;
            }
        }

        [HarmonyPatch(typeof(EntityStates.Merc.EvisDash), nameof(EntityStates.Merc.EvisDash.FixedUpdate)), HarmonyFinalizer]
        private static void EvisDashFinalizer(float __state)
        {
            if (__state >= 0f)
            {
                EntityStates.Merc.EvisDash.overlapSphereRadius = __state;
            }
        }
    }
}
