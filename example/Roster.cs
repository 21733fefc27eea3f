/*
 * Defines the example game's survivors as bodies whose skill slots name entity-state classes, and
 * defines those states. Each state hurts others by a different means: a melee overlap attack, a
 * blast, a sphere search with direct damage, or a projectile prefab. Fill, run by Host.FillGame,
 * first builds the prefabs and registers them in ProjectileCatalog, then builds the survivors.
 * Survivor wires each named state into a one-variant skill family on its own GenericSkill and
 * places the slots in the SkillLocator.
 */
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The game's survivors in this example: two bodies and the states of their skills.
    /// </summary>
    public static class Roster
    {
        internal static void Fill()
        {
            // StickyCharge's prefab explodes with 20 damage over radius 6; TarPool's carries a
            // damage zone instead.
            StickyCharge.projectilePrefab = new GameObject("StickyChargeProjectile");
            StickyCharge.projectilePrefab.AddComponent<ProjectileController>();
            StickyCharge.projectilePrefab.AddComponent<ProjectileDamage>().damage = 20f;
            StickyCharge.projectilePrefab.AddComponent<ProjectileExplosion>().blastRadius = 6f;
            TarPool.projectilePrefab = new GameObject("TarPoolProjectile");
            TarPool.projectilePrefab.AddComponent<ProjectileController>();
            TarPool.projectilePrefab.AddComponent<ProjectileDotZone>();
            ProjectileCatalog.SetProjectilePrefabs(new[] { StickyCharge.projectilePrefab, TarPool.projectilePrefab });

            // Sapper fills all four slots, while Warden's three skills leave its special slot
            // empty.
            SurvivorCatalog.orderedSurvivorDefs = new[]
            {
                Survivor("Sapper", ("Jab", typeof(Jab)), ("Sticky Charge", typeof(StickyCharge)), ("Rocket Hop", typeof(RocketHop)), ("Tar Pool", typeof(TarPool))),
                Survivor("Warden", ("Pulse", typeof(Pulse)), ("Cleave", typeof(Cleave)), ("Sidestep", typeof(Sidestep))),
            };
        }

        // A survivor whose skills fill the primary, secondary, utility and special slots in order.
        public static SurvivorDef Survivor(string name, params (string Name, System.Type State)[] skills)
        {
            GameObject body = new GameObject(name);
            body.AddComponent<CharacterBody>();
            GenericSkill[] slots = skills.Select(skill =>
            {
                GenericSkill slot = body.AddComponent<GenericSkill>();
                SkillDef skillDef = new SkillDef { skillName = skill.Name, activationState = new SerializableEntityStateType(skill.State) };
                slot.skillFamily = new SkillFamily { variants = new[] { new SkillFamily.Variant { skillDef = skillDef } } };
                return slot;
            }).ToArray();
            SkillLocator locator = body.AddComponent<SkillLocator>();
            // ElementAtOrDefault gives null past the end, so Warden's missing special stays null
            // and FindSkillSlot reports it as None.
            locator.primary = slots.ElementAtOrDefault(0);
            locator.secondary = slots.ElementAtOrDefault(1);
            locator.utility = slots.ElementAtOrDefault(2);
            locator.special = slots.ElementAtOrDefault(3);
            return new SurvivorDef { bodyPrefab = body, cachedName = name };
        }
    }

    // A melee swing through the body's hit boxes, each fixed update.
    public abstract class Swing : BaseSkillState
    {
        public override void FixedUpdate()
        {
            // A fresh 10-damage OverlapAttack is fired on every fixed update while the state runs,
            // with the user as both attacker and inflictor.
            new OverlapAttack { attacker = gameObject, inflictor = gameObject, hitBoxGroup = gameObject.GetComponent<HitBoxGroup>(), damage = 10f }.Fire();
        }
    }

    public class Jab : Swing
    {
    }

    public class Cleave : Swing
    {
    }

    // Throws a charge that explodes.
    public class StickyCharge : BaseSkillState
    {
        public static GameObject projectilePrefab;
    }

    // Leaves a pool that hurts what stands in it.
    public class TarPool : BaseSkillState
    {
        public static GameObject projectilePrefab;
    }

    public class RocketHop : BaseSkillState
    {
        /// <summary>
        /// This is public and static so a test can place a body at radius + 1 = 6, just beyond a
        /// plain blast.
        /// </summary>
        public static float radius = 5f;

        public override void OnEnter()
        {
            new BlastAttack { attacker = gameObject, inflictor = gameObject, position = gameObject.transform.position, radius = radius, baseDamage = 10f }.Fire();
        }
    }

    public class Pulse : BaseSkillState
    {
        public static float radius = 8f;

        public override void OnEnter()
        {
            // Pulse calls TakeDamage directly instead of TakeHit, so its targets can die but no
            // on-hit handling runs.
            SphereSearch search = new SphereSearch { origin = gameObject.transform.position, radius = radius };
            search.RefreshCandidates();
            // The user's own body is skipped.
            foreach (HealthComponent target in search.candidates.Where(h => h.gameObject != gameObject))
            {
                target.TakeDamage(new DamageInfo { damage = 10f });
            }
        }
    }

    /// <summary>
    /// No behaviour; it only fills Warden's utility slot.
    /// </summary>
    public class Sidestep : BaseSkillState
    {
    }
}
