// Stand-in for the game's area attacks. Each checks the bodies that exist at its own size at the
// moment it runs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    // Hits each living body other than the attacker within radius of position.
    public class BlastAttack
    {
        public GameObject attacker;
        public GameObject inflictor;
        public Vector3 position;
        public float radius;
        public float baseDamage;
        public DamageTypeCombo damageType;

        // Returns how many bodies it hit.
        public int Fire()
        {
            List<HealthComponent> victims = HealthComponent.LivingWithin(position, radius).Where(h => h.gameObject != attacker).ToList();
            foreach (HealthComponent victim in victims)
            {
                victim.TakeHit(new DamageInfo { damage = baseDamage });
            }
            return victims.Count;
        }
    }

    // Hits each living body other than the attacker inside any of the group's hit boxes: a box at the
    // hit box's position, sized by its localScale.
    public class OverlapAttack
    {
        public GameObject attacker;
        public GameObject inflictor;
        public HitBoxGroup hitBoxGroup;
        public float damage;
        public DamageTypeCombo damageType;

        // Returns how many bodies it hit.
        public int Fire()
        {
            List<HealthComponent> victims = HealthComponent.LivingWithin(default, float.PositiveInfinity)
                .Where(h => h.gameObject != attacker && hitBoxGroup.hitBoxes.Any(box => box && Inside(box.transform, h.transform.position)))
                .ToList();
            foreach (HealthComponent victim in victims)
            {
                victim.TakeHit(new DamageInfo { damage = damage });
            }
            return victims.Count;
        }

        private static bool Inside(Transform box, Vector3 point)
        {
            return Math.Abs(point.x - box.position.x) <= box.localScale.x / 2f
                && Math.Abs(point.y - box.position.y) <= box.localScale.y / 2f
                && Math.Abs(point.z - box.position.z) <= box.localScale.z / 2f;
        }
    }

    public class HitBoxGroup : MonoBehaviour
    {
        public HitBox[] hitBoxes = new HitBox[0];
    }

    public class HitBox : MonoBehaviour
    {
    }

    // Collects the living bodies within radius of origin; they are read from candidates after.
    public class SphereSearch
    {
        public Vector3 origin;
        public float radius;
        public List<HealthComponent> candidates = new List<HealthComponent>();

        public void RefreshCandidates()
        {
            candidates = HealthComponent.LivingWithin(origin, radius);
        }
    }
}
