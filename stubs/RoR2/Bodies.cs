// Stand-in for the game's bodies, inventories, health and damage.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        public Inventory inventory => GetComponent<Inventory>();
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> counts = new Dictionary<ItemIndex, int>();

        public void GiveItem(ItemDef itemDef, int count = 1)
        {
            counts[itemDef.itemIndex] = GetItemCountEffective(itemDef.itemIndex) + count;
        }

        public int GetItemCountEffective(ItemIndex itemIndex)
        {
            return counts.TryGetValue(itemIndex, out int count) ? count : 0;
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        private static readonly List<HealthComponent> instances = new List<HealthComponent>();

        public float health = 100f;

        public bool alive => health > 0f;

        // The living bodies whose position lies within radius of center.
        internal static List<HealthComponent> LivingWithin(Vector3 center, float radius)
        {
            return instances.Where(h => h && h.alive && Vector3.Distance(h.transform.position, center) <= radius).ToList();
        }

        private void Awake()
        {
            instances.Add(this);
        }

        private void OnDestroy()
        {
            instances.Remove(this);
        }

        // At zero health the death goes through the GlobalEventManager.
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!alive)
            {
                return;
            }
            // This stub subtracts damage unchanged, whereas the game's TakeDamage also applies
            // armor, shield and barrier.
            health -= damageInfo.damage;
            if (!alive && GlobalEventManager.instance)
            {
                GlobalEventManager.instance.HandleCharacterDeath(new DamageReport(this));
            }
        }

        // A hit by an attack: the damage, then the on-hit handling.
        internal void TakeHit(DamageInfo damageInfo)
        {
            TakeDamage(damageInfo);
            if (GlobalEventManager.instance)
            {
                GlobalEventManager.instance.OnHitEnemy(damageInfo, gameObject);
                GlobalEventManager.instance.OnHitAll(damageInfo, gameObject);
            }
        }
    }

    public class GenericOwnership : MonoBehaviour
    {
        public GameObject ownerObject;
    }

    public enum DamageSource
    {
        Primary = 1,
        Secondary = 2,
        Utility = 4,
        Special = 8,
        Equipment = 16
    }

    public struct DamageTypeCombo
    {
        public DamageSource damageSource;
    }

    public class DamageInfo
    {
        public float damage;
    }

    public class DamageReport
    {
        public readonly CharacterBody victimBody;

        public DamageReport(HealthComponent victim)
        {
            victimBody = victim.GetComponent<CharacterBody>();
        }
    }
}
