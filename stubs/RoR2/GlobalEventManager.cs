// Stand-in for the game's global hit and death handling. On-hit and on-kill effects are static
// events that the host or a test subscribes to; they run inside the handling, so a kill can cause
// the next kill inside the first, as in the game.
using System;
using UnityEngine;

namespace RoR2
{
    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;

        public static event Action<DamageInfo, GameObject> onEnemyHit;
        public static event Action<DamageReport> onCharacterKilled;

        private void Awake()
        {
            instance = this;
        }

        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            onEnemyHit?.Invoke(damageInfo, victim);
        }

        // Runs for every hit, on enemies or not; no effect here hangs on it.
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject)
        {
        }

        public void HandleCharacterDeath(DamageReport damageReport)
        {
            OnCharacterDeath(damageReport);
        }

        public void OnCharacterDeath(DamageReport damageReport)
        {
            TriggerCharacterDeathProc(damageReport);
        }

        // The on-kill effects.
        public void TriggerCharacterDeathProc(DamageReport damageReport)
        {
            onCharacterKilled?.Invoke(damageReport);
        }
    }
}
