// Stand-in for the game's projectiles and their catalog, which the host fills.
using System;
using UnityEngine;

namespace RoR2
{
    public static class ProjectileCatalog
    {
        private static GameObject[] projectilePrefabs = new GameObject[0];

        // Registers the prefabs; each one's index is its place in the list.
        public static void SetProjectilePrefabs(GameObject[] prefabs)
        {
            projectilePrefabs = prefabs;
            for (int i = 0; i < prefabs.Length; i++)
            {
                prefabs[i].GetComponent<Projectile.ProjectileController>().catalogIndex = i;
            }
        }

        // -1 for a prefab that is not registered.
        public static int GetProjectileIndex(Projectile.ProjectileController controller)
        {
            return Array.IndexOf(projectilePrefabs, controller.gameObject);
        }
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public int catalogIndex = -1;

        // The projectile comes into play; nothing is drawn or sent over a network here.
        public void Start()
        {
        }
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public DamageTypeCombo damageType;
    }

    // Detonates as a BlastAttack of blastRadius for the projectile's owner. Its controller and
    // damage are found on its object when it wakes, so they are added before it.
    public class ProjectileExplosion : MonoBehaviour
    {
        public float blastRadius;

        private ProjectileController projectileController;
        private ProjectileDamage projectileDamage;

        private void Awake()
        {
            projectileController = GetComponent<ProjectileController>();
            projectileDamage = GetComponent<ProjectileDamage>();
        }

        public void DetonateServer()
        {
            new BlastAttack
            {
                attacker = projectileController ? projectileController.owner : null,
                inflictor = gameObject,
                position = transform.position,
                radius = blastRadius,
                baseDamage = projectileDamage ? projectileDamage.damage : 0f,
                damageType = projectileDamage ? projectileDamage.damageType : default,
            }.Fire();
        }
    }

    public class ProjectileDotZone : MonoBehaviour
    {
    }

    public class ProjectileOverlapAttack : MonoBehaviour
    {
    }

    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed;
    }
}
