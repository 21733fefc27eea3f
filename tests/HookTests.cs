/*
 * Fires blasts, projectile explosions, zones, melee swings and area searches from bodies carrying
 * the item, then checks who gets hit to tell whether each reach was widened. Most cases place a
 * body just past a base radius and fire from a caster with lenses, so a hit proves widening and a
 * miss proves the radius stayed as it was. Casters sit at distinct offsets (0, 100, 200, 1000) so
 * the victims of one case stay out of another case's reach. The radius grows by the square root of
 * the added area, so three lenses give √1.6 ≈ 1.265 times the radius.
 */
using System;
using EntityStates;
using EntityStates.Engi.EngiBubbleShield;
using EntityStates.Merc;
using Example;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace WiderBlasts.Tests
{
    // Skill areas widened in play, with the plug-in started without the optional plug-ins.
    public class HookTests : PluginTest
    {
        // Three lenses at the default 0.2 area per stack.
        private static readonly float ThreeLenses = MathF.Sqrt(1.6f);

        /// <summary>
        /// Builds a unit-damage blast centred on the attacker and tagged with the given skill slot,
        /// so a test can fire it outside any skill state.
        /// </summary>
        private static BlastAttack Blast(GameObject attacker, float radius, DamageSource source)
        {
            return new BlastAttack
            {
                attacker = attacker, position = attacker.transform.position, radius = radius, baseDamage = 1f,
                damageType = new DamageTypeCombo { damageSource = source },
            };
        }

        /// <summary>
        /// Wraps the owner in a new object whose ownership points back at it; nesting calls builds
        /// a chain of owners for the lookup to resolve.
        /// </summary>
        private GameObject Owned(GameObject owner)
        {
            GameObject owned = Made(new GameObject("owned"));
            owned.AddComponent<GenericOwnership>().ownerObject = owner;
            return owned;
        }

        [Fact]
        public void MultiplierComesFromTheBodyBehindProjectilesAndOwners()
        {
            Start(false, false);
            // The body with lenses sits behind one projectile link and two ownership links from
            // the object queried, so the multiplier must follow all three links to reach √1.6.
            GameObject projectile = Made(new GameObject("projectile"));
            projectile.AddComponent<ProjectileController>().owner = Body(0f, lenses: 3);

            Assert.Equal(ThreeLenses, WiderBlastsPlugin.GetRadiusMultiplier(Owned(Owned(projectile))), 5);
            Assert.Equal(1f, WiderBlastsPlugin.GetRadiusMultiplier(Body(10f)));
        }

        [Fact]
        public void MultiplierIsOneWithoutABodyOrBeforeTheItemHasItsIndex()
        {
            // The game is filled and the plug-ins loaded without running the load hook, so the
            // item has no index yet and even three lenses give 1.
            Host.FillGame();
            Host.LoadPlugins(folder, false, false);
            Assert.Equal(1f, WiderBlastsPlugin.GetRadiusMultiplier(Body(0f, lenses: 3)));

            RoR2Application.onLoad();
            // loop and its owned object own each other, so the lookup has to stop on the cycle and
            // return 1 rather than walk forever.
            GameObject loop = Made(new GameObject("loop"));
            loop.AddComponent<GenericOwnership>().ownerObject = Owned(loop);
            Assert.Equal(1f, WiderBlastsPlugin.GetRadiusMultiplier(loop));
            Assert.Equal(1f, WiderBlastsPlugin.GetRadiusMultiplier(null));
        }

        [Fact]
        public void ASkillBlastReachesJustPastItsRadiusOnlyWithLenses()
        {
            Start(false, false);
            GameObject victim = Body(RocketHop.radius + 1f);
            // At the same offset from the caster at 100, which has no lenses; that caster's Rocket
            // Hop must miss it.
            GameObject spared = Body(100f + RocketHop.radius + 1f);
            Run(Body(0f, lenses: 3), new RocketHop());
            Run(Body(100f), new RocketHop());
            Assert.True(WasHit(victim));
            Assert.False(WasHit(spared));

            // This body is 5.5 m from the caster. A plain 5 m blast misses it, but 5 × 1.265 ≈ 6.3
            // m reaches it.
            GameObject pastTagged = Body(205.5f);
            BlastAttack tagged = Blast(Body(200f, lenses: 3), 5f, DamageSource.Special);
            tagged.Fire();
            Assert.True(WasHit(pastTagged));
            // The blast's radius field reads 5 again after firing, so the widening applies to that
            // firing only.
            Assert.Equal(5f, tagged.radius);
        }

        /// <summary>
        /// A skill state the scan never listed fires an untagged 5 m blast, which must still miss a
        /// body 5.5 m away even with lenses.
        /// </summary>
        private class Unlisted : BaseSkillState
        {
            public override void OnEnter()
            {
                Blast(gameObject, 5f, default).Fire();
            }
        }

        [Fact]
        public void BlastsOutsideSkillsOrInsideHitsAndDeathsKeepTheirRadius()
        {
            Start(false, false);
            GameObject fromUnlisted = Body(5.5f);
            Run(Body(0f, lenses: 3), new Unlisted());
            Assert.False(WasHit(fromUnlisted));
            // An Equipment-tagged blast is outside the skill slots and keeps its 5 m radius.
            GameObject pastEquipment = Body(105.5f);
            Blast(Body(100f, lenses: 3), 5f, DamageSource.Equipment).Fire();
            Assert.False(WasHit(pastEquipment));

            GameObject caster = Body(200f, lenses: 3);
            GameObject far = Body(205.5f);
            // Declared before it is assigned so the lambda can unsubscribe itself.
            Action<DamageInfo, GameObject> onHit = null;
            onHit = (info, victim) =>
            {
                // Unsubscribes first, so the Special blast fired inside the handler cannot
                // re-enter the handler through hits of its own.
                GlobalEventManager.onEnemyHit -= onHit;
                Blast(caster, 5f, DamageSource.Special).Fire();
            };
            GlobalEventManager.onEnemyHit += onHit;
            // This body sits 1 m away, inside the untagged 2 m blast, so firing that blast
            // triggers onHit. The nested Special blast must stay at 5 m and miss far, 5.5 m away.
            Body(201f);
            Blast(caster, 2f, default).Fire();
            Assert.False(WasHit(far));

            // The same check for a blast fired while a death is handled: the 1-health body 1.5 m
            // away dies to the 2 m blast.
            Action<DamageReport> onKill = report => Blast(caster, 5f, DamageSource.Special).Fire();
            GlobalEventManager.onCharacterKilled += onKill;
            try
            {
                Body(201.5f, health: 1f);
                Blast(caster, 2f, default).Fire();
            }
            finally
            {
                // Removed in finally so the kill handler never outlives this test, even when
                // firing throws.
                GlobalEventManager.onCharacterKilled -= onKill;
            }
            Assert.False(WasHit(far));
        }

        [Fact]
        public void AnExcludedSkillsBlastKeepsItsRadius()
        {
            // The setting names the skill by its shown name, and Rocket Hop's blast then keeps its
            // base radius.
            WriteConfig("[Item]\nExcluded Skills = Rocket Hop\n");
            Start(false, false);
            GameObject victim = Body(RocketHop.radius + 1f);
            Run(Body(0f, lenses: 3), new RocketHop());
            Assert.False(WasHit(victim));
        }

        [Fact]
        public void AScannedProjectileExplosionIsWidenedOnceForItsDetonation()
        {
            Start(false, false);
            // Widened once, the 6 m explosion reaches 6 × 1.265 ≈ 7.6 m, which covers 7 but not 9.
            // Widened twice, it would reach 6 × 1.6 = 9.6 m and hit 9.
            GameObject victim = Body(7f);
            GameObject twiceAsFar = Body(9f);
            StickyCharge.projectilePrefab.GetComponent<ProjectileController>().owner = Body(0f, lenses: 3);
            ProjectileExplosion explosion = StickyCharge.projectilePrefab.GetComponent<ProjectileExplosion>();
            explosion.DetonateServer();
            Assert.True(WasHit(victim));
            Assert.False(WasHit(twiceAsFar));
            // The prefab's radius reads 6 afterwards, so the shared prefab is not left enlarged.
            Assert.Equal(6f, explosion.blastRadius);
        }

        [Fact]
        public void AnUnscannedProjectileExplosionIsWidenedOnlyWhenItsDamageIsSkillTagged()
        {
            Start(false, false);
            GameObject projectile = Made(new GameObject("unscanned"));
            projectile.transform.position = new Vector3(100f, 0f, 0f);
            projectile.AddComponent<ProjectileController>().owner = Body(100f, lenses: 3);
            ProjectileDamage damage = projectile.AddComponent<ProjectileDamage>();
            damage.damage = 1f;
            ProjectileExplosion explosion = projectile.AddComponent<ProjectileExplosion>();
            explosion.blastRadius = 6f;
            GameObject victim = Body(107f);

            // The first detonation is untagged and stays at 6 m, missing the body 7 m away. Once
            // the damage is tagged Utility, the same explosion widens to about 7.6 m.
            explosion.DetonateServer();
            Assert.False(WasHit(victim));
            damage.damageType.damageSource = DamageSource.Utility;
            explosion.DetonateServer();
            Assert.True(WasHit(victim));
        }

        [Fact]
        public void AScannedZoneIsScaledWhenItStarts()
        {
            Start(false, false);
            GameObject owner = Body(0f, lenses: 3);
            ProjectileController zone = TarPool.projectilePrefab.GetComponent<ProjectileController>();
            ProjectileController charge = StickyCharge.projectilePrefab.GetComponent<ProjectileController>();
            zone.owner = charge.owner = owner;
            // Start reads the owner's lenses. The tar pool zone is scaled by √1.6, while the
            // sticky charge, a scanned explosion rather than a zone, keeps scale 1.
            zone.Start();
            charge.Start();
            Assert.Equal(ThreeLenses, zone.transform.localScale.x, 5);
            Assert.Equal(1f, charge.transform.localScale.x);
        }

        /// <summary>
        /// Each swing is placed 100 m further along, so bodies from an earlier swing are far from
        /// the next hit box.
        /// </summary>
        private float nextSwing;

        // A 2 m hit box centred 2 m past x; a body at x + 3.2 stands just beyond its edge.
        private HitBoxGroup HitBoxes(GameObject body, float x)
        {
            GameObject box = Made(new GameObject("HitBox"));
            box.transform.parent = body.transform;
            box.transform.position = new Vector3(x + 2f, 0f, 0f);
            box.transform.localScale = new Vector3(2f, 2f, 2f);
            HitBoxGroup group = body.AddComponent<HitBoxGroup>();
            group.hitBoxes = new[] { box.AddComponent<HitBox>() };
            return group;
        }

        // Whether a swing of the state reaches a body just past the edge of the base hit box.
        private bool SwingReaches(EntityState state)
        {
            float x = nextSwing += 100f;
            GameObject body = Body(x, lenses: 3);
            HitBoxGroup group = HitBoxes(body, x);
            GameObject victim = Body(x + 3.2f);
            // One fixed update runs the swing. Grown by 1.265, the 2 m box spans about 1.265 m on
            // each side of x + 2, so it reaches x + 3.265 and covers the victim at x + 3.2.
            Run(body, state).ManagedFixedUpdate();
            // The box reads 2 again afterwards, so the growth lasts only for the swing.
            Assert.Equal(2f, group.hitBoxes[0].transform.localScale.x);
            return WasHit(victim);
        }

        [Fact]
        public void MeleeHitBoxesGrowPerTheMeleeSetting()
        {
            Start(false, false);
            // Under the default setting Cleave's box grows but the primary Jab's does not. All
            // adds Jab, and Off drops Cleave.
            Assert.True(SwingReaches(new Cleave()));
            Assert.False(SwingReaches(new Jab()));
            WiderBlastsPlugin.MeleeScaling.Value = MeleeScalingMode.All;
            Assert.True(SwingReaches(new Jab()));
            WiderBlastsPlugin.MeleeScaling.Value = MeleeScalingMode.Off;
            Assert.False(SwingReaches(new Cleave()));
        }

        [Fact]
        public void AnOverlapCarriedByAProjectileKeepsItsSize()
        {
            Start(false, false);
            GameObject body = Body(0f, lenses: 3);
            HitBoxGroup group = HitBoxes(body, 0f);
            GameObject projectile = Made(new GameObject("projectile"));
            projectile.AddComponent<ProjectileController>().owner = body;
            GameObject victim = Body(3.2f);
            // Even though it is tagged Secondary, an overlap whose inflictor is a projectile keeps
            // the base box and misses the body 0.2 m past its edge.
            new OverlapAttack
            {
                attacker = body, inflictor = projectile, hitBoxGroup = group, damage = 1f,
                damageType = new DamageTypeCombo { damageSource = DamageSource.Secondary },
            }.Fire();
            Assert.False(WasHit(victim));
        }

        [Fact]
        public void AnAreaSearchFromASkillFindsBodiesPastItsRadius()
        {
            Start(false, false);
            // This body is half a metre past the Pulse radius, which only the widened search
            // covers.
            GameObject victim = Body(Pulse.radius + 0.5f);
            Run(Body(0f, lenses: 3), new Pulse());
            Assert.True(WasHit(victim));
        }

        [Fact]
        public void TheBubbleShieldIsScaledOnceAfterItDeploys()
        {
            Start(false, false);
            GameObject bubble = Made(new GameObject("BubbleShield"));
            bubble.AddComponent<ProjectileController>().owner = Body(0f, lenses: 3);
            bubble.AddComponent<ChildLocator>();
            // Named so the ChildLocator can hand Deployed the shield to scale.
            GameObject shield = Made(new GameObject(Deployed.childLocatorString));
            shield.transform.parent = bubble.transform;
            EntityStateMachine machine = Run(bubble, new Deployed());
            // After two fixed updates the scale still reads √1.6 rather than 1.6, so it is applied
            // once and not on every update.
            machine.ManagedFixedUpdate();
            machine.ManagedFixedUpdate();
            Assert.Equal(ThreeLenses, shield.transform.localScale.x, 5);
        }

        [Fact]
        public void EviscerateSearchesAndCatchesFartherForTheCallOnly()
        {
            Start(false, false);
            // The target is 18 m away, past the 16 m search but inside 16 × 1.265 ≈ 20.2 m.
            GameObject target = Body(Evis.maxRadius + 2f);
            EntityStateMachine evis = Run(Body(0f, lenses: 3), new Evis());
            Assert.Same(target.GetComponent<HealthComponent>(), ((Evis)evis.state).SearchForTarget());
            // The static radius reads 16 again, so the widening covers the search call only.
            Assert.Equal(16f, Evis.maxRadius);

            // This body is 4.5 m from the dash, past the 4 m overlap sphere but inside 4 × 1.265 ≈
            // 5.1 m. Catching it moves the machine into Evis.
            Body(1000f + EvisDash.overlapSphereRadius + 0.5f);
            EntityStateMachine dash = Run(Body(1000f, lenses: 3), new EvisDash());
            dash.ManagedFixedUpdate();
            Assert.IsType<Evis>(dash.state);
            Assert.Equal(4f, EvisDash.overlapSphereRadius);
        }
    }
}
